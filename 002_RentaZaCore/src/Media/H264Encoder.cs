using System.Diagnostics;
using MF = RentaZa.Media.MediaFoundation;

namespace RentaZa.Media;

/// <summary>
/// H.264 encoder over a Media Foundation encoder MFT; made only by VideoEncoderFactory.Create.
/// Width and Height are the requested size rounded down to even. Encode takes one BGRA frame
/// (rows <c>stride</c> bytes apart, at least Width x Height), converts it to NV12 and returns
/// (AnnexB, Keyframe): one access unit with start codes, Baseline profile without B-frames, the
/// SPS/PPS in front of every keyframe; or null when the MFT gave no output for this input yet
/// (the caller sends that frame another way). <c>forceKeyframe</c> asks for a keyframe
/// (CODECAPI_AVEncVideoForceKeyFrame; an MFT without ICodecAPI gives one at its next GOP, every
/// 120 frames). A Media Foundation failure throws a COMException; the caller then disposes the
/// encoder and makes a new one.
///
/// Asynchronous MFTs (MF_TRANSFORM_ASYNC, which hardware encoders are) are unlocked
/// (MF_TRANSFORM_ASYNC_UNLOCK) and driven through their event generator: input goes in on
/// METransformNeedInput, output is taken on METransformHaveOutput. Encode waits at most
/// <see cref="AsenkronBeklemeMs"/> for either, so a stalled MFT costs frames, never a hang.
/// </summary>
public sealed class H264Encoder : IDisposable
{
    private const int AsenkronBeklemeMs = 50;
    private const long KareSuresi = 333_333; // 1/30 s in 100 ns units
    private nint _etkin, _mft, _codec, _olaylar, _cikis;
    private int _cikisBoyu, _girdiHakki;
    private bool _anahtarIstendi;
    private readonly long _baslangic = Stopwatch.GetTimestamp();
    private long _sonZaman = -1;
    private byte[]? _basliklar;
    private readonly Queue<(byte[] AnnexB, bool Keyframe)> _hazir = new();

    public int Width { get; }
    public int Height { get; }

