using System.Runtime.InteropServices;

namespace RentaZa.Media;

/// <summary>
/// The few Windows Media Foundation calls that H264Decoder and H264Encoder make, declared here
/// because no package serves Media Foundation. COM methods are called through the object's vtable
/// by slot number: IUnknown 0-2, IMFAttributes 3-32 (also the base of IMFMediaType, IMFSample,
/// IMFActivate and IMFMediaEvent), then each interface's own methods in header order. Nothing here
/// is reached off Windows. A failed HRESULT is thrown as a COMException.
/// </summary>
internal static unsafe class MediaFoundation
{
    public static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");       // MF_MT_MAJOR_TYPE
    public static readonly Guid Subtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");         // MF_MT_SUBTYPE
    public static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");       // MF_MT_FRAME_SIZE
    public static readonly Guid FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");       // MF_MT_FRAME_RATE
    public static readonly Guid PixelAspect = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");     // MF_MT_PIXEL_ASPECT_RATIO
    public static readonly Guid InterlaceMode = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");   // MF_MT_INTERLACE_MODE
    public static readonly Guid AvgBitrate = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");      // MF_MT_AVG_BITRATE
    public static readonly Guid Profile = new("ad76a80b-2d5c-4e0b-b375-64e520137036");         // MF_MT_MPEG2_PROFILE
    public static readonly Guid SequenceHeader = new("3c036de7-3ad0-4c9e-9216-ee6d6ac21cb3");  // MF_MT_MPEG_SEQUENCE_HEADER
    public static readonly Guid Video = new("73646976-0000-0010-8000-00aa00389b71");           // MFMediaType_Video
    public static readonly Guid H264 = new("34363248-0000-0010-8000-00aa00389b71");            // MFVideoFormat_H264
    public static readonly Guid Nv12 = new("3231564e-0000-0010-8000-00aa00389b71");            // MFVideoFormat_NV12
    public static readonly Guid TransformAsync = new("f81a699a-649a-497d-8c73-29f8fed6ad7a");  // MF_TRANSFORM_ASYNC
    public static readonly Guid AsyncUnlock = new("e5666d6b-3422-4eb6-a421-da7db1f8e207");     // MF_TRANSFORM_ASYNC_UNLOCK
    /// <summary>MF_LOW_LATENCY on an MFT's attributes; the same GUID is CODECAPI_AVLowLatencyMode.</summary>
    public static readonly Guid LowLatency = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");
    public static readonly Guid GopSize = new("95f31b26-95a4-41aa-9303-246a7fc6eef1");         // CODECAPI_AVEncMPVGOPSize
    public static readonly Guid BFrames = new("8d390aac-dc5c-4200-b57f-814d04babab2");         // CODECAPI_AVEncMPVDefaultBPictureCount
    public static readonly Guid ForceKeyFrame = new("398c1b98-8353-475a-9ef2-8f265d260345");   // CODECAPI_AVEncVideoForceKeyFrame
    public static readonly Guid VideoEncoderCategory = new("f79eac7d-e545-4387-bdee-d647d7bde42a"); // MFT_CATEGORY_VIDEO_ENCODER
    public static readonly Guid H264DecoderClsid = new("62ce7e72-4c71-4d20-b15d-452831a87d9d");     // CLSID_CMSH264DecoderMFT
    public static readonly Guid IidTransform = new("bf94c121-5b05-4e6f-8000-ba598961414d");
    public static readonly Guid IidCodecApi = new("901db4c7-31ce-41a2-85dc-8fa0bf41b8da");
    public static readonly Guid IidEventGenerator = new("2cd0bd52-bcd5-4b89-b62c-eadc0c031e7d");

