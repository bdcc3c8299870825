using System.Runtime.InteropServices;
using RentaZa.Agent.Interop;
using RentaZa.Agent.Recording;
using RentaZa.Client;
using RentaZa.Core.Protocol;
using RentaZa.Media;
using SkiaSharp;

namespace RentaZa.Agent.Desktop;

/// <summary>
/// Panel'in ajanında (MacAjan) gelen bir oturumun gördüğü Windows masaüstü: ekranlar, DXGI
/// masaüstü çoğaltmasıyla (DisableDesktopDuplication açıksa ya da kurulamazsa GDI BitBlt ile)
/// yakalama, değişen karolar JPEG ya da konsol isterse H.264, fare ve klavye SendInput ile.
/// Oturum kabul edilip ilk kare istenince, ayarlar öyle diyorsa duvar kağıdı gizlenir ve oturum
/// H.264 kareleriyle kaydedilir (SessionRecorder); ikisi de kanal kapanınca biter. Konsol isterse
/// yerel ekran karartılır ve yerel giriş dondurulur (YerelKilit), kanal kapanınca bunlar da biter.
/// Ekran 255 "tüm ekranlar"dır: sanal masaüstünün tamamı GDI ile yakalanır. Windows dışında kurulur
/// ama yakalamaz, giriş göndermez.
/// </summary>
public sealed class LocalDesktopChannel : IMasaustuOturumu
{
    /// <summary>Ayarlardan (GPU güvenli kip, siyah çoğaltma): yakalama GDI ile yapılır.</summary>
    public static bool DisableDesktopDuplication { get; set; }

    private const int Karo = 128;
    private const int TumEkranlar = 255;
    private const int DxgiBeklemeMs = 30;
    private static readonly Lazy<bool> KodlayiciVar = new(() =>
    {
        using var k = VideoEncoderFactory.Create(640, 360);
        return k != null;
    });

    private readonly AgentConfig _config;
    private readonly string _viewer;
    private readonly object _monLock = new();
    private List<MonitorInfo> _monitors = new();
    private string[] _aygitlar = [];
    private int _aktif, _generation = 1, _istenenMonitor = -1;
    private long _sonMonDenetimTick;
    private volatile int _jpegKalite = 90;

    private int _w, _h;
    private byte[]? _onceki, _sonKare;
    private DxgiYakalayici? _dxgi;
    private bool _dxgiKurulamadi, _dxgiCalisti, _basladi, _duvarGizli, _karartti, _dondurdu;
    private H264Encoder? _enc;
    private SessionRecorder? _kayit;

    /// <param name="viewer">Bağlanan konsolun adı (kayıt dosyasının adında).</param>
    public LocalDesktopChannel(AgentConfig config, string viewer)
    {
        _config = config;
        _viewer = viewer;
        if (OperatingSystem.IsWindows()) MonitorDuzeniniDenetle(true);
    }

    public bool H264Var => OperatingSystem.IsWindows() && KodlayiciVar.Value;
    public IReadOnlyList<MonitorInfo> Monitors { get { lock (_monLock) return _monitors; } }
    public int Generation => Volatile.Read(ref _generation);

    public void SelectMonitor(int index) => Interlocked.Exchange(ref _istenenMonitor, index);

    /// <summary>1-4 arası seviye JPEG kalitesini seçer; başka değer 90.</summary>
    public void KaliteAyarla(int level) => _jpegKalite = level switch { 1 => 45, 2 => 68, 3 => 84, 4 => 95, _ => 90 };

