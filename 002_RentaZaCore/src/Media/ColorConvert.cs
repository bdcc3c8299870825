namespace RentaZa.Media;

/// <summary>
/// NV12 and BGRA in managed code, BT.601 video range (Y 16-235, U/V 16-240), the matrix the
/// H.264 encoder and decoder use by default. NV12 here is a Y plane of width x height bytes,
/// then one plane of interleaved U,V bytes for each 2x2 block, both with a stride of width.
/// </summary>
public static class ColorConvert
{
    /// <summary>
    /// Converts the top-left <paramref name="outW"/> x <paramref name="outH"/> of a decoded NV12
    /// frame into <paramref name="dstBgra"/> (outW x outH x 4 bytes, alpha 255). The source is the
    /// decoder's aligned frame: <paramref name="srcW"/> may be up to 15 px wider than outW and
    /// <paramref name="srcH"/> padded below outH; the padding is never written out.
    /// </summary>
    public static void Nv12ToBgraCroppedInto(byte[] nv12, int srcW, int srcH, int outW, int outH, byte[] dstBgra)
    {
        for (int y = 0; y < outH; y++)
        {
            var ySatir = nv12.AsSpan(y * srcW, outW);
            var uvSatir = nv12.AsSpan(srcW * srcH + (y >> 1) * srcW, srcW);
            var hedef = dstBgra.AsSpan(y * outW * 4, outW * 4);
            for (int x = 0; x < outW; x += 2)
            {
                // One U,V pair serves two pixels side by side.
                int u = uvSatir[x] - 128, v = uvSatir[x + 1] - 128;
                int r = 409 * v + 128, g = -100 * u - 208 * v + 128, b = 516 * u + 128;
                Piksel(hedef.Slice(x * 4), ySatir[x], r, g, b);
                if (x + 1 < outW) Piksel(hedef.Slice(x * 4 + 4), ySatir[x + 1], r, g, b);
            }
        }
    }

    private static void Piksel(Span<byte> p, byte yDeger, int r, int g, int b)
    {
        int c = 298 * (yDeger - 16);
        p[0] = Kirp((c + b) >> 8);
        p[1] = Kirp((c + g) >> 8);
        p[2] = Kirp((c + r) >> 8);
        p[3] = 255;
    }

    private static byte Kirp(int x) => (byte)Math.Clamp(x, 0, 255);

    /// <summary>
    /// The encoder's input: the top-left <paramref name="width"/> x <paramref name="height"/>
    /// (both even) of a BGRA image with rows <paramref name="stride"/> bytes apart, as NV12 into
    /// <paramref name="nv12"/> (width x height x 3 / 2 bytes). Each U,V is the mean of its 2x2 block.
    /// </summary>
    internal static void BgraToNv12(byte[] bgra, int stride, int width, int height, Span<byte> nv12)
    {
        var uv = nv12.Slice(width * height);
        for (int y = 0; y < height; y += 2)
        {
            var ust = bgra.AsSpan(y * stride, width * 4);
            var alt = bgra.AsSpan((y + 1) * stride, width * 4);
            var yUst = nv12.Slice(y * width, width);
            var yAlt = nv12.Slice((y + 1) * width, width);
            var uvSatir = uv.Slice(y / 2 * width, width);
            for (int x = 0; x < width; x += 2)
            {
                int r = 0, g = 0, b = 0;
                Parlaklik(ust, x, yUst, ref r, ref g, ref b);
                Parlaklik(ust, x + 1, yUst, ref r, ref g, ref b);
                Parlaklik(alt, x, yAlt, ref r, ref g, ref b);
                Parlaklik(alt, x + 1, yAlt, ref r, ref g, ref b);
                // r, g, b are sums of four pixels: the extra >> 2 takes their mean.
                uvSatir[x] = (byte)(((-38 * r - 74 * g + 112 * b + 512) >> 10) + 128);
                uvSatir[x + 1] = (byte)(((112 * r - 94 * g - 18 * b + 512) >> 10) + 128);
            }
        }
    }

    private static void Parlaklik(Span<byte> satir, int x, Span<byte> ySatir, ref int r, ref int g, ref int b)
    {
        int pb = satir[x * 4], pg = satir[x * 4 + 1], pr = satir[x * 4 + 2];
        ySatir[x] = (byte)(((66 * pr + 129 * pg + 25 * pb + 128) >> 8) + 16);
        r += pr;
        g += pg;
        b += pb;
    }
}