    public const int NeedMoreInput = unchecked((int)0xC00D6D72);   // MF_E_TRANSFORM_NEED_MORE_INPUT
    public const int StreamChange = unchecked((int)0xC00D6D61);    // MF_E_TRANSFORM_STREAM_CHANGE
    public const int NotAccepting = unchecked((int)0xC00D36B5);    // MF_E_NOTACCEPTING
    public const int NoEvents = unchecked((int)0xC00D3E80);        // MF_E_NO_EVENTS_AVAILABLE
    public const uint BeginStreaming = 0x10000000, StartOfStream = 0x10000003; // MFT_MESSAGE_NOTIFY_*
    public const uint NeedInputEvent = 601, HaveOutputEvent = 602; // METransformNeedInput / HaveOutput
    public const uint EnumSync = 0x1, EnumHardware = 0x4, EnumLocal = 0x10, EnumSortAndFilter = 0x40; // MFT_ENUM_FLAG_*

    /// <summary>MFStartup once per process (MF_VERSION, MFSTARTUP_LITE).</summary>
    private static readonly Lazy<int> _baslangic = new(() => MFStartup(0x00020070, 1));

    /// <summary>
    /// Joins this thread to the multithreaded apartment (a thread already in an STA keeps it) and
    /// starts Media Foundation. Off Windows it throws PlatformNotSupportedException.
    /// </summary>
    public static void Start()
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("H.264 uses Windows Media Foundation, which is only on Windows.");
        CoInitializeEx(0, 0);
        Check(_baslangic.Value, "MFStartup");
    }

    public static void Check(int hr, string islev)
    {
        if (hr < 0) throw new COMException(islev + " failed.", hr);
    }

    private static void* Yuva(nint nesne, int sira) => (*(void***)nesne)[sira];

    public static void Release(nint p)
    {
        if (p != 0) ((delegate* unmanaged[Stdcall]<nint, uint>)Yuva(p, 2))(p);
    }

    /// <summary>The interface <paramref name="iid"/> of <paramref name="p"/>, or 0 when it has none.</summary>
    public static nint Query(nint p, Guid iid)
    {
        nint q = 0;
        return ((delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)Yuva(p, 0))(p, &iid, &q) < 0 ? 0 : q;
    }

    public static nint Create(Guid clsid)
    {
        nint p;
        Guid iid = IidTransform;
        Check(CoCreateInstance(&clsid, 0, 1, &iid, &p), "CoCreateInstance"); // CLSCTX_INPROC_SERVER
        return p;
    }

    // --- IMFAttributes ---
    public static bool TryGetUInt32(nint a, Guid key, out uint v)
    {
        uint d;
        bool bulundu = ((delegate* unmanaged[Stdcall]<nint, Guid*, uint*, int>)Yuva(a, 7))(a, &key, &d) >= 0;
        v = d;
        return bulundu;
    }

    /// <summary>A pair attribute (frame size, frame rate): high 32 bits and low 32 bits.</summary>
    public static (int Hi, int Lo) GetPair(nint a, Guid key)
    {
        ulong d;
        Check(((delegate* unmanaged[Stdcall]<nint, Guid*, ulong*, int>)Yuva(a, 8))(a, &key, &d), "GetUINT64");
        return ((int)(d >> 32), (int)(uint)d);
    }

    public static Guid GetGuid(nint a, Guid key)
    {
        Guid d;
        Check(((delegate* unmanaged[Stdcall]<nint, Guid*, Guid*, int>)Yuva(a, 10))(a, &key, &d), "GetGUID");
        return d;
    }

    /// <summary>A blob attribute, or null when it is missing.</summary>
    public static byte[]? GetBlob(nint a, Guid key)
    {
        byte* p;
        uint n;
        if (((delegate* unmanaged[Stdcall]<nint, Guid*, byte**, uint*, int>)Yuva(a, 16))(a, &key, &p, &n) < 0) return null;
        try { return new ReadOnlySpan<byte>(p, (int)n).ToArray(); }
        finally { Marshal.FreeCoTaskMem((nint)p); }
    }

    public static void SetUInt32(nint a, Guid key, uint v) =>
        Check(((delegate* unmanaged[Stdcall]<nint, Guid*, uint, int>)Yuva(a, 21))(a, &key, v), "SetUINT32");

    public static void SetPair(nint a, Guid key, int hi, int lo) =>
        Check(((delegate* unmanaged[Stdcall]<nint, Guid*, ulong, int>)Yuva(a, 22))(a, &key, ((ulong)(uint)hi << 32) | (uint)lo), "SetUINT64");

    public static void SetGuid(nint a, Guid key, Guid v) =>
        Check(((delegate* unmanaged[Stdcall]<nint, Guid*, Guid*, int>)Yuva(a, 24))(a, &key, &v), "SetGUID");

    /// <summary>A progressive video media type of <paramref name="subtype"/>, 30 fps, square pixels; the caller releases it.</summary>
    public static nint VideoType(Guid subtype, int w, int h)
    {
        nint t;
        Check(MFCreateMediaType(&t), "MFCreateMediaType");
        try
        {
            SetGuid(t, MajorType, Video);
            SetGuid(t, Subtype, subtype);
            SetPair(t, FrameSize, w, h);
            SetPair(t, FrameRate, 30, 1);
            SetPair(t, PixelAspect, 1, 1);
            SetUInt32(t, InterlaceMode, 2); // MFVideoInterlace_Progressive
            return t;
        }
        catch
        {
            Release(t);
            throw;
        }
    }

    // --- IMFTransform (stream 0 in and out) ---
    /// <summary>The MFT's attribute store, or 0 when it has none; the caller releases it.</summary>
    public static nint GetAttributes(nint mft)
    {
        nint a = 0;
        return ((delegate* unmanaged[Stdcall]<nint, nint*, int>)Yuva(mft, 8))(mft, &a) < 0 ? 0 : a;
    }

    /// <summary>Output type number <paramref name="i"/> the MFT offers, or 0 past the last.</summary>
    public static nint GetOutputAvailableType(nint mft, uint i)
    {
        nint t = 0;
        return ((delegate* unmanaged[Stdcall]<nint, uint, uint, nint*, int>)Yuva(mft, 14))(mft, 0, i, &t) < 0 ? 0 : t;
    }

    public static void SetInputType(nint mft, nint t) =>
        Check(((delegate* unmanaged[Stdcall]<nint, uint, nint, uint, int>)Yuva(mft, 15))(mft, 0, t, 0), "SetInputType");

    public static void SetOutputType(nint mft, nint t) =>
        Check(((delegate* unmanaged[Stdcall]<nint, uint, nint, uint, int>)Yuva(mft, 16))(mft, 0, t, 0), "SetOutputType");

    public static nint GetOutputCurrentType(nint mft)
    {
        nint t;
        Check(((delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)Yuva(mft, 18))(mft, 0, &t), "GetOutputCurrentType");
        return t;
    }

    /// <summary>Sends a notify message; an MFT that does not need it may refuse, which is ignored.</summary>
    public static void Notify(nint mft, uint mesaj) =>
        ((delegate* unmanaged[Stdcall]<nint, uint, nuint, int>)Yuva(mft, 23))(mft, mesaj, 0);

    public static int ProcessInput(nint mft, nint sample) =>
        ((delegate* unmanaged[Stdcall]<nint, uint, nint, uint, int>)Yuva(mft, 24))(mft, 0, sample, 0);

    [StructLayout(LayoutKind.Sequential)]
    private struct OutputStreamInfo { public uint Flags, Size, Alignment; }

    [StructLayout(LayoutKind.Sequential)]
    private struct OutputDataBuffer { public uint StreamId; public nint Sample; public uint Status; public nint Events; }

    /// <summary>
    /// One ProcessOutput call. When the MFT does not provide its own samples
    /// (MFT_OUTPUT_STREAM_PROVIDES_SAMPLES / CAN_PROVIDE_SAMPLES), it writes into
    /// <paramref name="own"/>, a sample the caller keeps between calls and releases at the end; it
    /// is made here, or made again when the MFT asks for more than <paramref name="ownSize"/> bytes.
    /// On success <paramref name="sample"/> is the output: <paramref name="own"/>, or a sample the
    /// MFT provided, which the caller releases.
    /// </summary>
    public static int ProcessOutput(nint mft, ref nint own, ref int ownSize, int minSize, out nint sample)
    {
        sample = 0;
        OutputStreamInfo bilgi;
        Check(((delegate* unmanaged[Stdcall]<nint, uint, OutputStreamInfo*, int>)Yuva(mft, 7))(mft, 0, &bilgi), "GetOutputStreamInfo");
        var cikti = new OutputDataBuffer();
        if ((bilgi.Flags & 0x300) == 0)
        {
            int boy = Math.Max((int)bilgi.Size, minSize);
            if (own == 0 || ownSize < boy)
            {
                Release(own);
                own = 0;
                own = CreateSample(boy, null);
                ownSize = boy;
            }
            cikti.Sample = own;
        }
        uint durum;
        int hr = ((delegate* unmanaged[Stdcall]<nint, uint, uint, OutputDataBuffer*, uint*, int>)Yuva(mft, 25))(mft, 0, 1, &cikti, &durum);
        Release(cikti.Events);
        if (hr >= 0) sample = cikti.Sample;
        else if (cikti.Sample != own) Release(cikti.Sample);
        return hr;
    }

    // --- IMFSample / IMFMediaBuffer ---
    public delegate void Filler(Span<byte> hedef);

    /// <summary>
    /// A sample with one memory buffer of <paramref name="length"/> bytes. With a
    /// <paramref name="fill"/> the buffer is filled and marked full; without one it stays empty
    /// for an MFT to write into. The caller releases the sample.
    /// </summary>
    public static nint CreateSample(int length, Filler? fill, long time = 0, long duration = 0)
    {
        nint ornek = 0, tampon = 0;
        try
        {
            Check(MFCreateSample(&ornek), "MFCreateSample");
            Check(MFCreateMemoryBuffer((uint)length, &tampon), "MFCreateMemoryBuffer");
            if (fill != null)
            {
                byte* p;
                Check(((delegate* unmanaged[Stdcall]<nint, byte**, uint*, uint*, int>)Yuva(tampon, 3))(tampon, &p, null, null), "Lock");
                try { fill(new Span<byte>(p, length)); }
                finally { ((delegate* unmanaged[Stdcall]<nint, int>)Yuva(tampon, 4))(tampon); }
                Check(((delegate* unmanaged[Stdcall]<nint, uint, int>)Yuva(tampon, 6))(tampon, (uint)length), "SetCurrentLength");
                Check(((delegate* unmanaged[Stdcall]<nint, long, int>)Yuva(ornek, 36))(ornek, time), "SetSampleTime");
                Check(((delegate* unmanaged[Stdcall]<nint, long, int>)Yuva(ornek, 38))(ornek, duration), "SetSampleDuration");
            }
            Check(((delegate* unmanaged[Stdcall]<nint, nint, int>)Yuva(ornek, 42))(ornek, tampon), "AddBuffer");
            return ornek;
        }
        catch
        {
            Release(ornek);
            throw;
        }
        finally { Release(tampon); }
    }

    /// <summary>The bytes of a sample, as one contiguous buffer, copied into an array from <paramref name="rent"/>.</summary>
    public static byte[] Read(nint sample, Func<int, byte[]> rent, out int length)
    {
        nint tampon;
        Check(((delegate* unmanaged[Stdcall]<nint, nint*, int>)Yuva(sample, 41))(sample, &tampon), "ConvertToContiguousBuffer");
        try
        {
            byte* p;
            uint n;
            Check(((delegate* unmanaged[Stdcall]<nint, byte**, uint*, uint*, int>)Yuva(tampon, 3))(tampon, &p, null, &n), "Lock");
            try
            {
                length = (int)n;
                var dizi = rent(length);
                new ReadOnlySpan<byte>(p, length).CopyTo(dizi);
                return dizi;
            }
            finally { ((delegate* unmanaged[Stdcall]<nint, int>)Yuva(tampon, 4))(tampon); }
        }
        finally { Release(tampon); }
    }

    // --- MFTEnumEx / IMFActivate ---
    [StructLayout(LayoutKind.Sequential)]
    private struct TypeInfo { public Guid Major, Sub; }

    /// <summary>H.264 encoder MFTs that take NV12, best first; the caller releases each.</summary>
    public static nint[] EnumH264Encoders(uint flags)
    {
        var giris = new TypeInfo { Major = Video, Sub = Nv12 };
        var cikis = new TypeInfo { Major = Video, Sub = H264 };
        nint* dizi;
        uint sayi;
        if (MFTEnumEx(VideoEncoderCategory, flags, &giris, &cikis, &dizi, &sayi) < 0) return [];
        var sonuc = new nint[sayi];
        for (int i = 0; i < sayi; i++) sonuc[i] = dizi[i];
        Marshal.FreeCoTaskMem((nint)dizi);
        return sonuc;
    }

    public static nint Activate(nint activate)
    {
        nint p;
        Guid iid = IidTransform;
        Check(((delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)Yuva(activate, 33))(activate, &iid, &p), "ActivateObject");
        return p;
    }

    public static void Shutdown(nint activate) => ((delegate* unmanaged[Stdcall]<nint, int>)Yuva(activate, 34))(activate);

    // --- IMFMediaEventGenerator / IMFMediaEvent (asynchronous MFTs) ---
    /// <summary>The type of the next queued event without waiting, or 0 when none is queued.</summary>
    public static uint NextEvent(nint generator)
    {
        nint olay;
        int hr = ((delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)Yuva(generator, 3))(generator, 1, &olay); // MF_EVENT_FLAG_NO_WAIT
        if (hr == NoEvents) return 0;
        Check(hr, "GetEvent");
        try
        {
            uint tur;
            Check(((delegate* unmanaged[Stdcall]<nint, uint*, int>)Yuva(olay, 33))(olay, &tur), "IMFMediaEvent.GetType");
            return tur;
        }
        finally { Release(olay); }
    }

    // --- ICodecAPI ---
    /// <summary>VARIANT (24 bytes on 64-bit, the first 16 used on 32-bit).</summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    private struct Variant
    {
        [FieldOffset(0)] public ushort Tur;
        [FieldOffset(8)] public uint Deger;
    }

    /// <summary>Sets a VT_UI4 (or, with <paramref name="boolean"/>, VT_BOOL) codec value; false when the MFT refuses it.</summary>
    public static bool SetCodecValue(nint codecApi, Guid api, uint value, bool boolean = false)
    {
        var v = new Variant { Tur = (ushort)(boolean ? 11 : 19), Deger = boolean ? (value != 0 ? 0xFFFFu : 0u) : value };
        return ((delegate* unmanaged[Stdcall]<nint, Guid*, Variant*, int>)Yuva(codecApi, 9))(codecApi, &api, &v) >= 0;
    }

    [DllImport("mfplat.dll")] private static extern int MFStartup(uint version, uint flags);
    [DllImport("mfplat.dll")] private static extern int MFCreateMediaType(nint* type);
    [DllImport("mfplat.dll")] private static extern int MFCreateSample(nint* sample);
    [DllImport("mfplat.dll")] private static extern int MFCreateMemoryBuffer(uint maxLength, nint* buffer);
    [DllImport("mfplat.dll")] private static extern int MFTEnumEx(Guid category, uint flags, TypeInfo* input, TypeInfo* output, nint** activates, uint* count);
    [DllImport("ole32.dll")] private static extern int CoInitializeEx(nint reserved, uint coInit);
    [DllImport("ole32.dll")] private static extern int CoCreateInstance(Guid* clsid, nint outer, uint context, Guid* iid, nint* obj);
}