    public MacVideo Video(bool tamKare, bool h264, bool keyIste)
    {
        if (!_basladi) OturumBasladi();
        if (OperatingSystem.IsWindows() && MonitorDuzeniniDenetle(false)) tamKare = keyIste = true;
        var bgra = OperatingSystem.IsWindows() ? Yakala(tamKare || keyIste) : null;
        // Yakalanamayan ya da değişmeyen ekranda bu kare atlanır.
        if (bgra == null) return new MacVideo(false, false, _w, _h, null, Array.Empty<MacKaro>());

        (byte[] AnnexB, bool Keyframe)? kod = null;
        if ((h264 || _kayit != null) && H264Var)
        {
            try
            {
                if (_enc == null || _enc.Width != (_w & ~1) || _enc.Height != (_h & ~1))
                {
                    _enc?.Dispose();
                    _enc = VideoEncoderFactory.Create(_w, _h);
                }
                kod = _enc?.Encode(bgra, _w * 4, tamKare || keyIste);
            }
            catch
            {
                // Bozulan kodlayıcı bırakılır, sonraki kare yenisini kurar; bu kare JPEG gider.
                _enc?.Dispose();
                _enc = null;
            }
            if (kod is { } k && _enc != null)
            {
                try { _kayit?.Write(k.AnnexB, _enc.Width, _enc.Height, k.Keyframe); }
                catch { _kayit?.Dispose(); _kayit = null; }
                if (h264) return new MacVideo(true, k.Keyframe, _enc.Width, _enc.Height, k.AnnexB, null);
            }
        }
        // JPEG'de anahtar, tam karedir.
        return new MacVideo(false, tamKare, _w, _h, null, JpegKarolar(bgra, tamKare));
    }

    /// <summary>Oturum kabul edildi (ilk kare istendi): duvar kağıdı ve kayıt ayarları uygulanır.</summary>
    private void OturumBasladi()
    {
        _basladi = true;
        if (_config.HideWallpaperOnConnect && OperatingSystem.IsWindows())
        {
            DuvarKagidi(true);
            _duvarGizli = true;
        }
        if (!_config.RecordIncomingSessions || !H264Var) return;
        try
        {
            SessionRecorder.RemoveOld(_config.RecordingRetentionDays);
            _kayit = new SessionRecorder(_viewer);
        }
        catch { }
    }

    // ---------- Ekranlar ----------

    /// <summary>
    /// Ekran listesini okur, seçilen ya da yakalanan ekranı izler; düzen değiştiyse yakalama,
    /// kodlayıcı ve önceki kare sıfırlanır, Generation artar. İstek yoksa 700 ms'den sık bakmaz.
    /// </summary>
    private bool MonitorDuzeniniDenetle(bool zorla)
    {
        int istenen = Interlocked.Exchange(ref _istenenMonitor, -1);
        long simdi = Environment.TickCount64;
        if (!zorla && istenen < 0 && simdi - _sonMonDenetimTick < 700) return false;
        _sonMonDenetimTick = simdi;

        var ekranlar = new List<(string Aygit, Win32.RECT R, bool Ana)>();
        Win32.EnumDisplayMonitors(0, 0, (mon, _, ref _, _) =>
        {
            var bilgi = new Win32.MONITORINFOEX { cbSize = Marshal.SizeOf<Win32.MONITORINFOEX>() };
            if (Win32.GetMonitorInfo(mon, ref bilgi))
                ekranlar.Add((bilgi.szDevice, bilgi.rcMonitor, (bilgi.dwFlags & Win32.MonitorPrimary) != 0));
            return true;
        }, 0);
        if (ekranlar.Count == 0) return false;
        // Ana ekran önce, sonra soldan sağa ve yukarıdan aşağıya (Mac'teki sıra).
        ekranlar.Sort((a, b) => a.Ana != b.Ana ? b.Ana.CompareTo(a.Ana)
            : a.R.Left != b.R.Left ? a.R.Left.CompareTo(b.R.Left) : a.R.Top.CompareTo(b.R.Top));
        var liste = ekranlar.Select((e, i) => new MonitorInfo
        {
            Index = i, X = e.R.Left, Y = e.R.Top,
            Width = Math.Max(1, e.R.Right - e.R.Left), Height = Math.Max(1, e.R.Bottom - e.R.Top),
            Primary = e.Ana, Name = $"Ekran {i + 1}"
        }).ToList();
        var aygitlar = ekranlar.Select(e => e.Aygit).ToArray();

        bool degisti;
        lock (_monLock)
        {
            int bulunan = _aktif < _aygitlar.Length ? Array.IndexOf(aygitlar, _aygitlar[_aktif]) : -1;
            int hedef = istenen == TumEkranlar || istenen < 0 && _aktif == TumEkranlar ? TumEkranlar
                : Math.Clamp(istenen >= 0 ? istenen : bulunan >= 0 ? bulunan : _aktif, 0, liste.Count - 1);
            degisti = hedef != _aktif || !aygitlar.SequenceEqual(_aygitlar) || !liste.SequenceEqual(_monitors);
            if (degisti) (_monitors, _aygitlar, _aktif) = (liste, aygitlar, hedef);
        }
        if (degisti)
        {
            _dxgi?.Dispose();
            _dxgi = null;
            _enc?.Dispose();
            _enc = null;
            _onceki = _sonKare = null;
            Interlocked.Increment(ref _generation);
        }
        return degisti;
    }

