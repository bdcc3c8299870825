namespace RentaZa.Media;

/// <summary>
/// One frame from H264Decoder: NV12 at the decoder's aligned size (Width up to 15 px more than
/// the stream's width, Height padded, e.g. 1920 x 1088 for 1080p), laid out as ColorConvert
/// reads it. Nv12 is a FramePool array; Return gives it back once the frame has been converted.
/// </summary>
public sealed class DecodedFrame
{
    internal DecodedFrame(int width, int height, byte[] nv12, int actualLength)
    {
        Width = width;
        Height = height;
        Nv12 = nv12;
        ActualLength = actualLength;
    }

    public int Width { get; }
    public int Height { get; }
    public byte[] Nv12 { get; }

    /// <summary>The bytes of Nv12 the decoder wrote (Width x Height x 3 / 2 for a whole frame).</summary>
    public int ActualLength { get; }

    public void Return() => FramePool.Return(Nv12);
}