    /// <summary>Takes over <paramref name="activate"/> (one IMFActivate of MFTEnumEx) and lets it go on failure too.</summary>
    internal H264Encoder(nint activate, int width, int height)
    {
        _etkin = activate;
        Width = width & ~1;
        Height = height & ~1;
        try
        {
            _mft = MF.Activate(activate);
            nint ozellik = MF.GetAttributes(_mft);
            if (ozellik != 0)
            {
                try
                {
                    if (MF.TryGetUInt32(ozellik, MF.TransformAsync, out uint asenkron) && asenkron != 0)
                    {
                        MF.SetUInt32(ozellik, MF.AsyncUnlock, 1);
                        _olaylar = MF.Query(_mft, MF.IidEventGenerator);
                        if (_olaylar == 0) throw new NotSupportedException("Asynchronous MFT without an event generator.");
                    }
                }
                finally { MF.Release(ozellik); }
            }
            _codec = MF.Query(_mft, MF.IidCodecApi);
            if (_codec != 0)
            {
                // Settings an MFT does not know are left at its defaults.
                MF.SetCodecValue(_codec, MF.LowLatency, 1, boolean: true);
                MF.SetCodecValue(_codec, MF.BFrames, 0);
                MF.SetCodecValue(_codec, MF.GopSize, 120);
            }
            // The encoder's output type goes first, then its input type.
            nint tip = MF.VideoType(MF.H264, Width, Height);
            try
            {
                MF.SetUInt32(tip, MF.AvgBitrate, (uint)(Width * Height * 3)); // 1080p: about 6 Mbit/s
                MF.SetUInt32(tip, MF.Profile, 66);                           // eAVEncH264VProfile_Base
                MF.SetOutputType(_mft, tip);
            }
            finally { MF.Release(tip); }
            tip = MF.VideoType(MF.Nv12, Width, Height);
            try { MF.SetInputType(_mft, tip); }
            finally { MF.Release(tip); }
            MF.Notify(_mft, MF.BeginStreaming);
            MF.Notify(_mft, MF.StartOfStream);
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    public (byte[] AnnexB, bool Keyframe)? Encode(byte[] bgra, int stride, bool forceKeyframe)
    {
        ObjectDisposedException.ThrowIf(_mft == 0, this);
        // A request made while an asynchronous MFT takes no input waits for the next frame that goes in.
        _anahtarIstendi |= forceKeyframe;
        if (_olaylar != 0)
        {
            Pompala(() => _girdiHakki > 0);
            if (_girdiHakki == 0) return Siradaki();
        }
        if (_anahtarIstendi && _codec != 0) MF.SetCodecValue(_codec, MF.ForceKeyFrame, 1);
        _anahtarIstendi = false;

        // Strictly rising 100 ns time stamps from a monotonic clock.
        _sonZaman = Math.Max(_sonZaman + 1, Stopwatch.GetElapsedTime(_baslangic).Ticks);
        nint ornek = MF.CreateSample(Width * Height * 3 / 2,
            hedef => ColorConvert.BgraToNv12(bgra, stride, Width, Height, hedef), _sonZaman, KareSuresi);
        try
        {
            int hr = MF.ProcessInput(_mft, ornek);
            if (hr == MF.NotAccepting && _olaylar == 0)
            {
                Cikar(hepsi: true);
                hr = MF.ProcessInput(_mft, ornek);
            }
            MF.Check(hr, "ProcessInput");
        }
        finally { MF.Release(ornek); }

        if (_olaylar == 0) Cikar(hepsi: true);
        else
        {
            _girdiHakki--;
            Pompala(() => _hazir.Count > 0);
        }
        return Siradaki();
    }

    private (byte[] AnnexB, bool Keyframe)? Siradaki() => _hazir.Count > 0 ? _hazir.Dequeue() : null;

    /// <summary>Handles the asynchronous MFT's events until <paramref name="yeter"/> holds or the wait runs out.</summary>
    private void Pompala(Func<bool> yeter)
    {
        long son = Environment.TickCount64 + AsenkronBeklemeMs;
        while (!yeter())
        {
            uint olay = MF.NextEvent(_olaylar);
            if (olay == MF.NeedInputEvent) _girdiHakki++;
            else if (olay == MF.HaveOutputEvent) Cikar(hepsi: false);
            else if (olay == 0)
            {
                if (Environment.TickCount64 >= son) return;
                Thread.Sleep(1);
            }
        }
    }

    /// <summary>
    /// Takes output into the queue: one ProcessOutput for an asynchronous MFT's HaveOutput event,
    /// or, for a synchronous one, until it needs more input. After a stream change an asynchronous
    /// MFT sends HaveOutput again for the same output.
    /// </summary>
    private void Cikar(bool hepsi)
    {
        do
        {
            int hr = MF.ProcessOutput(_mft, ref _cikis, ref _cikisBoyu, Width * Height * 3 / 2, out nint ornek);
            if (hr == MF.NeedMoreInput) return;
            if (hr == MF.StreamChange)
            {
                // The MFT changed its output type (some hardware encoders do at start): take its first offer.
                nint tip = MF.GetOutputAvailableType(_mft, 0);
                if (tip == 0) throw new NotSupportedException("The H.264 encoder offers no output type.");
                try { MF.SetOutputType(_mft, tip); }
                finally { MF.Release(tip); }
                _basliklar = null;
                continue;
            }
            MF.Check(hr, "ProcessOutput");
            try { _hazir.Enqueue(Paketle(MF.Read(ornek, n => new byte[n], out _))); }
            finally
            {
                if (ornek != _cikis) MF.Release(ornek);
            }
        } while (hepsi);
    }

    /// <summary>
    /// Marks an access unit holding an IDR slice (NAL type 5) as a keyframe and puts the SPS/PPS
    /// of the output type (MF_MT_MPEG_SEQUENCE_HEADER, Annex-B) in front when the MFT left them out.
    /// </summary>
    private (byte[] AnnexB, bool Keyframe) Paketle(byte[] veri)
    {
        bool idr = false, sps = false;
        for (int i = 0; i + 3 < veri.Length; i++)
        {
            if (veri[i] != 0 || veri[i + 1] != 0 || veri[i + 2] != 1) continue;
            int tur = veri[i + 3] & 0x1F;
            idr |= tur == 5;
            sps |= tur == 7;
            i += 2;
        }
        if (!idr || sps) return (veri, idr);
        if (_basliklar == null)
        {
            nint tip = MF.GetOutputCurrentType(_mft);
            try { _basliklar = MF.GetBlob(tip, MF.SequenceHeader) ?? []; }
            finally { MF.Release(tip); }
        }
        return ([.. _basliklar, .. veri], true);
    }

    public void Dispose()
    {
        MF.Release(_cikis);
        MF.Release(_codec);
        MF.Release(_olaylar);
        MF.Release(_mft);
        _cikis = _codec = _olaylar = _mft = 0;
        if (_etkin != 0)
        {
            MF.Shutdown(_etkin);
            MF.Release(_etkin);
            _etkin = 0;
        }
    }
}
