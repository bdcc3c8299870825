using RentaZa.Core.Recording;
using RentaZa.Media;
using Xunit;

namespace RentaZa.Core.Tests;

public class MediaTests
{
    [Fact]
    public void Nv12_BT601_ile_BGRA_olur_ve_hizali_kare_kirpilir()
    {
        // The decoder's aligned 8x4 frame holds a 5x3 picture; the padding (Y 99, U/V 0) must not show.
        const int srcW = 8, srcH = 4, outW = 5, outH = 3;
        (byte Y, byte U, byte V) beyaz = (235, 128, 128), siyah = (16, 128, 128), kirmizi = (81, 90, 240), mavi = (41, 240, 110), dolgu = (99, 0, 0);
        var bloklar = new[,] { { beyaz, siyah, kirmizi, dolgu }, { mavi, kirmizi, beyaz, dolgu } };
        var nv12 = new byte[srcW * srcH * 3 / 2];
        for (int y = 0; y < srcH; y++)
            for (int x = 0; x < srcW; x++)
                nv12[y * srcW + x] = x >= outW || y >= outH ? dolgu.Y : bloklar[y / 2, x / 2].Y;
        for (int by = 0; by < srcH / 2; by++)
            for (int bx = 0; bx < srcW / 2; bx++)
            {
                nv12[srcW * srcH + by * srcW + bx * 2] = bloklar[by, bx].U;
                nv12[srcW * srcH + by * srcW + bx * 2 + 1] = bloklar[by, bx].V;
            }

        var bgra = new byte[outW * outH * 4];
        ColorConvert.Nv12ToBgraCroppedInto(nv12, srcW, srcH, outW, outH, bgra);

        byte[] B = [255, 255, 255, 255], S = [0, 0, 0, 255], K = [0, 0, 255, 255], M = [255, 0, 0, 255];
        byte[][] satirlar = [B, B, S, S, K, B, B, S, S, K, M, M, K, K, B];
        Assert.Equal(satirlar.SelectMany(p => p).ToArray(), bgra);
    }

    [Fact]
    public void RecordingReader_kayit_olmayan_dosyayi_reddeder()
    {
        var yol = Path.GetTempFileName();
        try
        {
            File.WriteAllText(yol, "bu bir oturum kaydı değil");
            Assert.Throws<InvalidDataException>(() => RecordingReader.Open(yol));
        }
        finally { File.Delete(yol); }
    }
}