    /// <summary>Yakalanan ekran; "tüm ekranlar"da hepsini içine alan dikdörtgen ve aygıt yok (çoğaltılmaz).</summary>
    private (MonitorInfo Ekran, string? Aygit) Aktif()
    {
        lock (_monLock)
        {
            if (_aktif != TumEkranlar) return (_monitors[_aktif], _aygitlar[_aktif]);
            int x = _monitors.Min(m => m.X), y = _monitors.Min(m => m.Y);
            return (new MonitorInfo
            {
                Index = TumEkranlar, X = x, Y = y, Name = "Tüm ekranlar",
                Width = _monitors.Max(m => m.X + m.Width) - x, Height = _monitors.Max(m => m.Y + m.Height) - y
            }, null);
        }
    }

    // ---------- Yakalama ----------

    /// <summary>
    /// Etkin ekranın BGRA karesi (satır _w*4 bayt). Çoğaltmada ekran değişmediyse null; ama
    /// <paramref name="kareGerek"/> ise son kare yeniden verilir, o da yoksa GDI ile alınır.
    /// </summary>
    private byte[]? Yakala(bool kareGerek)
    {
        if (_monitors.Count == 0) return null;
        var (ekran, aygit) = Aktif();
        if (!DisableDesktopDuplication && !_dxgiKurulamadi && aygit != null)
        {
            try
            {
                _dxgi ??= new DxgiYakalayici(aygit);
                var yeni = _dxgi.Yakala(DxgiBeklemeMs);
                if (yeni != null)
                {
                    _dxgiCalisti = true;
                    (_w, _h) = (_dxgi.Width, _dxgi.Height);
                    return _sonKare = yeni;
                }
                if (!kareGerek) return null;
                if (_sonKare != null) return _sonKare;
            }
            catch
            {
                // Hiç kare vermediyse çoğaltma bu oturumda kurulamıyor (sürücü, uzak masaüstü): GDI'da
                // kalınır. Sonradan atarsa erişim kaybıdır (ekran modu, UAC ya da kilit masaüstü):
                // bu kare GDI ile alınır, sonraki yeniden kurar.
                _dxgiKurulamadi = !_dxgiCalisti;
                _dxgi?.Dispose();
                _dxgi = null;
            }
        }
        return _sonKare = GdiYakala(ekran);
    }

    private byte[]? GdiYakala(MonitorInfo e)
    {
        nint ekranDc = Win32.GetDC(0), dc = Win32.CreateCompatibleDC(ekranDc), bitmap = 0;
        try
        {
            // Üstten alta 32 bit DIB: satırlar BGRA ve aralıksız.
            var baslik = new Win32.BITMAPINFOHEADER
            {
                biSize = Marshal.SizeOf<Win32.BITMAPINFOHEADER>(), biWidth = e.Width, biHeight = -e.Height,
                biPlanes = 1, biBitCount = 32
            };
            bitmap = Win32.CreateDIBSection(ekranDc, ref baslik, 0, out var bitler, 0, 0);
            if (bitmap == 0) return null;
            var eski = Win32.SelectObject(dc, bitmap);
            bool tamam = Win32.BitBlt(dc, 0, 0, e.Width, e.Height, ekranDc, e.X, e.Y, Win32.SrcCopy | Win32.CaptureBlt);
            Win32.SelectObject(dc, eski);
            if (!tamam) return null;
            var bgra = new byte[e.Width * e.Height * 4];
            Marshal.Copy(bitler, bgra, 0, bgra.Length);
            (_w, _h) = (e.Width, e.Height);
            return bgra;
        }
        finally
        {
            if (bitmap != 0) Win32.DeleteObject(bitmap);
            Win32.DeleteDC(dc);
            Win32.ReleaseDC(0, ekranDc);
        }
    }

