using MF = RentaZa.Media.MediaFoundation;

namespace RentaZa.Media;

/// <summary>
/// Makes the H.264 encoder of the Windows desktop (live video) and of the session recorder.
/// DisableHardware is set by the Panel at start-up and by Settings (the user's "disable hardware
/// encoding" or the GPU safe mode); it applies to encoders made after it is set.
/// </summary>
public static class VideoEncoderFactory
{
    public static bool DisableHardware { get; set; }

    /// <summary>
    /// An encoder for frames of <paramref name="width"/> x <paramref name="height"/> (see
    /// H264Encoder), or null off Windows or when no encoder MFT can be set up. Hardware encoder
    /// MFTs come first unless DisableHardware, then the synchronous software ones (the Microsoft
    /// H.264 encoder), each in Media Foundation's order; the first that accepts the settings wins.
    /// </summary>
    public static H264Encoder? Create(int width, int height)
    {
        if (!OperatingSystem.IsWindows()) return null;
        try { MF.Start(); }
        catch { return null; }
        H264Encoder? kodlayici = null;
        if (!DisableHardware) kodlayici = Dene(MF.EnumHardware | MF.EnumSortAndFilter, width, height);
        return kodlayici ?? Dene(MF.EnumSync | MF.EnumLocal | MF.EnumSortAndFilter, width, height);
    }

    private static H264Encoder? Dene(uint bayraklar, int width, int height)
    {
        H264Encoder? bulunan = null;
        foreach (nint etkin in MF.EnumH264Encoders(bayraklar))
        {
            if (bulunan != null)
            {
                MF.Release(etkin);
                continue;
            }
            // The encoder takes over the IMFActivate, also when it fails.
            try { bulunan = new H264Encoder(etkin, width, height); }
            catch { }
        }
        return bulunan;
    }
}
