using System.Buffers;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using RentaZa.Client;
using RentaZa.Core.Protocol;
using SkiaSharp;

namespace RentaZa.Linux;

/// <summary>
/// Linux masaüstü yakalayıcı. X11 XGetImage ile gerçek ekran yakalama,
/// çoklu monitör/ölçek döngüsü ve desteklenmeyen ortamlarda test deseni yedeği.
/// </summary>
public sealed class LinuxYakalama : IDisposable
{
    private const string LibX11 = "libX11.so.6";
    private const string LibXrandr = "libXrandr.so.2";
    private const string LibXinerama = "libXinerama.so.1";
    private const int ZPixmap = 2;
    private const ulong AllPlanes = ulong.MaxValue;
    private const int JpegKalite = 85;
    private const int Karo = 128;

    private readonly object _monLock = new();
    /// <summary>
    /// Placeholder layout used until the first query, or kept when X11 cannot be opened.
    /// </summary>
    private List<MonitorInfo> _monitors = [new MonitorInfo { Index = 0, X = 0, Y = 0, Width = 1920, Height = 1080, Primary = true, Name = "Ekran 1" }];
    private int _aktifIndex;
    /// <summary>Ana iş parçacığından işlenmeyi bekleyen ekran değişimi. -1 = bekleyen yok.</summary>
    private int _istenenMonitor = -1;
    private int _generation = 1;
    private long _sonMonDenetimTick;
    private int _rootW = 1920;
    private int _rootH = 1080;
    private (int X, int Y, int W, int H) _aktifSinirlar = (0, 0, 1920, 1080);
    private bool _xrandrYok;
    private bool _xineramaYok;

    /// <summary>Bağlantıda gerçekten yakalanan alan. Tuval boyutu ile birebir eşleşir.</summary>
    public int Width => Volatile.Read(ref _width);
    public int Height => Volatile.Read(ref _height);

    public bool X11Aktif => _x11Var;

    // --- P/Invoke: Xlib ---
    [StructLayout(LayoutKind.Sequential)]
    private struct XImage
    {
        /// <summary>
        /// Field order and widths must match Xlib's XImage. Only width, height, data,
        /// bytes_per_line and bits_per_pixel are read.
        /// </summary>
        public int width, height, xoffset, format;
        public nint data;
        public int byte_order, bitmap_unit, bitmap_bit_order, bitmap_pad, depth, bytes_per_line, bits_per_pixel;
        public ulong red_mask, green_mask, blue_mask;
    }