    /// <summary>Önceki kareden farklı karoları JPEG yapar; karoların çoğu değiştiyse tek tam kare.</summary>
    private IReadOnlyList<MacKaro> JpegKarolar(byte[] bgra, bool tam)
    {
        var liste = new List<MacKaro>();
        int stride = _w * 4, toplam = 0;
        var sabit = GCHandle.Alloc(bgra, GCHandleType.Pinned);
        try
        {
            // GDI alfa kanalını 0 bırakır: görüntü opak sayılır.
            using var kaynak = new SKPixmap(new SKImageInfo(_w, _h, SKColorType.Bgra8888, SKAlphaType.Opaque), sabit.AddrOfPinnedObject(), stride);
            for (int y = 0; y < _h; y += Karo)
                for (int x = 0; x < _w; x += Karo)
                {
                    int w = Math.Min(Karo, _w - x), h = Math.Min(Karo, _h - y);
                    toplam++;
                    if (!tam && _onceki != null && AyniBlok(bgra, _onceki, stride, x, y, w, h)) continue;
                    liste.Add(new MacKaro(x, y, w, h, Jpeg(kaynak, new SKRectI(x, y, x + w, y + h))));
                }
            if (toplam > 0 && liste.Count * 5 >= toplam * 4)
                liste = [new MacKaro(0, 0, _w, _h, Jpeg(kaynak, new SKRectI(0, 0, _w, _h)))];
        }
        finally { sabit.Free(); }
        // Her yakalama yeni bir dizi verir; kıyas için kopya gerekmez.
        _onceki = bgra;
        return liste;
    }

    private byte[] Jpeg(SKPixmap kaynak, SKRectI alan)
    {
        using var alt = kaynak.ExtractSubset(alan);
        using var veri = alt.Encode(SKEncodedImageFormat.Jpeg, _jpegKalite);
        return veri.ToArray();
    }

    private static bool AyniBlok(byte[] a, byte[] b, int stride, int x, int y, int w, int h)
    {
        if (a.Length != b.Length) return false;
        for (int s = 0; s < h; s++)
        {
            int bas = (y + s) * stride + x * 4;
            if (!a.AsSpan(bas, w * 4).SequenceEqual(b.AsSpan(bas, w * 4))) return false;
        }
        return true;
    }

    // ---------- Giriş ----------

    public void FareHareket(int nx, int ny) => Fare(nx, ny, 0, 0);

    public void FareDugme(int nx, int ny, MouseButtonKind dugme, bool basili)
    {
        var (bayrak, veri) = dugme switch
        {
            MouseButtonKind.Left => (basili ? Win32.LeftDown : Win32.LeftUp, 0),
            MouseButtonKind.Right => (basili ? Win32.RightDown : Win32.RightUp, 0),
            MouseButtonKind.Middle => (basili ? Win32.MiddleDown : Win32.MiddleUp, 0),
            _ => (basili ? Win32.XDown : Win32.XUp, dugme == MouseButtonKind.X1 ? 1 : 2)
        };
        Fare(nx, ny, bayrak, veri);
    }

    /// <summary>Windows tekerlek değeri (120 = bir çentik) olduğu gibi gönderilir.</summary>
    public void FareTekerlek(int delta)
    {
        if (OperatingSystem.IsWindows() && delta != 0) Gonder(FareGirdisi(0, 0, Win32.Wheel, delta));
    }

    /// <summary>0..65535 konumu yakalanan ekranın sınırlarına, oradan sanal masaüstünün mutlak koordinatına çevirir.</summary>
    private void Fare(int nx, int ny, uint bayrak, int veri)
    {
        if (!OperatingSystem.IsWindows() || _monitors.Count == 0) return;
        var e = Aktif().Ekran;
        double px = e.X + Math.Clamp(nx, 0, 65535) / 65535.0 * (e.Width - 1);
        double py = e.Y + Math.Clamp(ny, 0, 65535) / 65535.0 * (e.Height - 1);
        int vx = Win32.GetSystemMetrics(Win32.SmXVirtual), vy = Win32.GetSystemMetrics(Win32.SmYVirtual);
        int vw = Math.Max(2, Win32.GetSystemMetrics(Win32.SmCxVirtual)), vh = Math.Max(2, Win32.GetSystemMetrics(Win32.SmCyVirtual));
        Gonder(FareGirdisi((int)Math.Round((px - vx) * 65535 / (vw - 1)), (int)Math.Round((py - vy) * 65535 / (vh - 1)),
            Win32.MouseMove | Win32.Absolute | Win32.VirtualDesk | bayrak, veri));
    }

