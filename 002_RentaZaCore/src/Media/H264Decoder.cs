using MF = RentaZa.Media.MediaFoundation;

namespace RentaZa.Media;

/// <summary>
/// H.264 decoder: the Microsoft H.264 decoder MFT of Windows Media Foundation (synchronous, in
/// software, low-latency mode) with NV12 output. Decode takes one Annex-B access unit and returns
/// the frames it yields, often none until a keyframe with its SPS/PPS has come. Width and Height
/// are the stream size it was made for; callers make a new decoder when that changes. Off Windows
/// the constructor throws PlatformNotSupportedException; a Media Foundation failure throws a
/// COMException, from the constructor or from Decode.
/// </summary>
public sealed class H264Decoder : IDisposable
{
    private const long KareSuresi = 333_333; // 1/30 s in 100 ns units; the time stamps only keep order
    private nint _mft, _cikis;
    private int _cikisBoyu, _kareW, _kareH;
    private long _zaman;

    public int Width { get; }
    public int Height { get; }

    public H264Decoder(int width, int height)
    {
        Width = width;
        Height = height;
        MF.Start();
        try
        {
            _mft = MF.Create(MF.H264DecoderClsid);
            nint ozellik = MF.GetAttributes(_mft);
            if (ozellik != 0)
            {
                // Without it the decoder holds frames back for reordering before giving any out.
                try { MF.SetUInt32(ozellik, MF.LowLatency, 1); }
                finally { MF.Release(ozellik); }
            }
            nint tip = MF.VideoType(MF.H264, width, height);
            try { MF.SetInputType(_mft, tip); }
            finally { MF.Release(tip); }
            CikisTipiSec();
            MF.Notify(_mft, MF.BeginStreaming);
            MF.Notify(_mft, MF.StartOfStream);
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    public List<DecodedFrame> Decode(byte[] annexB)
    {
        ObjectDisposedException.ThrowIf(_mft == 0, this);
        var kareler = new List<DecodedFrame>();
        nint ornek = MF.CreateSample(annexB.Length, hedef => annexB.CopyTo(hedef), _zaman, KareSuresi);
        _zaman += KareSuresi;
        try
        {
            int hr = MF.ProcessInput(_mft, ornek);
            if (hr == MF.NotAccepting)
            {
                // Frames still waiting inside the decoder are taken first, then the input goes in.
                Cikar(kareler);
                hr = MF.ProcessInput(_mft, ornek);
            }
            MF.Check(hr, "ProcessInput");
        }
        finally { MF.Release(ornek); }
        Cikar(kareler);
        return kareler;
    }

    /// <summary>Takes every frame the decoder has ready.</summary>
    private void Cikar(List<DecodedFrame> kareler)
    {
        while (true)
        {
            int hr = MF.ProcessOutput(_mft, ref _cikis, ref _cikisBoyu, 0, out nint ornek);
            if (hr == MF.NeedMoreInput) return;
            // The first SPS (or a new one) sets the real frame size: the output type is chosen again.
            if (hr == MF.StreamChange)
            {
                CikisTipiSec();
                continue;
            }
            MF.Check(hr, "ProcessOutput");
            try
            {
                var nv12 = MF.Read(ornek, FramePool.Rent, out int n);
                kareler.Add(new DecodedFrame(_kareW, _kareH, nv12, n));
            }
            finally
            {
                if (ornek != _cikis) MF.Release(ornek);
            }
        }
    }

    /// <summary>Sets the first NV12 output type the decoder offers and takes its (aligned) frame size.</summary>
    private void CikisTipiSec()
    {
        for (uint i = 0; ; i++)
        {
            nint tip = MF.GetOutputAvailableType(_mft, i);
            if (tip == 0) throw new NotSupportedException("The H.264 decoder offers no NV12 output.");
            try
            {
                if (MF.GetGuid(tip, MF.Subtype) != MF.Nv12) continue;
                MF.SetOutputType(_mft, tip);
                (_kareW, _kareH) = MF.GetPair(tip, MF.FrameSize);
                return;
            }
            finally { MF.Release(tip); }
        }
    }

    public void Dispose()
    {
        MF.Release(_cikis);
        _cikis = 0;
        MF.Release(_mft);
        _mft = 0;
    }
}