    /// <summary>
    /// Marshal.SizeOf of this struct is the step between array entries, so the layout must match
    /// the native record exactly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct XRRMonitorInfo
    {
        public nuint Name;          // Atom
        public int Primary;         // Bool
        public int Automatic;       // Bool
        public int NOutput;
        public int X, Y;
        public int Width, Height;
        public int MWidth, MHeight; // milimetre
        public nint Outputs;        // XID[NOutput]
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct XineramaScreenInfo
    {
        public int ScreenNumber;
        /// <summary>
        /// Native fields are 16-bit, so origins and sizes are limited to the short range.
        /// </summary>
        public short XOrg, YOrg;
        public short Width, Height;
    }

    [DllImport(LibX11, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint XOpenDisplay(string? displayName);
    [DllImport(LibX11, CallingConvention = CallingConvention.Cdecl)]
    private static extern int XCloseDisplay(nint display);
    [DllImport(LibX11, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint XDefaultRootWindow(nint display);
    [DllImport(LibX11, CallingConvention = CallingConvention.Cdecl)]
    private static extern int XGetGeometry(nint display, nint drawable, out nint root, out int x, out int y, out uint width, out uint height, out uint borderWidth, out uint depth);
    [DllImport(LibX11, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint XGetImage(nint display, nint drawable, int x, int y, uint width, uint height, ulong planeMask, int format);
    [DllImport(LibX11, CallingConvention = CallingConvention.Cdecl)]
    private static extern int XDestroyImage(nint ximage);
    [DllImport(LibX11, CallingConvention = CallingConvention.Cdecl)]
    private static extern int XFree(nint data);

    [DllImport(LibXrandr, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint XRRGetMonitors(nint display, nint window, int getActive, out int nmonitors);
    [DllImport(LibXrandr, CallingConvention = CallingConvention.Cdecl)]
    private static extern void XRRFreeMonitors(nint monitors);

    [DllImport(LibXinerama, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint XineramaQueryScreens(nint display, out int number);

    private nint _display = nint.Zero;
    private nint _root = nint.Zero;
    private int _width = 1920;
    private int _height = 1080;
    private bool _x11Var;
    private byte[]? _onceki;

    public LinuxYakalama()
    {
        try
        {
            if (OperatingSystem.IsLinux())
            {
                // A null name makes Xlib use the DISPLAY environment variable.
                _display = XOpenDisplay(null);
                if (_display != nint.Zero)
                {
                    _root = XDefaultRootWindow(_display);
                    // A nonzero result means success. On failure _x11Var stays false and every
                    // frame is the placeholder.
                    if (XGetGeometry(_display, _root, out _, out _, out _, out uint w, out uint h, out _, out _) != 0)
                    {
                        // Sizes are never below 640x480, even if the root reports less.
                        _rootW = Math.Max(640, (int)w);
                        _rootH = Math.Max(480, (int)h);
                        _width = _rootW;
                        _height = _rootH;
                        _aktifSinirlar = (0, 0, _rootW, _rootH);
                        _x11Var = true;
                        MonitorDuzeniniDenetle(zorla: true, _rootW, _rootH);
                    }
                }
            }
        }
        catch
        {
            // Any failure here, including a missing libX11, leaves capture on the placeholder
            // path.
            _x11Var = false;
        }
    }

    /// <summary>Ana iş parçacığı (ör. bir bağlantı bu monitöre devredildi): bir sonraki denetimde yakala.</summary>
    public void SelectMonitor(int index) => Interlocked.Exchange(ref _istenenMonitor, index);

    /// <summary>
    /// The list is replaced, never changed in place, so a caller's copy stays consistent.
    /// </summary>
    public IReadOnlyList<MonitorInfo> Monitors { get { lock (_monLock) return _monitors; } }
    public int ActiveMonitor => Volatile.Read(ref _aktifIndex);
    public int Generation => Volatile.Read(ref _generation);

    /// <summary>Yakalanan alanın XGetImage kaynak sınırları. Giriş eleme bunu harita olarak kullanır.</summary>
    public (int X, int Y, int W, int H) AktifSinirlar { get { lock (_monLock) return _aktifSinirlar; } }

    /// <summary>
    /// Monitör düzeni XRandR ile sorgulanır: uzak izleyici X11'i değiştirmeden
    /// fiziksel ekran seçebilsin. XRandR yoksa Xinerama denenir; ikisi de
    /// olmazsa tüm kök pencere tek "Ekran 1" olarak sunulur.
    /// </summary>
    private bool MonitorDuzeniniDenetle(bool zorla, int rootW, int rootH)
    {
        // The pending choice is taken before the throttle, so a selection never waits out the 700
        // ms gap.
        int istenen = Interlocked.Exchange(ref _istenenMonitor, -1);
        long now = Environment.TickCount64;
        // Without a request or force, the layout is queried at most once every 700 ms.
        if (!zorla && istenen < 0 && now - _sonMonDenetimTick < 700) return false;
        _sonMonDenetimTick = now;
        var liste = new List<(int X, int Y, int W, int H, bool P)>();
        if (!_xrandrYok && _display != nint.Zero && _root != nint.Zero)
        {
            nint ptr = nint.Zero;
            try
            {
                ptr = XRRGetMonitors(_display, _root, 1, out int n);
                if (ptr != nint.Zero && n > 0)
                {
                    int boyut = Marshal.SizeOf<XRRMonitorInfo>();
                    for (int i = 0; i < n; i++)
                    {
                        var m = Marshal.PtrToStructure<XRRMonitorInfo>(ptr + i * boyut);
                        // Outputs smaller than 64 px on a side are ignored.
                        if (m.Width >= 64 && m.Height >= 64)
                            liste.Add((m.X, m.Y, m.Width, m.Height, m.Primary != 0));
                    }
                }
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                // Only a missing library or entry point disables XRandR for good. Other errors are
                // retried on the next pass.
                _xrandrYok = true;
            }
            catch { /* geçici: sonraki turda yeniden dene */ }
            finally
            {
                if (ptr != nint.Zero) { try { XRRFreeMonitors(ptr); } catch { } }
            }
        }
        // Xinerama is asked only when XRandR produced no usable monitor.
        if (liste.Count == 0 && !_xineramaYok && _display != nint.Zero)
        {
            nint ptr = nint.Zero;
            try
            {
                ptr = XineramaQueryScreens(_display, out int n);
                if (ptr != nint.Zero && n > 0)
                {
                    int boyut = Marshal.SizeOf<XineramaScreenInfo>();
                    for (int i = 0; i < n; i++)
                    {
                        var s = Marshal.PtrToStructure<XineramaScreenInfo>(ptr + i * boyut);
                        if (s.Width >= 64 && s.Height >= 64)
                            liste.Add((s.XOrg, s.YOrg, s.Width, s.Height, i == 0));
                    }
                }
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                _xineramaYok = true;
            }
            catch { }
            finally
            {
                if (ptr != nint.Zero) { try { XFree(ptr); } catch { } }
            }
        }
        // The list is never empty and always has one primary. The whole root is the last resort.
        if (liste.Count == 0)
            liste.Add((0, 0, rootW, rootH, true));
        else if (!liste.Any(x => x.P)) liste[0] = (liste[0].X, liste[0].Y, liste[0].W, liste[0].H, true);
        // Koordinatla kararlı sıra: uzak Ekran-1/Ekran-2 etiketleri platformlarda tutarlı kalır.
        liste.Sort((a, b) => { int c = b.P.CompareTo(a.P); return c != 0 ? c : (a.X != b.X ? a.X.CompareTo(b.X) : a.Y.CompareTo(b.Y)); });
        var yeni = new List<MonitorInfo>(liste.Count);
        for (int i = 0; i < liste.Count; i++)
        {
            var m = liste[i];
            yeni.Add(new MonitorInfo { Index = i, X = m.X, Y = m.Y, Width = m.W, Height = m.H, Primary = m.P, Name = $"Ekran {i + 1}" });
        }
        bool degisti;
        lock (_monLock)
        {
            int hedef;
            // An out-of-range request is clamped. For example, index 5 with two monitors gives 1.
            if (istenen >= 0) hedef = Math.Clamp(istenen, 0, yeni.Count - 1);
            else if (_aktifIndex >= 0 && _aktifIndex < _monitors.Count)
            {
                var eski = _monitors[_aktifIndex];
                // The active monitor is followed by its origin, so re-sorting does not jump to
                // another screen.
                int bul = yeni.FindIndex(m => m.X == eski.X && m.Y == eski.Y);
                hedef = bul >= 0 ? bul : Math.Clamp(_aktifIndex, 0, yeni.Count - 1);
            }
            else hedef = Math.Clamp(_aktifIndex, 0, yeni.Count - 1);
            degisti = yeni.Count != _monitors.Count || hedef != _aktifIndex;
            if (!degisti) for (int i = 0; i < yeni.Count; i++)
                {
                    var a = yeni[i]; var b = _monitors[i];
                    if (a.X != b.X || a.Y != b.Y || a.Width != b.Width || a.Height != b.Height || a.Primary != b.Primary) { degisti = true; break; }
                }
            var m = yeni[hedef];
            // The source rectangle is cut to the root. For example, a monitor at X=1920, 1920
            // wide, on a 2560-wide root gives sx=1920 and sw=640.
            int sx = Math.Clamp(m.X, 0, Math.Max(0, rootW - 1));
            int sy = Math.Clamp(m.Y, 0, Math.Max(0, rootH - 1));
            int sw = Math.Clamp(m.Width, 1, Math.Max(1, rootW - sx));
            int sh = Math.Clamp(m.Height, 1, Math.Max(1, rootH - sy));
            var eskiSinirlar = _aktifSinirlar;
            if (sx != eskiSinirlar.X || sy != eskiSinirlar.Y || sw != eskiSinirlar.W || sh != eskiSinirlar.H) degisti = true;
            // Tek anlık görüntüde eski geometri ve yeni boyut karışmasın:
            // XGetImage daima (_aktifSinirlar) aralığını okur; _width/_height güvenli anlık kopya.
            _aktifSinirlar = (sx, sy, sw, sh);
            Volatile.Write(ref _width, sw);
            Volatile.Write(ref _height, sh);
            // Bounds and size are always written. The list and index change only when something
            // differs.
            if (degisti) { _monitors = yeni; Volatile.Write(ref _aktifIndex, hedef); }
        }
        // Dropping the previous frame makes the next capture send every tile. Generation tells
        // viewers the geometry changed.
        if (degisti) { _onceki = null; Interlocked.Increment(ref _generation); }
        return degisti;
    }

    /// <summary>Ekranı yakalar; XGetImage kullanılamazsa kontrollü yedek desen üretir.</summary>
    public unsafe IReadOnlyList<MacKaro> Yakala(bool tamKare)
    {
        byte[]? bgra = null;
        // These sizes serve the placeholder when X11 capture is skipped or fails.
        int w = Width;
        int h = Height;

        if (_x11Var && _display != nint.Zero && _root != nint.Zero)
        {
            try
            {
                // Ölçek/boyut değişimi algılama: kök pencere boyutu değiştiyse sınırlamaları güncelle
                bool zorla = false;
                // Root sizes below 320x240 are ignored as transient.
                if (XGetGeometry(_display, _root, out _, out _, out _, out uint gw, out uint gh, out _, out _) != 0
                    && gw >= 320 && gh >= 240 && ((int)gw != _rootW || (int)gh != _rootH))
                {
                    _rootW = (int)gw; _rootH = (int)gh; zorla = true;
                }
                // A layout change forces a full frame, because old tiles no longer match.
                if (MonitorDuzeniniDenetle(zorla, _rootW, _rootH)) tamKare = true;
                var sinir = AktifSinirlar;
                int ox = sinir.X, oy = sinir.Y;
                w = sinir.W;
                h = sinir.H;
                nint img = XGetImage(_display, _root, ox, oy, (uint)w, (uint)h, AllPlanes, ZPixmap);
                if (img != nint.Zero)
                {
                    var xi = Marshal.PtrToStructure<XImage>(img);
                    int bpp = xi.bits_per_pixel / 8;
                    int stride = xi.bytes_per_line;
                    // The output is tightly packed at w*4 bytes per row, whatever the server's
                    // stride is.
                    bgra = new byte[w * h * 4];

                    byte* src = (byte*)xi.data;
                    fixed (byte* dst = bgra)
                    {
                        for (int y = 0; y < h; y++)
                        {
                            byte* rowSrc = src + (y * stride);
                            byte* rowDst = dst + (y * w * 4);
                            if (bpp == 4)
                            {
                                // 32-bit pixels are copied as they are and treated as Bgra8888.
                                // Other depths than 3 or 4 bytes leave the row zeroed.
                                Buffer.MemoryCopy(rowSrc, rowDst, w * 4, w * 4);
                            }
                            else if (bpp == 3)
                            {
                                for (int x = 0; x < w; x++)
                                {
                                    rowDst[x * 4] = rowSrc[x * 3];
                                    rowDst[x * 4 + 1] = rowSrc[x * 3 + 1];
                                    rowDst[x * 4 + 2] = rowSrc[x * 3 + 2];
                                    // 24-bit pixels get an opaque alpha byte.
                                    rowDst[x * 4 + 3] = 255;
                                }
                            }
                        }
                    }
                    // XDestroyImage also frees the pixel data that xi.data points to.
                    XDestroyImage(img);
                }
            }
            catch
            {
                // A failed capture falls back to the placeholder for this frame.
                bgra = null;
            }
        }

        // Yedek: X11 yoksa kontrollü görsel desen (modern test deseni)
        bgra ??= YedekTuvalUret(w, h);
        return JpegKarolar(bgra, w, h, w * 4, tamKare);
    }

    /// <summary>
    /// Karoları doğrudan SKImage'dan değil, üretim tamponundan çıkarır.
    /// </summary>
    private IReadOnlyList<MacKaro> JpegKarolar(byte[] bgra, int w, int h, int stride, bool tam)
    {
        var karolar = new List<MacKaro>();
        using var tam_bitmap = new SKBitmap();
        // The buffer stays pinned while SkiaSharp uses its address, and is unpinned in finally.
        var handle = GCHandle.Alloc(bgra, GCHandleType.Pinned);
        try
        {
            var info = new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Opaque);
            tam_bitmap.InstallPixels(info, handle.AddrOfPinnedObject(), stride);

            int gonderilen = 0, toplamKaro = 0;
            for (int y = 0; y < h; y += Karo)
                for (int x = 0; x < w; x += Karo)
                {
                    int gw = Math.Min(Karo, w - x);
                    int gh = Math.Min(Karo, h - y);
                    toplamKaro++;
                    // Unchanged tiles are skipped only on a delta frame that has a previous frame
                    // to compare with.
                    if (!tam && _onceki != null && AyniBlok(bgra, _onceki, stride, x, y, gw, gh))
                        continue;
                    gonderilen++;
                    var roi = new SKRectI(x, y, x + gw, y + gh);
                    using var karo = new SKBitmap();
                    // A tile whose subset fails is dropped but still counts as sent.
                    if (!tam_bitmap.ExtractSubset(karo, roi)) continue;
                    using var karoIm = SKImage.FromBitmap(karo);
                    using var jpeg = karoIm.Encode(SKEncodedImageFormat.Jpeg, JpegKalite);
                    karolar.Add(new MacKaro(x, y, gw, gh, jpeg.ToArray()));
                }

            // At 80% changed tiles or more, one whole frame is sent. For example, 1920x1080 has
            // 15x9=135 tiles, and 108 changed gives 540 >= 540.
            if (!tam && toplamKaro > 0 && gonderilen * 5 >= toplamKaro * 4)
            {
                using var im = SKImage.FromBitmap(tam_bitmap);
                using var jpeg = im.Encode(SKEncodedImageFormat.Jpeg, JpegKalite);
                // A copy is kept so the next frame is compared against this one.
                _onceki = (byte[])bgra.Clone();
                return new[] { new MacKaro(0, 0, w, h, jpeg.ToArray()) };
            }
        }
        finally { handle.Free(); }
        _onceki = (byte[])bgra.Clone();
        return karolar;
    }

    // Karo tabanlı fark denetimi.
    private static bool AyniBlok(byte[] a, byte[] b, int stride, int x, int y, int w, int h)
    {
        // A size change makes the lengths differ, so every tile counts as changed.
        if (b.Length != a.Length) return false;
        for (int row = 0; row < h; row++)
        {
            // Both buffers share one stride, so the same offset addresses the same pixel in each.
            int off = (y + row) * stride + x * 4;
            if (!a.AsSpan(off, w * 4).SequenceEqual(b.AsSpan(off, w * 4))) return false;
        }
        return true;
    }

    /// <summary>
    /// Draws the placeholder frame at the current capture size, in the same packed BGRA layout as a
    /// real capture.
    /// </summary>
    private static byte[] YedekTuvalUret(int w, int h)
    {
        using var surface = SKSurface.Create(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Opaque));
        var canvas = surface.Canvas;
        canvas.Clear(new SKColor(10, 18, 32)); // Koyu mavi
        using var p = new SKPaint { Color = new SKColor(59, 130, 246), IsAntialias = true, TextSize = 28, TextAlign = SKTextAlign.Center };
        canvas.DrawText("RentaZa Linux Masaüstü", w / 2f, h / 2f - 20f, p);
        p.Color = new SKColor(148, 163, 184);
        p.TextSize = 16;
        canvas.DrawText("X11 / Wayland Hazır — Uzaktan Bağlantı Aktif", w / 2f, h / 2f + 25f, p);
        using var img = surface.Snapshot();
        using var pix = img.PeekPixels();
        var buf = new byte[w * h * 4];
        Marshal.Copy(pix.GetPixels(), buf, 0, buf.Length);
        return buf;
    }

    public void Dispose()
    {
        // After disposal _display is zero, so Yakala only produces the placeholder.
        if (_display != nint.Zero) { try { XCloseDisplay(_display); } catch { } _display = nint.Zero; }
    }
}