    private static Win32.INPUT FareGirdisi(int dx, int dy, uint bayrak, int veri) => new()
    {
        type = Win32.InputMouse,
        u = new Win32.InputUnion { mi = new Win32.MOUSEINPUT { dx = dx, dy = dy, mouseData = veri, dwFlags = bayrak } }
    };

    public void Tus(int sanalTus, bool basili)
    {
        if (!OperatingSystem.IsWindows() || sanalTus is <= 0 or > 0xFE) return;
        // Gezinme tuşları, sağ Ctrl/Alt, Windows ve menü tuşları, sayı kilidi ve bölü genişletilmiş tuştur.
        bool genis = sanalTus is >= 0x21 and <= 0x28 or 0x2C or 0x2D or 0x2E or 0x5B or 0x5C or 0x5D or 0x6F or 0x90 or 0xA3 or 0xA5;
        Gonder(new Win32.INPUT
        {
            type = Win32.InputKeyboard,
            u = new Win32.InputUnion
            {
                ki = new Win32.KEYBDINPUT
                {
                    wVk = (ushort)sanalTus, wScan = (ushort)Win32.MapVirtualKey((uint)sanalTus, 0),
                    dwFlags = (genis ? Win32.KeyExtended : 0) | (basili ? 0 : Win32.KeyUp)
                }
            }
        });
    }

    private static void Gonder(Win32.INPUT girdi) =>
        YerelKilit.Gonder(() => Win32.SendInput(1, [girdi], Marshal.SizeOf<Win32.INPUT>()));

    // ---------- Karartma ve giriş dondurma ----------

    public string? Karart(bool acik) => Degistir(ref _karartti, acik, YerelKilit.Karart);

    public string? GirisDondur(bool acik) => Degistir(ref _dondurdu, acik, YerelKilit.Dondur);

    /// <summary>Bu kanalın isteği YerelKilit'te bir kez sayılır; yapılamazsa nedeni döner.</summary>
    private static string? Degistir(ref bool durum, bool acik, Func<bool, string?> uygula)
    {
        if (acik == durum) return null;
        if (!OperatingSystem.IsWindows()) return "yalnız Windows'ta yapılabilir";
        var neden = uygula(acik);
        if (neden == null) durum = acik;
        return neden;
    }

    // ---------- Duvar kağıdı ----------

    private static readonly object DuvarKilit = new();
    private static int _duvarOturum;
    private static char[]? _duvarEski;

    /// <summary>
    /// İlk oturum duvar kağıdını gizler, son oturum geri koyar. Değişiklik kalıcı ayara yazılmaz,
    /// böylece kapanamayan bir süreç kullanıcının duvar kağıdını kaybettirmez.
    /// </summary>
    private static void DuvarKagidi(bool gizle)
    {
        lock (DuvarKilit)
        {
            if (gizle && _duvarOturum++ == 0)
            {
                _duvarEski = new char[260];
                if (!Win32.SystemParametersInfo(Win32.SpiGetDeskWallpaper, (uint)_duvarEski.Length, _duvarEski, 0)) _duvarEski = null;
                Win32.SystemParametersInfo(Win32.SpiSetDeskWallpaper, 0, ['\0'], Win32.SpifSendChange);
            }
            else if (!gizle && --_duvarOturum == 0 && _duvarEski != null)
                Win32.SystemParametersInfo(Win32.SpiSetDeskWallpaper, 0, _duvarEski, Win32.SpifSendChange);
        }
    }

    public void Dispose()
    {
        Karart(false);
        GirisDondur(false);
        if (_duvarGizli) DuvarKagidi(false);
        _kayit?.Dispose();
        _enc?.Dispose();
        _dxgi?.Dispose();
    }
}
