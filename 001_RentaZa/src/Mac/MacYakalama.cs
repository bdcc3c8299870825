/*
 * Captures the active display as a 4-bytes-per-pixel buffer and turns each frame into either one
 * H.264 packet or a list of JPEG tiles. Video is the entry point. On macOS it first calls
 * MonitorDuzeniniDenetle, which rereads the CoreGraphics display list at most every 700 ms unless
 * a SelectMonitor request is pending. A layout change forces a full key frame, drops the stored
 * previous frame and the encoder, and raises Generation. Yakala then fills the buffer from
 * CoreGraphics, or from a drawn image off macOS or without screen capture permission, and _w/_h
 * follow whatever was captured last. The monitor list, display ids and bounds are shared under
 * _monLock, while the requested index, active index and generation use Interlocked/Volatile.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using RentaZa.Client;
using RentaZa.Core.Protocol;
using SkiaSharp;

namespace RentaZa.Mac;

/// <summary>
/// Mac ekran yakalama + (mümkünse) donanım H.264 kodlama (macOS VideoToolbox).
/// H.264 yoksa değişen karolar JPEG olarak gönderilir; macOS dışında vitrin görseli çizilir.
/// </summary>
public sealed class MacYakalama : IDisposable
{
    /// <summary>
    /// Written by KaliteAyarla and read on every tile encode; volatile so a write from any thread
    /// is visible to the next encode.
    /// </summary>
    private volatile int _jpegKalite = 90;

    /// <summary>JPEG karo boyutu (piksel).</summary>
    private const int Karo = 128;

    // --- Çoklu monitör durumu ---
    // Monitör listesi ve sınırlar _monLock altında; skalar alanlar Interlocked/Volatile ile korunur.
    private readonly object _monLock = new();

    /// <summary>Mevcut ekran listesi.</summary>
    private List<MonitorInfo> _monitors = new() { new MonitorInfo { Index = 0, X = 0, Y = 0, Width = 1280, Height = 720, Primary = true, Name = "Ekran 1" } };

    /// <summary>Ekranların CoreGraphics DisplayID'leri — _monitors ile paralel indeksler.</summary>
    private uint[] _displayIds = Array.Empty<uint>();

    /// <summary>Şu an yakalanan ekran indeksi.</summary>
    private int _aktifIndex;

    /// <summary>Denetçiye istenen yeni ekran indeksi; -1 = istek yok (SelectMonitor yazar).</summary>
    private int _istenenMonitor = -1;

    /// <summary>Geometri/monitör-listesi değişim sayacı.</summary>
    private int _generation = 1;

    /// <summary>Son monitör düzeni denetiminin zamanı — bkz. MonitorDuzeniniDenetle.</summary>
    private long _sonMonDenetimTick;

    /// <summary>Aktif ekranın (CoreGraphics global noktası) X,Y,W,H sınırları.</summary>
    private (double X, double Y, double W, double H) _aktifBounds = (0, 0, 1280, 720);

    /// <summary>
    /// _w and _h hold the size of the last buffer Yakala produced. MacPiksel sets them to the image
    /// size rounded down to even, and the drawn images set them to 1280x720. JpegKarolar and the
    /// encoder size check in Video both read them.
    /// </summary>
    private int _w = 1280;
    private int _h = 720;
    /// <summary>
    /// Copy of the last frame sent as JPEG tiles, compared tile by tile. While it is null every
    /// tile is sent, and it is cleared on any layout change because the old pixels no longer line
    /// up.
    /// </summary>
    private byte[]? _onceki;
    /// <summary>
    /// Built lazily in Video for the current even size. It is disposed and set to null on a size
    /// mismatch, on an encode exception, on a layout change and in Dispose.
    /// </summary>
    private MacH264.Kodlayici? _enc;

    /// <summary>Şu anki yakalama karesinin genişliği (piksel).</summary>
    public int Width { get { return _w; } }

    /// <summary>Şu anki yakalama karesinin yüksekliği (piksel).</summary>
    public int Height { get { return _h; } }

    /// <summary>Donanım H.264 kodlama (macOS VideoToolbox) bu makinede kullanılabilir mi.</summary>
    public bool H264Var { get { return MacH264.Var; } }

    /// <summary>Mevcut monitör listesi (düzen değişince yeni bir liste atanır).</summary>
    public IReadOnlyList<MonitorInfo> Monitors { get { lock (_monLock) return _monitors; } }

    /// <summary>Yakalamadaki gerçek aktif monitör indeksi.</summary>
    public int ActiveMonitor { get { return Volatile.Read(ref _aktifIndex); } }

    /// <summary>Her geometri/monitör-listesi değişiminde arttırılır.</summary>
    public int Generation { get { return Volatile.Read(ref _generation); } }

    /// <summary>Aktif ekran sınırları (CoreGraphics global nokta).</summary>
    public (double X, double Y, double Width, double Height) AktifSinirlar { get { lock (_monLock) return _aktifBounds; } }

    /// <summary>
    /// Kalite seviyesi (1-4) — JPEG kalitesi buna göre seçilir.
    /// </summary>
    public void KaliteAyarla(int level) {
        // Example: level 2 gives 68 and level 4 gives 95; any level outside 1-4, such as 0, falls
        // back to 90, the same as the initial value.
        _jpegKalite = level switch { 1 => 45, 2 => 68, 3 => 84, 4 => 95, _ => 90 }; }

    public MacYakalama()
    {
        // İlk monitör listesini hemen başlangıçta dene; yoksa varsayılan 1280x720 listesi kalır.
        if (OperatingSystem.IsMacOS()) {
            // A failure here is swallowed so construction does not throw; the next Video call on
            // macOS checks again once the 700 ms window has passed.
            try {
            // zorla=true skips the 700 ms throttle, so the list is read immediately.
            MonitorDuzeniniDenetle(true);
        } catch {
        }
        }
    }

    /// <summary>
    /// Ekran değiştirme isteği; gerçek geçiş bir sonraki yakalamada MonitorDuzeniniDenetle içinde yapılır.
    /// </summary>
    public void SelectMonitor(int index) { Interlocked.Exchange(ref _istenenMonitor, index);
    }

    /// <summary>
    /// Bir kare yakalar; mümkünse H.264, değilse JPEG karoları döndürür.
    /// </summary>
    public RentaZa.Client.MacVideo Video(bool tamKare, bool h264, bool keyIste)
    {
        // Runs only on macOS because the check calls CoreGraphics. It returns true only when the
        // ids, geometry, main flags, display count or active index differ from the stored ones.
        if (OperatingSystem.IsMacOS() && MonitorDuzeniniDenetle(false))
        {
            // Ekran düzeni değişti: tam kare ve anahtar kare gerekir.
            tamKare = true;
            keyIste = true;
        }

        byte[] bgra;
        int stride;
        // A false result means the display image could not be read this time, for example a stale
        // display id during a layout change. The caller then gets a result with no H.264 bytes and
        // an empty tile list.
        if (!Yakala(out bgra, out stride))
            return new RentaZa.Client.MacVideo(false, false, _w, _h, null, Array.Empty<RentaZa.Client.MacKaro>());

        // H.264 is used only when the caller asks for it and MacH264.Var reports it available; any
        // other case falls through to JPEG tiles.
        if (h264 && MacH264.Var) {
            try {
            // The encoder is rebuilt when it is missing or when its size differs from the capture
            // size rounded down to even; for example _w=1281 compares as 1280.
            if (_enc == null || _enc.W != (_w & ~1) || _enc.H != (_h & ~1)) {
                _enc?.Dispose();
                _enc = new MacH264.Kodlayici(_w, _h);
            }

            (byte[]? h264, bool key)? r = _enc.Encode(bgra, stride, tamKare || keyIste);
            // A null result or an empty byte array does not return here; the frame goes on to the
            // JPEG path below.
            if (r != null && r.Value.h264 != null && r.Value.h264.Length > 0)
                return new RentaZa.Client.MacVideo(true, r.Value.key, _enc.W, _enc.H, r.Value.h264, null);
        } catch {
            // Any encoder exception discards the encoder, so the next H.264 frame builds a new
            // one. The Dispose call is wrapped so its own exception cannot leave Video.
            try {
                _enc?.Dispose();
            } catch {
            }_enc = null; }
        }
        // JPEG fallback; tamKare is passed as the second argument, and every tile is encoded when
        // tamKare is set or no previous frame is stored.
        return new RentaZa.Client.MacVideo(false, tamKare, _w, _h, null, JpegKarolar(bgra, stride, tamKare));
    }

    /// <summary>
    /// Etkin ekran listesini CoreGraphics'ten okur ve aktif ekranı günceller; düzen değiştiyse true döner.
    /// Zorla verilmedikçe ve istek yoksa 700 ms'den sık denetlemez.
    /// </summary>
    private bool MonitorDuzeniniDenetle(bool zorla)
    {
        // The pending request is read and reset to -1 in one atomic step, so each request is seen
        // by one check only.
        int istenen = Interlocked.Exchange(ref _istenenMonitor, -1);
        long simdi = Environment.TickCount64;
        // Throttle: without zorla or a pending request, checks closer than 700 ms apart are
        // skipped. For example, calls at 0 ms and 500 ms run only the first one, while a request
        // bypasses the wait.
        if (!zorla && istenen < 0 && simdi - _sonMonDenetimTick < 700)
            return false;
        // The timestamp is written before the native calls, so a check that fails later still
        // waits the full interval before the next try.
        _sonMonDenetimTick = simdi;

        // At most 16 displays are read; CGGetActiveDisplayList fills the first sayi entries.
        uint[] ids = new uint[16];
        uint sayi = 0;
        try
        {
            // A non-zero CoreGraphics error or an empty list falls back to the main display alone,
            // so the loop below has at least one id to try.
            if (CGGetActiveDisplayList((uint)ids.Length, ids, out sayi) != 0 || sayi == 0)
            {
                ids[0] = CGMainDisplayID();
                sayi = 1;
            }
        }
        catch
        {
            // The same fallback applies if the call itself throws.
            ids[0] = CGMainDisplayID();
            sayi = 1;
        }

        var ekranlar = new List<(uint Id, CGRect Bounds, bool Ana)>((int)sayi);
        for (int n = 0; n < sayi; n++)
        {
            uint id = ids[n];
            // Zero ids and displays smaller than 1x1 are dropped, so ekranlar can end up shorter
            // than sayi.
            if (id == 0) continue;
            CGRect bounds = CGDisplayBounds(id);
            if (bounds.Size.Width < 1 || bounds.Size.Height < 1) continue;
            // CGDisplayIsMain returns non-zero for the main display.
            ekranlar.Add((id, bounds, CGDisplayIsMain(id) != 0));
        }
        // With nothing usable, the current list is kept and no change is reported.
        if (ekranlar.Count == 0) return false;

        // Ana ekran önce, sonra soldan sağa ve yukarıdan aşağıya.
        ekranlar.Sort((a, b) =>
        {
            // Comparing b against a puts the main display first; ties sort by ascending X, then
            // ascending Y. Example: a main display at (0,0) and others at (-1920,0) and (1920,0)
            // sort as main, left, right.
            int v = b.Ana.CompareTo(a.Ana);
            if (v != 0) return v;
            int cx = a.Bounds.Origin.X.CompareTo(b.Bounds.Origin.X);
            return cx != 0 ? cx : a.Bounds.Origin.Y.CompareTo(b.Bounds.Origin.Y);
        });

        var yeniListe = new List<MonitorInfo>(ekranlar.Count);
        var yeniIds = new uint[ekranlar.Count];
        for (int s = 0; s < ekranlar.Count; s++)
        {
            var e = ekranlar[s];
            // yeniIds and yeniListe share indices, and each MonitorInfo.Index equals its position,
            // which is what _aktifIndex refers to.
            yeniIds[s] = e.Id;
            // Position and size are rounded to whole points, with width and height kept at least
            // 1; names count from 1.
            yeniListe.Add(new MonitorInfo
            {
                Index = s,
                X = (int)Math.Round(e.Bounds.Origin.X),
                Y = (int)Math.Round(e.Bounds.Origin.Y),
                Width = Math.Max(1, (int)Math.Round(e.Bounds.Size.Width)),
                Height = Math.Max(1, (int)Math.Round(e.Bounds.Size.Height)),
                Primary = e.Ana,
                Name = $"Ekran {s + 1}"
            });
        }

        bool degisti;
        lock (_monLock)
        {
            // Display id at the current active index, or 0 when the index is out of range, as on
            // the first call while _displayIds is still empty.
            uint aktifId = _aktifIndex >= 0 && _aktifIndex < _displayIds.Length ? _displayIds[_aktifIndex] : 0;
            int hedef;
            // An explicit request wins and is clamped into range, so index 5 with 2 displays
            // becomes 1. Otherwise the active display is followed by its id, which keeps it
            // selected when the sort order shifts. Only if that id is gone is the old index
            // clamped.
            if (istenen >= 0)
                hedef = Math.Clamp(istenen, 0, yeniListe.Count - 1);
            else if (aktifId != 0)
            {
                int bulunan = Array.IndexOf(yeniIds, aktifId);
                hedef = bulunan >= 0 ? bulunan : Math.Clamp(_aktifIndex, 0, yeniListe.Count - 1);
            }
            else
                hedef = Math.Clamp(_aktifIndex, 0, yeniListe.Count - 1);

            // A different display count or target index is a change. Otherwise each entry is
            // compared by id, position, size and main flag; Name and Index are not compared
            // because they follow from the sort position.
            degisti = yeniIds.Length != _displayIds.Length || hedef != _aktifIndex;
            if (!degisti)
            {
                for (int i = 0; i < yeniListe.Count; i++)
                {
                    MonitorInfo yeniM = yeniListe[i];
                    // Equal lengths mean _monitors was assigned together with _displayIds in an
                    // earlier change, so both have yeniListe.Count entries.
                    MonitorInfo eskiM = _monitors[i];
                    if (yeniIds[i] != _displayIds[i] || yeniM.X != eskiM.X || yeniM.Y != eskiM.Y
                        || yeniM.Width != eskiM.Width || yeniM.Height != eskiM.Height || yeniM.Primary != eskiM.Primary)
                    {
                        degisti = true;
                        break;
                    }
                }
            }

            // Bounds are refreshed on every check, even without a change, and are exposed through
            // AktifSinirlar in CoreGraphics global points.
            CGRect sinir = ekranlar[hedef].Bounds;
            _aktifBounds = (sinir.Origin.X, sinir.Origin.Y, sinir.Size.Width, sinir.Size.Height);
            // The list, ids and active index are replaced together under the lock, so Monitors and
            // MacPiksel see a matching set.
            if (degisti)
            {
                _monitors = yeniListe;
                _displayIds = yeniIds;
                Volatile.Write(ref _aktifIndex, hedef);
            }
        }

        // After a change the previous JPEG frame and the encoder no longer match the new display
        // or size, so both are dropped and Generation goes up by one.
        if (degisti)
        {
            _onceki = null;
            try {
                _enc?.Dispose();
            } catch {
            }
            _enc = null;
            Interlocked.Increment(ref _generation);
        }
        return degisti;
    }

    /// <summary>Yalnız JPEG karoları ile bir kare yakalar.</summary>
    public IReadOnlyList<RentaZa.Client.MacKaro> Yakalama(bool tamKare)
    {
        // h264=false forces the JPEG path, keyIste follows tamKare, and a null tile list becomes
        // empty.
        return Video(tamKare, false, tamKare).Karolar ?? Array.Empty<RentaZa.Client.MacKaro>();
    }

    /// <summary>
    /// Off macOS the drawn image is used, so capture does not fail there.
    /// </summary>
    private bool Yakala(out byte[] bgra, out int stride)
    {
        if (OperatingSystem.IsMacOS())
            return MacPiksel(out bgra, out stride);
        VitrinPiksel(out bgra, out stride);
        return true;
    }

    // --- macOS: native P/Invoke (CoreGraphics / CoreFoundation) ---
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGPreflightScreenCaptureAccess")]
    static extern bool CGPreflightScreenCaptureAccess();
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGRequestScreenCaptureAccess")]
    static extern bool CGRequestScreenCaptureAccess();
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGMainDisplayID")]
    static extern uint CGMainDisplayID();
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGGetActiveDisplayList")]
    static extern int CGGetActiveDisplayList(uint maxDisplays, [Out] uint[] activeDisplays, out uint displayCount);
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGDisplayBounds")]
    static extern CGRect CGDisplayBounds(uint displayId);
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGDisplayIsMain")]
    static extern int CGDisplayIsMain(uint displayId);
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGDisplayCreateImage")]
    static extern nint CGDisplayCreateImage(uint displayId);
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGImageGetWidth")]
    static extern nuint CGImageGetWidth(nint image);
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGImageGetHeight")]
    static extern nuint CGImageGetHeight(nint image);
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGImageGetBytesPerRow")]
    static extern nuint CGImageGetBytesPerRow(nint image);
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGImageGetDataProvider")]
    static extern nint CGImageGetDataProvider(nint image);
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGDataProviderCopyData")]
    static extern nint CGDataProviderCopyData(nint provider);
    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFDataGetBytePtr")]
    static extern nint CFDataGetBytePtr(nint data);
    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFRelease")]
    static extern void CFRelease(nint cf);

    /// <summary>
    /// Sequential layouts with doubles match the CoreGraphics CGFloat structs on 64-bit macOS, so
    /// CGDisplayBounds can return CGRect by value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CGPoint { public double X, Y; }
    [StructLayout(LayoutKind.Sequential)]
    private struct CGSize { public double Width, Height; }
    [StructLayout(LayoutKind.Sequential)]
    private struct CGRect { public CGPoint Origin; public CGSize Size; }

    /// <summary>
    /// Aktif ekranın görüntüsünü CoreGraphics ile alır ve satırlarını BGRA tampona kopyalar.
    /// </summary>
    private bool MacPiksel(out byte[] bgra, out int stride)
    {
        // Outputs start empty so every early false return leaves them defined.
        bgra = Array.Empty<byte>(); stride = 0;
        // Ekran Kaydı (Screen Capture) izni kontrolü — izin yoksa uyarı görseli gösterilir.
        try
        {
            // Without permission, the system prompt is requested and a warning image is returned
            // as a successful capture, so the viewer sees instructions instead of nothing. If the
            // check itself throws, capture is attempted anyway.
            if (!CGPreflightScreenCaptureAccess())
            {
                CGRequestScreenCaptureAccess(); // sistem izin uyarısını açar
                IzinUyarisiPiksel(out bgra, out stride);
                return true;
            }
        }
        catch { }
        uint displayId;
        // The id is read under _monLock so it matches the current list; an out-of-range index or a
        // zero id falls back to the main display.
        lock (_monLock) displayId = _aktifIndex >= 0 && _aktifIndex < _displayIds.Length && _displayIds[_aktifIndex] != 0
            ? _displayIds[_aktifIndex] : CGMainDisplayID();
        IntPtr image = IntPtr.Zero, dataProvider = IntPtr.Zero, cfData = IntPtr.Zero;
        try
        {
            image = CGDisplayCreateImage(displayId);
            // A null image for a non-main id is treated as a stale id and the frame is skipped;
            // for the main display the permission warning is shown instead.
            if (image == IntPtr.Zero)
            {
                // Ekran düzeni değişirken eski DisplayID geçersiz olabilir: bu kareyi atla.
                uint anlikAna = CGMainDisplayID();
                if (displayId != anlikAna)
                    return false; // atla
                IzinUyarisiPiksel(out bgra, out stride);
                return true;
            }
            // Width and height are rounded down to even, so 1365x767 becomes 1364x766; the dropped
            // last column or row is not copied.
            int w = (int)(CGImageGetWidth(image) & ~(nuint)1), h = (int)(CGImageGetHeight(image) & ~(nuint)1);
            // Source rows can be longer than width*4, so the provider's bytes-per-row is used to
            // step through the source.
            nuint provBpr = CGImageGetBytesPerRow(image);
            dataProvider = CGImageGetDataProvider(image);
            if (dataProvider == IntPtr.Zero) return false;
            cfData = CGDataProviderCopyData(dataProvider);
            if (cfData == IntPtr.Zero) return false;
            IntPtr ptr = CFDataGetBytePtr(cfData);
            if (ptr == IntPtr.Zero) return false;
            // Destination rows are packed at 4 bytes per pixel with no padding.
            stride = w * 4;
            bgra = new byte[stride * h];
            unsafe
            {
                byte* src = (byte*)ptr;
                fixed (byte* dst = bgra)
                {
                    // Each row copies at most stride bytes. With provBpr=5504 and stride=5456,
                    // only the first 5456 bytes of each source row are taken.
                    int rowBytes = Math.Min((int)provBpr, stride);
                    for (int y = 0; y < h; y++)
                        Buffer.MemoryCopy(src + y * (nint)provBpr, dst + (long)y * stride, rowBytes, rowBytes);
                }
            }
            // _w and _h change only after a successful copy, so JpegKarolar and the encoder check
            // see the size of this buffer.
            _w = w; _h = h; return true;
        }
        catch { return false; }
        finally { if (cfData != IntPtr.Zero) CFRelease(cfData); if (image != IntPtr.Zero) CFRelease(image); }
    }

    /// <summary>
    /// macOS dışında gösterilen vitrin görselini çizer.
    /// </summary>
    private void VitrinPiksel(out byte[] bgra, out int stride)
    {
        // The image is a fixed 1280x720 frame redrawn on each call, so the clock text changes and
        // the tiles under it differ from frame to frame.
        _w = 1280; _h = 720; stride = _w * 4;
        using var bmp = new SKBitmap(_w, _h, SKColorType.Bgra8888, SKAlphaType.Premul);
        using var c = new SKCanvas(bmp);
        c.Clear(new SKColor(7, 11, 18));
        using var p = new SKPaint { Color = new SKColor(91, 108, 255), IsAntialias = true };
        c.DrawRoundRect(new SKRoundRect(new SKRect(80, 80, 1200, 640), 24), p);
        using var p2 = new SKPaint { Color = new SKColor(11, 18, 32), IsAntialias = true };
        c.DrawRoundRect(new SKRoundRect(new SKRect(88, 88, 1192, 632), 20), p2);
        using var t = new SKPaint { Color = SKColors.White, IsAntialias = true, TextSize = 42, Typeface = SKTypeface.FromFamilyName("Segoe UI") };
        c.DrawText("RentaZa Mac ajanı", 140, 220, t);
        t.TextSize = 22; t.Color = new SKColor(139, 155, 180);
        c.DrawText("H.264 bu makinede yok — JPEG vitrin.", 140, 280, t);
        c.DrawText(Environment.MachineName + "  ·  " + DateTime.Now.ToString("HH:mm:ss"), 140, 330, t);
        bgra = new byte[stride * _h];
        // The copy takes stride*_h bytes straight from GetPixels, treating the bitmap rows as
        // packed at 1280*4 bytes.
        Marshal.Copy(bmp.GetPixels(), bgra, 0, bgra.Length);
    }

    /// <summary>
    /// Ekran Kaydı izni yokken gösterilen uyarı görselini çizer.
    /// </summary>
    private void IzinUyarisiPiksel(out byte[] bgra, out int stride)
    {
        // The same fixed 1280x720 frame and layout as VitrinPiksel, with red accents and the
        // permission steps as text.
        _w = 1280; _h = 720; stride = _w * 4;
        using var bmp = new SKBitmap(_w, _h, SKColorType.Bgra8888, SKAlphaType.Premul);
        using var c = new SKCanvas(bmp);
        c.Clear(new SKColor(15, 23, 42));
        using var p = new SKPaint { Color = new SKColor(239, 68, 68), IsAntialias = true };
        c.DrawRoundRect(new SKRoundRect(new SKRect(80, 80, 1200, 640), 24), p);
        using var p2 = new SKPaint { Color = new SKColor(30, 41, 59), IsAntialias = true };
        c.DrawRoundRect(new SKRoundRect(new SKRect(88, 88, 1192, 632), 20), p2);
        using var t = new SKPaint { Color = SKColors.White, IsAntialias = true, TextSize = 36, Typeface = SKTypeface.FromFamilyName("SF Pro Display") };
        c.DrawText("Ekran Kaydı İzni Gerekli", 140, 200, t);
        t.TextSize = 22; t.Typeface = SKTypeface.FromFamilyName("SF Pro Text"); t.Color = new SKColor(203, 213, 225);
        c.DrawText("macOS ilkeleri gereği ekran paylaşımı için izin vermelisiniz:", 140, 260, t);
        t.Color = new SKColor(248, 113, 113);
        c.DrawText("1. Sistem Ayarları > Gizlilik ve Güvenlik > Ekran Kaydı'nı açın.", 140, 320, t);
        c.DrawText("2. RentaZa uygulamasının yanındaki anahtarı AÇIK konuma getirin.", 140, 365, t);
        t.Color = new SKColor(148, 163, 184);
        c.DrawText("İzin verildikten sonra ekran görüntüsü otomatik olarak gelecektir.", 140, 430, t);
        bgra = new byte[stride * _h];
        Marshal.Copy(bmp.GetPixels(), bgra, 0, bgra.Length);
    }

    /// <summary>
    /// Önceki kareden farklı karoları JPEG olarak kodlar; karoların çoğu değiştiyse tek tam kare gönderir.
    /// </summary>
    private IReadOnlyList<RentaZa.Client.MacKaro> JpegKarolar(byte[] bgra, int stride, bool tam)
    {
        var list = new List<RentaZa.Client.MacKaro>();
        using var src = new SKBitmap();
        // The capture buffer is pinned so SkiaSharp can wrap it without copying; the finally block
        // unpins it on every exit, including the early whole-frame return.
        var handle = GCHandle.Alloc(bgra, GCHandleType.Pinned);
        try {
        var info = new SKImageInfo(_w, _h, SKColorType.Bgra8888, SKAlphaType.Premul);
        // src wraps the pinned buffer directly, using the given stride.
        src.InstallPixels(info, handle.AddrOfPinnedObject(), stride);
        int toplam = 0, gonderilen = 0;
        // Tiles go row by row, then across columns, and the tiles at the right and bottom edges
        // shrink. For example, 1280x720 gives 10 columns and 6 rows, 60 tiles in all, with the
        // last row 80 pixels tall.
        for (int y = 0; y < _h; y += Karo)
            for (int x = 0; x < _w; x += Karo)
            {
                int w = Math.Min(Karo, _w - x), bh = Math.Min(Karo, _h - y);
                toplam++;
                // A tile is sent when a full frame is asked for, when no previous frame exists, or
                // when its bytes differ from the previous frame.
                if (tam || _onceki == null || !AyniBlok(bgra, _onceki, stride, x, y, w, bh))
                {
                    gonderilen++;
                    var r = new SKRectI(x, y, x + w, y + bh);
                    using var sub = new SKBitmap();
                    // A tile whose subset cannot be extracted is left out of the list.
                    if (!src.ExtractSubset(sub, r)) continue;
                    using var img = SKImage.FromBitmap(sub);
                    using var data = img.Encode(SKEncodedImageFormat.Jpeg, _jpegKalite);
                    list.Add(new RentaZa.Client.MacKaro(x, y, w, bh, data.ToArray()));
                }
            }
        // When at least four fifths of the tiles changed, one whole-frame JPEG replaces them. With
        // 60 tiles, 48 or more changed switches to the whole frame and 47 keeps the tiles. This is
        // skipped when tam is set.
        if (!tam && toplam > 0 && gonderilen * 5 >= toplam * 4)
        {
            using var img = SKImage.FromBitmap(src);
            using var data = img.Encode(SKEncodedImageFormat.Jpeg, _jpegKalite);
            // The previous frame is updated on both return paths, so the next call compares
            // against this frame.
            _onceki = (byte[])bgra.Clone();
            return new[] { new RentaZa.Client.MacKaro(0, 0, _w, _h, data.ToArray()) };
        }
        }
        finally {
            handle.Free();
        }
        _onceki = (byte[])bgra.Clone();
        return list;
    }

    /// <summary>
    /// İki karede aynı konumdaki bloğun baytları aynı mı.
    /// </summary>
    private static bool AyniBlok(byte[] a, byte[] b, int stride, int x, int y, int w, int h)
    {
        // Different lengths mean a different frame size, so every tile counts as changed.
        if (b.Length != a.Length) return false;
        for (int satir = 0; satir < h; satir++)
        {
            // Byte offset of this tile row; for example stride 5120, x=128, y=0 and satir=0 give
            // 512.
            int bas = (y + satir) * stride + x * 4;
            if (!a.AsSpan(bas, w * 4).SequenceEqual(b.AsSpan(bas, w * 4))) return false;
        }
        return true;
    }

    /// <summary>
    /// Releases the encoder; an exception from its Dispose is ignored and the field is cleared.
    /// </summary>
    public void Dispose()
    {
        try {
            _enc?.Dispose();
        } catch {
        }
        _enc = null;
    }
}
