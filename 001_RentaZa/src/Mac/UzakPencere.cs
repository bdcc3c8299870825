/*
 * Shows one or more remote desktop sessions in an Avalonia window, one tab (OturumSekme) per
 * session, and each tab keeps its own bitmap, tool choices, chat history and reconnect state.
 * KonsolMotor events arrive off the UI thread. JPEG tiles are decoded with SkiaSharp and queued,
 * H.264 frames go into a single slot where the latest frame wins, and both are copied into the
 * tab's WriteableBitmap in one posted UI pass. Other events are posted to the UI thread and
 * matched to a tab by session id through _sidler. Pointer, wheel and key input is scaled and
 * forwarded to the active tab's session unless that tab is watch-only or reconnecting. A static
 * list of open windows lets the main window merge or split tabs, swap the engine and drive
 * reconnection, and a one-second timer measures throughput, expires notices and retries dropped
 * tabs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using RentaZa.Client;
using RentaZa.Core.Protocol;
using SkiaSharp;

namespace RentaZa.Mac;

public partial class UzakPencere : Window
{
    /// <summary>
    /// One chat line. Bizden marks our own messages, which SohbetBalonuEkle right-aligns in the
    /// BizdenBalon colour.
    /// </summary>
    private sealed record SohbetSatiri(string Kimden, string Metin, bool Bizden, DateTime Zaman);

    private sealed class UzakPencereDto
    {
        public long H { get; set; }
        public bool M { get; set; }
        public bool A { get; set; }
        public string T { get; set; } = "";
        public string P { get; set; } = "";
    }

    /// <summary>
    /// State for one session tab. The fields written from network threads (ToplamAlinanBayt,
    /// KaroCizimPlanlandi, BekleyenVideo, VideoCizimPlanlandi, BekleyenKarolar) are touched only
    /// through Interlocked, Volatile or the concurrent queue, and everything else is used on the UI
    /// thread.
    /// </summary>
    private sealed class OturumSekme
    {
        /// <summary>
        /// Sid is replaced by Rebind after a successful reconnect, so it names the current session
        /// rather than the tab. Ad is the text shown on the tab card and in the window title.
        /// </summary>
        public required Guid Sid; public required string Ad;
        // Bağlanılan cihazın (DeviceId) kendi kalıcı kimliği.
        public string? DeviceId;
        public string SonSifre = ""; // oturum kaydı için
        public bool SrpDestekli; // bu sekme SRP parola verebilir mi
        public bool DusukCozunurlukKurtarildi; // otomatik 2560x1440 -> 1920x1080 denemesi yapıldı mı
        public bool YenidenBaglaniyor; // UI çakışma koruması
        public long YenidenBaglanmaSonTick; // UI çakışma debounce
        /// <summary>
        /// Time of the last reconnect request. SaniyeGecti waits YenidenDenemeMs after this stamp
        /// before calling YenidenDene again.
        /// </summary>
        public long SonOtoBaglanmaDenemeTick;

        /// <summary>
        /// Rw/Rh hold the remote size from the latest screen info or video frame. The bitmap is
        /// created lazily from them, so 1920x1080 is used until real values arrive.
        /// </summary>
        public WriteableBitmap? Wb; public int Rw = 1920, Rh = 1080;
        /// <summary>
        /// Otherwise an index into Monitorler. The default 0 is why EkranBilgisiGeldi re-sends it
        /// only when it is non-zero.
        /// </summary>
        public int AktifMonitor; // 255 = tüm ekranlar
        public List<MonitorInfo> Monitorler = new();
        public bool Karart; // ekran karartma (privacy screen)
        public bool GirisDondur; // ajan klavye/fareyi bloklar
        public bool YalnizIzle; // yalnız izleme
        public int KaliteSeviyesi;
        /// <summary>
        /// Zoom multiplies the fit-to-view scale and is kept in 1..4 by Yakinlastir. PanX/PanY
        /// store the scroll offset when another tab is selected, so SekmeSec can restore it.
        /// </summary>
        public double Zoom = 1.0; public double PanX, PanY;
        public string Hat = "Sunucu";
        public string? DenemeMetin;

        public long SonNefesTick; public long SonDeneTick;
        // Hat akış ölçüsü (saniyelik delta).
        public long SonOlcumTick;
        /// <summary>
        /// Byte total and frame count at the previous one-second measurement. SonOlcumKare counts
        /// frames drawn since then and is reset on each tick.
        /// </summary>
        public long SonOlcumBayt;
        public int SonOlcumKare;
        public double AnlikBaytSn;
        public int AnlikFps;
        public long ToplamAlinanBayt; // oturum boyu toplam alınan bayt
        public int AnlikRttMs = -1;   // hub gidiş-dönüş RTT (-1 = ölçülmedi)
        public bool KarakterGirisi;
        public bool CozunurlukDegistirme;               // çözünürlük değiştirme (CAP_RES_CHANGE) — varsayılan yok
        public string VarsayilanKullanici = "";
        public string GirilenKullanici = "";
        public string? UzakPlatform;
        public bool UacDestekli;          // Capabilities UAC alanı
        public bool UacHazir;
        public bool UyariYetkiDugmesi;
        public string UyariTur = "";
        public string UyariMetin = "";
        public string UacYedekMetin = "";
        public long UyariGizleTick;
        public bool UacEngelAktif;
        public bool UacKartAcik;
        public bool UacGonderiliyor;
        public bool UacMesajHata;
        public int OkunmamisSohbet;       // okunmamış sohbet sayacı
        public Border? Kart;
        public TextBlock? Nokta;
        public TextBlock? Metin;
        /// <summary>
        /// Set to 1 with Interlocked.Exchange when a KarolariCiz pass has been posted, so at most
        /// one pass per tab waits in the dispatcher queue.
        /// </summary>
        public int KaroCizimPlanlandi;
        public int BekleyenFrameAck;
        /// <summary>
        /// Single slot for the newest undrawn video frame. A new frame overwrites it, and VideoCiz
        /// empties it with Interlocked.Exchange.
        /// </summary>
        public VideoFrameData? BekleyenVideo;
        public int VideoCizimPlanlandi;
        public UzakPencere? SahipPencere;

        public string UacMesaj = "";           // en son UAC işlem mesajı (başarı/hata/iptal)
        public string MevcutUzakKlasor = "";
        public string BekleyenOzelKlasor = "";
        /// <summary>
        /// Tiles decoded off the UI thread wait here until KarolariCiz copies them. Stride is the
        /// byte length of one row in Bgra.
        /// </summary>
        public readonly ConcurrentQueue<(int X, int Y, int W, int H, byte[] Bgra, int Stride)> BekleyenKarolar = new();
        public readonly List<SohbetSatiri> Sohbetler = new();
    }

    // ================ Pencere ================

    private static readonly IBrush Zemin = new SolidColorBrush(Color.Parse("#070B12"));
    private static readonly IBrush Serit = new SolidColorBrush(Color.Parse("#0D1422"));
    private static readonly IBrush Sinir = new SolidColorBrush(Color.Parse("#1E293B"));
    private static readonly IBrush AktifKart = new SolidColorBrush(Color.Parse("#1E3A8A"));
    private static readonly IBrush PasifKart = new SolidColorBrush(Color.Parse("#131E33"));
    private static readonly IBrush Metin = new SolidColorBrush(Color.Parse("#F8FAFC"));
    private static readonly IBrush Soluk = new SolidColorBrush(Color.Parse("#94A3B8"));
    private static readonly IBrush Yesil = new SolidColorBrush(Color.Parse("#22C55E"));
    private static readonly IBrush Sari = new SolidColorBrush(Color.Parse("#FBBF24"));
    private static readonly IBrush BizdenBalon = new SolidColorBrush(Color.Parse("#1D4ED8"));
    private static readonly IBrush KarsiBalon = new SolidColorBrush(Color.Parse("#1A2740"));

    /// <summary>
    /// The index into this array is the quality level sent to the remote. Level 0, "Otomatik", is
    /// the default and is not re-sent on first screen info.
    /// </summary>
    private static readonly string[] KaliteAdlari = { "Otomatik", "960p", "1280p", "1600p", "1920p" };
    /// <summary>
    /// AktifMonitor value meaning all screens. It maps to the last combo entry, which
    /// AraclariEsitle adds only when there is more than one monitor.
    /// </summary>
    private const int TumEkranlar = 255;
    /// <summary>
    /// Milliseconds between automatic reconnect attempts for a dropped tab.
    /// </summary>
    private const int YenidenDenemeMs = 5000;

    /// <summary>Açık uzak pencereler; sekme birleştirme ve yeniden bağlanma bunlar üzerinden yürür.</summary>
    private static readonly List<UzakPencere> Pencereler = new();

    private KonsolMotor _motor;
    private readonly string _benimAdim;
    private readonly List<OturumSekme> _sekmeler = new();
    /// <summary>
    /// Holds a tab only while it is connected. YenidenBaglanmayaBasla removes the entry, so late
    /// events for the old id are ignored, and Rebind adds the new id.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, OturumSekme> _sidler = new();
    /// <summary>İlk ekran bilgisi gelmiş oturumlar: seçimler o zaman (yeniden) gönderilir.</summary>
    private readonly HashSet<Guid> _ekranGeldi = new();
    private OturumSekme? _aktif;
    /// <summary>
    /// True while AraclariEsitle writes control values. The change handlers check it so that
    /// syncing the UI does not send commands back to the remote.
    /// </summary>
    private bool _esitleniyor;

    private readonly StackPanel _seritPanel = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
    private readonly ComboBox _cmbMonitor = new() { MinWidth = 170 };
    private readonly ComboBox _cmbKalite = new() { MinWidth = 110 };
    private readonly ToggleButton _tglKarart = new() { Content = "Ekranı Karart" };
    private readonly ToggleButton _tglDondur = new() { Content = "Girişi Dondur" };
    private readonly ToggleButton _tglIzle = new() { Content = "Yalnız İzle" };
    private readonly Button _btnSohbet = new() { Content = "💬 Sohbet" };
    private readonly TextBlock _lblDeneme = new() { Foreground = Sari, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _lblUyari = new() { Foreground = Sari, FontSize = 12.5, TextWrapping = TextWrapping.Wrap };
    private readonly Border _bdrUyari;
    private readonly Image _goruntu = new() { Stretch = Stretch.Fill, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    private readonly ScrollViewer _kaydirici = new()
    {
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto
    };
    private readonly Border _yuzey = new() { Focusable = true, Background = Brushes.Black };
    private readonly TextBlock _lblDurum = new() { Foreground = Soluk, FontSize = 15, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _lblHat = new() { Foreground = Soluk, FontSize = 11.5, FontFamily = new FontFamily("monospace") };
    private readonly Border _sohbetPaneli;
    private readonly StackPanel _sohbetListesi = new() { Spacing = 6, Margin = new Thickness(8) };
    private readonly ScrollViewer _sohbetKaydirici;
    private readonly TextBox _txtSohbet = new() { Watermark = "Mesaj yazın, Enter ile gönderin" };
    private readonly DispatcherTimer _saniye = new() { Interval = TimeSpan.FromSeconds(1) };

    /// <summary>
    /// Private, so windows are created only by OturumAc or by the tab-split path. Either way the
    /// window is registered in Pencereler and subscribed to engine events before any tab is added.
    /// </summary>
    private UzakPencere(KonsolMotor motor, string benimAdim)
    {
        _motor = motor;
        _benimAdim = benimAdim;
        Title = "RentaZa — Uzak Masaüstü";
        Width = 1180;
        Height = 760;
        MinWidth = 640;
        MinHeight = 420;
        Background = Zemin;

        foreach (var k in KaliteAdlari) _cmbKalite.Items.Add(k);
        var zoomAz = new Button { Content = "−" };
        var zoomSigdir = new Button { Content = "Sığdır" };
        var zoomCok = new Button { Content = "+" };
        var kapat = new Button { Content = "✕ Oturumu Kapat" };
        zoomAz.Click += (_, _) => Yakinlastir(-0.25);
        zoomCok.Click += (_, _) => Yakinlastir(0.25);
        zoomSigdir.Click += (_, _) => Yakinlastir(0);
        // Closes the remote session as well. SekmeKapat then closes the window if that was the
        // last tab.
        kapat.Click += (_, _) => { if (_aktif != null) SekmeKapat(_aktif, true); };
        _cmbMonitor.SelectionChanged += (_, _) => MonitorSecildi();
        _cmbKalite.SelectionChanged += (_, _) => KaliteSecildi();
        // Each toggle updates the active tab and sends the matching request. Yalnız İzle has no
        // sender because watch-only is enforced locally by Konum, FareTekerlek and Tus.
        _tglKarart.IsCheckedChanged += (_, _) => AracDegisti(s => s.Karart = _tglKarart.IsChecked == true,
            s => _motor.SendPrivacyScreen(s.Sid, s.Karart, _benimAdim));
        _tglDondur.IsCheckedChanged += (_, _) => AracDegisti(s => s.GirisDondur = _tglDondur.IsChecked == true,
            s => _motor.SendFreezeInput(s.Sid, s.GirisDondur));
        _tglIzle.IsCheckedChanged += (_, _) => AracDegisti(s => s.YalnizIzle = _tglIzle.IsChecked == true, null);
        _btnSohbet.Click += (_, _) =>
        {
            // Opening the chat panel clears the active tab's unread count; AraclariEsitle then
            // refreshes the button label and the card.
            _sohbetPaneli!.IsVisible = !_sohbetPaneli.IsVisible;
            if (_sohbetPaneli.IsVisible && _aktif != null) _aktif.OkunmamisSohbet = 0;
            AraclariEsitle();
        };
        _txtSohbet.KeyDown += (_, e) => { if (e.Key == Key.Enter) SohbetGonder(); };
        var gonder = new Button { Content = "Gönder" };
        gonder.Click += (_, _) => SohbetGonder();

        var arac = new WrapPanel
        {
            Margin = new Thickness(8, 6),
            Children =
            {
                Etiketli("Ekran", _cmbMonitor), Etiketli("Kalite", _cmbKalite),
                _tglKarart, _tglDondur, _tglIzle, zoomAz, zoomSigdir, zoomCok, _btnSohbet, _lblDeneme, kapat
            }
        };
        // Gives every toolbar child the same right and vertical spacing.
        foreach (var c in arac.Children) c.Margin = new Thickness(0, 2, 8, 2);

        _bdrUyari = new Border { IsVisible = false, Background = new SolidColorBrush(Color.Parse("#2B2112")), Padding = new Thickness(12, 6), Child = _lblUyari };
        _kaydirici.Content = _goruntu;
        _yuzey.Child = new Grid { Children = { _kaydirici, _lblDurum } };
        _sohbetKaydirici = new ScrollViewer { Content = _sohbetListesi };
        _sohbetPaneli = new Border
        {
            [Grid.ColumnProperty] = 1,
            Width = 300,
            IsVisible = false,
            Background = Serit,
            BorderBrush = Sinir,
            BorderThickness = new Thickness(1, 0, 0, 0),
            Child = new DockPanel
            {
                Children =
                {
                    new DockPanel { [DockPanel.DockProperty] = Dock.Bottom, Margin = new Thickness(8), Children = { new Border { [DockPanel.DockProperty] = Dock.Right, Margin = new Thickness(6, 0, 0, 0), Child = gonder }, _txtSohbet } },
                    _sohbetKaydirici
                }
            }
        };
        Content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto"),
            Children =
            {
                new Border { Background = Serit, Padding = new Thickness(8, 6), Child = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _seritPanel } },
                new Border { [Grid.RowProperty] = 1, Background = Serit, BorderBrush = Sinir, BorderThickness = new Thickness(0, 1), Child = arac },
                new Border { [Grid.RowProperty] = 2, Child = _bdrUyari },
                new Grid { [Grid.RowProperty] = 3, ColumnDefinitions = new ColumnDefinitions("*,Auto"), Children = { _yuzey, _sohbetPaneli } },
                new Border { [Grid.RowProperty] = 4, Background = Serit, Padding = new Thickness(10, 4), Child = _lblHat }
            }
        };

        // Registers the built-in controls under names in a name scope on the window, so they can
        // be found by name as if declared in markup.
        var adlar = new NameScope();
        adlar.Register("imgEkran", _goruntu);
        adlar.Register("cmbMonitor", _cmbMonitor);
        adlar.Register("cmbKalite", _cmbKalite);
        adlar.Register("btnSohbet", _btnSohbet);
        adlar.Register("txtSohbet", _txtSohbet);
        adlar.Register("lblHat", _lblHat);
        adlar.Register("lblDeneme", _lblDeneme);
        adlar.Register("lblDurum", _lblDurum);
        NameScope.SetNameScope(this, adlar);
        adlar.Complete();

        _goruntu.PointerMoved += FareHareket;
        _goruntu.PointerPressed += FareBasildi;
        _goruntu.PointerReleased += FareBirakildi;
        _goruntu.PointerWheelChanged += FareTekerlek;
        // Clicking the surface gives it focus so its KeyDown/KeyUp reach Tus.
        _yuzey.PointerPressed += (_, _) => _yuzey.Focus();
        _yuzey.KeyDown += (_, e) => Tus(e, true);
        _yuzey.KeyUp += (_, e) => Tus(e, false);
        _kaydirici.SizeChanged += (_, _) => BoyutAyarla();
        _saniye.Tick += (_, _) => SaniyeGecti();
        Opened += (_, _) => _yuzey.Focus();
        // Removes every tab and closes its session. ToList is needed because SekmeCikar changes
        // _sekmeler, and with oturumuKapat true it posts no extra Close.
        Closing += (_, _) =>
        {
            foreach (var s in _sekmeler.ToList()) SekmeCikar(s, true);
        };
        // After closing, stops the timer, leaves the window list and unsubscribes from the engine
        // so no more events reach this window.
        Closed += (_, _) =>
        {
            _saniye.Stop();
            Pencereler.Remove(this);
            MotordanAyril();
        };

        Pencereler.Add(this);
        MotoraBaglan(motor);
        _saniye.Start();
    }

    private static Control Etiketli(string ad, Control c) => new StackPanel
    {
        Orientation = Orientation.Horizontal,
        Spacing = 6,
        Children = { new TextBlock { Text = ad, Foreground = Soluk, FontSize = 12, VerticalAlignment = VerticalAlignment.Center }, c }
    };

    /// <summary>Bir gönderimin hatası (bağlantı kopmuşsa) yutulur; kopma ayrıca bildirilir.</summary>
    private static async void Yut(Func<Task> gonder)
    {
        // Any exception from the send is dropped. Because the method is async void, the caller
        // does not wait and the send finishes later.
        try { await gonder(); } catch { }
    }

    // ---------------- AnaPencere'nin çağırdıkları ----------------

    /// <summary>
    /// Kabul edilen oturumu açar: "Sekmelerde birleştir" açıksa açık pencereye sekme olarak,
    /// değilse yeni pencerede.
    /// </summary>
    public static UzakPencere OturumAc(KonsolMotor motor, Guid sid, string deviceId, string sifre, string ad, bool srp, string benimAdim)
    {
        // The stored default quality is clamped into the list range, so a setting of 7 becomes 4
        // ("1920p") and -1 becomes 0.
        var s = new OturumSekme
        {
            Sid = sid, Ad = ad, DeviceId = deviceId, SonSifre = sifre, SrpDestekli = srp,
            KaliteSeviyesi = Math.Clamp(App.Ayar.DefaultQualityLevel, 0, KaliteAdlari.Length - 1)
        };
        // When merging is on, the first open window always receives the new tab; otherwise a new
        // window is created.
        var p = App.Ayar.MergeConnectionsInTabs && Pencereler.Count > 0 ? Pencereler[0] : new UzakPencere(motor, benimAdim);
        p.SekmeEkle(s);
        p.Show();
        p.Activate();
        return p;
    }

    /// <summary>Ayar değişti: açıksa tüm sekmeler ilk pencerede toplanır, kapalıysa her sekme kendi penceresine ayrılır.</summary>
    public static void SekmeBirlestirmeAyariDegisti()
    {
        // When merging, every tab in the other windows moves into the first one, and each emptied
        // window closes through the post in SekmeCikar.
        if (Pencereler.Count == 0) return;
        if (App.Ayar.MergeConnectionsInTabs)
        {
            var hedef = Pencereler[0];
            // A window left without tabs closes itself.
            foreach (var p in Pencereler.Skip(1).ToList())
                foreach (var s in p._sekmeler.ToList()) Tasi(p, s, hedef);
            return;
        }
        // When splitting, each tab after the first goes to a new window. ToList is required
        // because the UzakPencere constructor adds each new window to Pencereler during the loop.
        foreach (var p in Pencereler.ToList())
            foreach (var s in p._sekmeler.Skip(1).ToList())
            {
                var yeni = new UzakPencere(p._motor, p._benimAdim);
                Tasi(p, s, yeni);
                yeni.Show();
            }
    }

    /// <summary>
    /// Removes the tab with oturumuKapat false so the session stays open. SekmeEkle then registers
    /// it on the target window's engine and selects it.
    /// </summary>
    private static void Tasi(UzakPencere kaynak, OturumSekme s, UzakPencere hedef)
    {
        kaynak.SekmeCikar(s, false);
        hedef.SekmeEkle(s);
    }

    /// <summary>AnaPencere sunucuya yeni bir motorla bağlandı: pencereler ona geçer, kopan sekmeler yeniden bağlanır.</summary>
    public static void MotorDegisti(KonsolMotor motor)
    {
        // Windows already on this engine are skipped. The others detach from the old engine,
        // attach to the new one, mark each tab reconnecting and try it at once; a tab already
        // reconnecting keeps its state.
        foreach (var p in Pencereler)
        {
            if (ReferenceEquals(p._motor, motor)) continue;
            p.MotordanAyril();
            p.MotoraBaglan(motor);
            foreach (var s in p._sekmeler)
            {
                p.YenidenBaglanmayaBasla(s);
                p.YenidenDene(s);
            }
        }
    }

    /// <summary>Cihaz yeniden çevrimiçi: onu bekleyen sekmeler hemen dener.</summary>
    public static void CihazCevrimiciOldu(string deviceId)
    {
        // Only tabs that are waiting to reconnect and whose device matches through AyniCihaz are
        // retried.
        foreach (var p in Pencereler)
            foreach (var s in p._sekmeler.Where(s => s.YenidenBaglaniyor && AyniCihaz(s.DeviceId, deviceId)))
                p.YenidenDene(s);
    }

    /// <summary>
    /// Yeniden bağlanan bir sekmenin isteğinin sonucuysa onu işler ve true döner. Şifre reddi
    /// denemeyi bitirir; çevrimdışı ve zaman aşımı sonrası deneme sürer.
    /// </summary>
    public static bool YenidenBaglanmaSonucu(ConnectResultMessage r)
    {
        // The first matching tab consumes the result and true is returned even when it is neither
        // success nor a password failure. In that case the tab stays reconnecting and the timer
        // retries it. A second tab for the same device does not see this result.
        foreach (var p in Pencereler)
            foreach (var s in p._sekmeler.Where(s => s.YenidenBaglaniyor && AyniCihaz(s.DeviceId, r.TargetDeviceId)))
            {
                if (r.Ok && Guid.TryParse(r.SessionId, out var sid)) p.Rebind(s, sid);
                else if (r.Reason is "wrong-password" or "rejected" or "srp-m2-mismatch")
                {
                    s.YenidenBaglaniyor = false;
                    s.UyariMetin = "Yeniden bağlanılamadı: şifre değişmiş ya da bağlantı reddedildi. Sekmeyi kapatıp yeniden bağlanın.";
                    s.UyariTur = "reconnect";
                    // MaxValue keeps the timer in SaniyeGecti from ever hiding this notice; it
                    // stays until the tab is rebound or closed.
                    s.UyariGizleTick = long.MaxValue;
                    p.AraclariEsitle();
                }
                return true;
            }
        return false;
    }

    /// <summary>Ana pencere kapanıyor: tüm oturumlar kapatılır.</summary>
    public static void HepsiniKapat()
    {
        foreach (var p in Pencereler.ToList()) p.Close();
    }

    /// <summary>
    /// Both device ids go through AnaPencere.Rakam before comparing, so any two ids that give the
    /// same result count as one device.
    /// </summary>
    private static bool AyniCihaz(string? a, string? b) => AnaPencere.Rakam(a) == AnaPencere.Rakam(b);

    // ---------------- Motor olayları ----------------

    private void MotoraBaglan(KonsolMotor m)
    {
        // Besides the event handlers, every tab's video sink is registered on the new engine.
        _motor = m;
        m.FrameReceived += KaroGeldi;
        m.ScreenInfoReceived += EkranBilgisiGeldi;
        m.ChatReceived += SohbetGeldi;
        m.TrialStatusReceived += DenemeGeldi;
        m.NoticeReceived += BildirimGeldi;
        m.PrivacyResultReceived += KarartmaSonucu;
        m.SessionClosed += OturumKapandi;
        m.Disconnected += SunucuKoptu;
        foreach (var s in _sekmeler) VideoAliciBagla(s);
    }

    private void MotordanAyril()
    {
        var m = _motor;
        m.FrameReceived -= KaroGeldi;
        m.ScreenInfoReceived -= EkranBilgisiGeldi;
        m.ChatReceived -= SohbetGeldi;
        m.TrialStatusReceived -= DenemeGeldi;
        m.NoticeReceived -= BildirimGeldi;
        m.PrivacyResultReceived -= KarartmaSonucu;
        m.SessionClosed -= OturumKapandi;
        m.Disconnected -= SunucuKoptu;
        // Clears each tab's video sink so the old engine stops delivering frames to this window.
        foreach (var s in _sekmeler) m.SetVideoSink(s.Sid, null);
    }

    private void VideoAliciBagla(OturumSekme s) => _motor.SetVideoSink(s.Sid, f => VideoGeldi(s, f));

    /// <summary>Ağ iş parçacığında çözülür; karolar kuyruğa girer ve tek bir arayüz geçişinde çizilir.</summary>
    private void KaroGeldi(Guid sid, int x, int y, int w, int h, byte[] jpeg)
    {
        // Runs off the UI thread. Tiles for unknown or reconnecting sessions are dropped before
        // decoding.
        if (!_sidler.TryGetValue(sid, out var s)) return;
        // Bytes are counted before decoding, so tiles that fail to decode still count toward
        // throughput.
        Interlocked.Add(ref s.ToplamAlinanBayt, jpeg.Length);
        using var codec = SKCodec.Create(new SKMemoryStream(jpeg));
        if (codec == null) return;
        // Decoded straight into the tile's own array (no SKBitmap and no copy of its pixels).
        var bilgi = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        // IncompleteInput is accepted so a truncated JPEG is still drawn as far as it decoded; any
        // other result drops the tile.
        if (codec.GetPixels(bilgi, out byte[] bgra) is not (SKCodecResult.Success or SKCodecResult.IncompleteInput)) return;
        s.BekleyenKarolar.Enqueue((x, y, bilgi.Width, bilgi.Height, bgra, bilgi.RowBytes));
        // Only the first tile since the last pass posts a draw; later ones just join the queue and
        // are drawn in the same pass.
        if (Interlocked.Exchange(ref s.KaroCizimPlanlandi, 1) == 0) Dispatcher.UIThread.Post(() => KarolariCiz(s));
    }

    /// <summary>H.264 karesi: tek yuva, en son gelen kazanır.</summary>
    private void VideoGeldi(OturumSekme s, VideoFrameData f)
    {
        // Overwrites any frame not yet drawn, so under load earlier frames are skipped and only
        // the newest is shown.
        Volatile.Write(ref s.BekleyenVideo, f);
        if (Interlocked.Exchange(ref s.VideoCizimPlanlandi, 1) == 0) Dispatcher.UIThread.Post(() => VideoCiz(s));
    }

    /// <summary>
    /// Width and height are raised to at least 1 pixel; 96 DPI with premultiplied BGRA, matching
    /// the decoded tiles.
    /// </summary>
    private static WriteableBitmap YeniBitmap(int w, int h) =>
        new(new PixelSize(Math.Max(1, w), Math.Max(1, h)), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);

    private void BitmapHazirla(OturumSekme s, int w, int h)
    {
        // Same size means reuse. Otherwise the old bitmap is disposed and replaced, and for the
        // active tab the Image source and layout are updated.
        if (s.Wb is { } wb && wb.PixelSize.Width == w && wb.PixelSize.Height == h) return;
        s.Wb?.Dispose();
        s.Wb = YeniBitmap(w, h);
        if (s == _aktif)
        {
            _goruntu.Source = s.Wb;
            BoyutAyarla();
        }
    }

    private void KarolariCiz(OturumSekme s)
    {
        // The flag is cleared before draining, so a tile queued during this pass posts a fresh
        // pass instead of being stranded.
        Interlocked.Exchange(ref s.KaroCizimPlanlandi, 0);
        if (s.BekleyenKarolar.IsEmpty) return;
        // The bitmap follows Rw/Rh from screen info, so tiles never resize it.
        BitmapHazirla(s, s.Rw, s.Rh);
        using (var fb = s.Wb!.Lock())
        {
            while (s.BekleyenKarolar.TryDequeue(out var k))
            {
                // Clips each tile to the bitmap. For example, a tile at X=1900 with W=64 on a
                // 1920-wide bitmap gives w=20, so only 20 pixels of each row are copied; a tile
                // with a negative origin is skipped.
                int w = Math.Min(k.W, fb.Size.Width - k.X), h = Math.Min(k.H, fb.Size.Height - k.Y);
                if (w <= 0 || h <= 0 || k.X < 0 || k.Y < 0) continue;
                for (int satir = 0; satir < h; satir++)
                    Marshal.Copy(k.Bgra, satir * k.Stride, fb.Address + (k.Y + satir) * fb.RowBytes + k.X * 4, w * 4);
            }
        }
        KareCizildi(s);
    }

    private void VideoCiz(OturumSekme s)
    {
        Interlocked.Exchange(ref s.VideoCizimPlanlandi, 0);
        // Takes the frame and empties the slot in one step; null means a previous pass already
        // drew it.
        if (Interlocked.Exchange(ref s.BekleyenVideo, null) is not { } f) return;
        // Video frames set the remote size themselves, so the bitmap follows the frame.
        s.Rw = f.Width;
        s.Rh = f.Height;
        BitmapHazirla(s, f.Width, f.Height);
        // Source rows are read at Width*4 bytes each, and destination rows use the bitmap's own
        // RowBytes.
        using (var fb = s.Wb!.Lock())
            for (int satir = 0; satir < f.Height; satir++)
                Marshal.Copy(f.Bgra, satir * f.Width * 4, fb.Address + satir * fb.RowBytes, f.Width * 4);
        KareCizildi(s);
    }

    private void KareCizildi(OturumSekme s)
    {
        // Frames are counted for every tab for the fps figure, but only the active tab redraws.
        s.SonOlcumKare++;
        if (s != _aktif) return;
        // While the status label is still showing, resync so it hides once a bitmap exists.
        if (_lblDurum.IsVisible) AraclariEsitle();
        _goruntu.InvalidateVisual();
    }

    /// <summary>
    /// Ekran boyu ve ekran listesi. Oturumun ilk ekran bilgisinde (yeniden bağlanınca da) kalite,
    /// ekran, karartma ve dondurma seçimleri uzağa yeniden gönderilir.
    /// </summary>
    private void EkranBilgisiGeldi(Guid sid, ScreenInfoMessage info) => Dispatcher.UIThread.Post(() =>
    {
        if (!_sidler.TryGetValue(sid, out var s)) return;
        s.Rw = info.Width;
        s.Rh = info.Height;
        s.Monitorler = info.Monitors;
        BitmapHazirla(s, s.Rw, s.Rh);
        // Add returns true only for the first screen info of a session id. Rebind and SekmeCikar
        // remove the id, so after a reconnect the non-default choices are sent again to the new
        // session.
        if (_ekranGeldi.Add(sid))
        {
            if (s.KaliteSeviyesi != 0) Yut(() => _motor.SendSelectQuality(sid, s.KaliteSeviyesi));
            if (s.AktifMonitor != 0) Yut(() => _motor.SendSelectMonitor(sid, s.AktifMonitor));
            if (s.Karart) Yut(() => _motor.SendPrivacyScreen(sid, true, _benimAdim));
            if (s.GirisDondur) Yut(() => _motor.SendFreezeInput(sid, true));
        }
        if (s == _aktif) AraclariEsitle();
    });

    private void SohbetGeldi(Guid sid, string kimden, string metin) => Dispatcher.UIThread.Post(() =>
    {
        if (!_sidler.TryGetValue(sid, out var s)) return;
        var satir = new SohbetSatiri(kimden, metin, false, DateTime.Now);
        s.Sohbetler.Add(satir);
        // Unread counts rise when the message is for another tab or the chat panel is hidden.
        if (s == _aktif && _sohbetPaneli.IsVisible) SohbetBalonuEkle(satir);
        else s.OkunmamisSohbet++;
        AraclariEsitle();
    });

    private void DenemeGeldi(Guid sid, long kalanSn) => Dispatcher.UIThread.Post(() =>
    {
        if (!_sidler.TryGetValue(sid, out var s)) return;
        // For example 4000 s shows "1:06:40" and 125 s shows "02:05"; zero or less shows the
        // expired text.
        s.DenemeMetin = kalanSn > 0
            ? "Deneme: " + TimeSpan.FromSeconds(kalanSn).ToString(kalanSn >= 3600 ? @"h\:mm\:ss" : @"mm\:ss") + " kaldı"
            : "Deneme süresi doldu";
        if (s == _aktif) AraclariEsitle();
    });

    private void BildirimGeldi(Guid sid, string tur, bool acik, string? metin) => Dispatcher.UIThread.Post(() =>
    {
        if (!_sidler.TryGetValue(sid, out var s)) return;
        // An opening notice shows for 10 s. A closing notice clears only if it matches the current
        // type, so a newer notice of another type stays.
        if (acik)
        {
            s.UyariTur = tur;
            s.UyariMetin = string.IsNullOrWhiteSpace(metin) ? tur : metin;
            s.UyariGizleTick = Environment.TickCount64 + 10_000;
        }
        else if (s.UyariTur == tur) s.UyariTur = s.UyariMetin = "";
        if (s == _aktif) AraclariEsitle();
    });

    private void KarartmaSonucu(Guid sid, bool ok, string? neden) => Dispatcher.UIThread.Post(() =>
    {
        // Only failures are handled: the tab's privacy flag is reset, and AraclariEsitle unchecks
        // the toggle without re-sending.
        if (ok || !_sidler.TryGetValue(sid, out var s)) return;
        s.Karart = false;
        s.UyariTur = "privacy";
        s.UyariMetin = "Ekran karartılamadı" + (string.IsNullOrWhiteSpace(neden) ? "." : ": " + neden);
        s.UyariGizleTick = Environment.TickCount64 + 10_000;
        if (s == _aktif) AraclariEsitle();
    });

    /// <summary>
    /// Uzak ajan hub'dan düştüyse ("offline") sekme yeniden bağlanmayı bekler; uzak taraf oturumu
    /// kendisi kapattıysa sekme kapanır.
    /// </summary>
    private void OturumKapandi(string sidMetin, string neden) => Dispatcher.UIThread.Post(() =>
    {
        if (!Guid.TryParse(sidMetin, out var sid) || !_sidler.TryGetValue(sid, out var s)) return;
        // "offline" and "timeout" keep the tab waiting to reconnect. Any other reason removes the
        // tab without sending a close, and an emptied window closes through the post in
        // SekmeCikar.
        if (neden is "offline" or "timeout") YenidenBaglanmayaBasla(s);
        else SekmeCikar(s, false);
    });

    private void SunucuKoptu(string _) => Dispatcher.UIThread.Post(() =>
    {
        // Losing the server puts every tab into reconnect state; MotorDegisti or the timer brings
        // them back.
        foreach (var s in _sekmeler) YenidenBaglanmayaBasla(s);
    });

    // ---------------- Yeniden bağlanma ----------------

    private void YenidenBaglanmayaBasla(OturumSekme s)
    {
        // Runs once per drop. Removing the id and video sink makes late frames and events for the
        // old session ignored, and the tab card turns yellow.
        if (s.YenidenBaglaniyor) return;
        s.YenidenBaglaniyor = true;
        _sidler.TryRemove(s.Sid, out _);
        _motor.SetVideoSink(s.Sid, null);
        if (s == _aktif) AraclariEsitle();
        KartiYenile(s);
    }

    /// <summary>Sunucuya bağlıysa aynı şifreyle yeniden bağlanma isteği gönderir (SRP'yi hedef destekliyorsa).</summary>
    private void YenidenDene(OturumSekme s)
    {
        // Needs a connected engine and a known device id. Otherwise it waits for the timer,
        // CihazCevrimiciOldu or MotorDegisti.
        if (!s.YenidenBaglaniyor || !_motor.IsConnected || string.IsNullOrEmpty(s.DeviceId)) return;
        // Stamped before sending so the timer waits a full five seconds after this attempt.
        s.SonOtoBaglanmaDenemeTick = Environment.TickCount64;
        // Captures the engine so the request goes to the engine current at call time even if
        // _motor changes before the send runs.
        var m = _motor;
        Yut(() => m.ConnectToDeviceAsync(s.DeviceId!, s.SonSifre, s.SrpDestekli, s.SrpDestekli, isReconnect: true));
    }

    /// <summary>
    /// Moves the tab to its new session id. Dropping the old id from _ekranGeldi lets the new
    /// session's first screen info re-send choices, and old warnings are cleared.
    /// </summary>
    private void Rebind(OturumSekme s, Guid sid)
    {
        _sidler.TryRemove(s.Sid, out _);
        _ekranGeldi.Remove(s.Sid);
        s.Sid = sid;
        s.YenidenBaglaniyor = false;
        s.UyariTur = s.UyariMetin = "";
        _sidler[sid] = s;
        VideoAliciBagla(s);
        KartiYenile(s);
        if (s == _aktif) AraclariEsitle();
    }

    // ---------------- Sekmeler ----------------

    private void SekmeEkle(OturumSekme s)
    {
        _sekmeler.Add(s);
        // A tab moved while reconnecting is not registered here; Rebind registers it when the new
        // session arrives.
        if (!s.YenidenBaglaniyor)
        {
            _sidler[s.Sid] = s;
            VideoAliciBagla(s);
        }
        var nokta = new TextBlock { Text = "●", VerticalAlignment = VerticalAlignment.Center };
        var metin = new TextBlock { Foreground = Metin, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center };
        var kapat = new Button { Content = "✕", FontSize = 10, Padding = new Thickness(6, 1) };
        kapat.Click += (_, _) => SekmeKapat(s, true);
        s.Nokta = nokta;
        s.Metin = metin;
        s.Kart = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 4, 4, 4),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { nokta, metin, kapat } }
        };
        s.Kart.PointerPressed += (_, _) => SekmeSec(s);
        _seritPanel.Children.Add(s.Kart);
        SekmeSec(s);
    }

    /// <summary>Sekmeyi kullanıcı kapatır: oturum kapatılır; son sekmeyse pencere de kapanır.</summary>
    private void SekmeKapat(OturumSekme s, bool oturumuKapat)
    {
        SekmeCikar(s, oturumuKapat);
        if (_sekmeler.Count == 0) Close();
    }

    /// <summary>Sekmeyi bu pencereden çıkarır; istenirse oturumu da kapatır.</summary>
    private void SekmeCikar(OturumSekme s, bool oturumuKapat)
    {
        // Returns if the tab is not in this window, so removing it twice does nothing.
        if (!_sekmeler.Remove(s)) return;
        _sidler.TryRemove(s.Sid, out _);
        _ekranGeldi.Remove(s.Sid);
        _motor.SetVideoSink(s.Sid, null);
        // Closes the remote session only when asked and only for a live tab; a reconnecting tab
        // has no live session under its Sid.
        if (oturumuKapat && !s.YenidenBaglaniyor)
        {
            var m = _motor;
            var sid = s.Sid;
            Yut(() => m.CloseSessionAsync(sid));
        }
        if (s.Kart != null) _seritPanel.Children.Remove(s.Kart);
        if (s == _aktif)
        {
            _aktif = null;
            // The last remaining tab becomes active.
            if (_sekmeler.Count > 0) SekmeSec(_sekmeler[^1]);
        }
        // A tab that moved away or ended from the far side leaves no empty window behind.
        if (_sekmeler.Count == 0 && !oturumuKapat) Dispatcher.UIThread.Post(() => { if (_sekmeler.Count == 0) Close(); });
    }

    private void SekmeSec(OturumSekme s)
    {
        if (_aktif != null)
        {
            // Saves the outgoing tab's scroll position so it is restored when that tab is selected
            // again.
            _aktif.PanX = _kaydirici.Offset.X;
            _aktif.PanY = _kaydirici.Offset.Y;
        }
        _aktif = s;
        if (_sohbetPaneli.IsVisible) s.OkunmamisSohbet = 0;
        _goruntu.Source = s.Wb;
        _sohbetListesi.Children.Clear();
        foreach (var satir in s.Sohbetler) SohbetBalonuEkle(satir);
        BoyutAyarla();
        // The offset is restored after BoyutAyarla has resized the image for this tab.
        _kaydirici.Offset = new Vector(s.PanX, s.PanY);
        AraclariEsitle();
    }

    private void KartiYenile(OturumSekme s)
    {
        if (s.Kart == null) return;
        // Highlights the active card; the dot is yellow while reconnecting and green otherwise,
        // and the label shows the unread chat count.
        s.Kart.Background = s == _aktif ? AktifKart : PasifKart;
        s.Nokta!.Foreground = s.YenidenBaglaniyor ? Sari : Yesil;
        s.Metin!.Text = s.Ad + (s.OkunmamisSohbet > 0 ? "  💬" + s.OkunmamisSohbet : "");
    }

    /// <summary>Araç çubuğunu, uyarıları ve durum yazısını etkin sekmeye göre kurar (gönderim yapmadan).</summary>
    private void AraclariEsitle()
    {
        // Cards are refreshed even when no tab is active.
        foreach (var k in _sekmeler) KartiYenile(k);
        var s = _aktif;
        if (s == null) return;
        _esitleniyor = true;
        try
        {
            Title = "RentaZa — " + s.Ad;
            // For example, index 0 with no name at 1920x1080 gives "Ekran 1 (1920×1080)"; with two
            // or more monitors a final "Tüm ekranlar" entry follows.
            var ekranlar = s.Monitorler.Select(m => (string.IsNullOrEmpty(m.Name) ? "Ekran " + (m.Index + 1) : m.Name) + " (" + m.Width + "×" + m.Height + ")").ToList();
            if (s.Monitorler.Count > 1) ekranlar.Add("Tüm ekranlar");
            // Aynı listeyi yeniden doldurmak açık duran açılır listeyi kapatır; yalnızca değişince doldur.
            if (!_cmbMonitor.Items.Cast<object?>().SequenceEqual(ekranlar))
            {
                _cmbMonitor.Items.Clear();
                foreach (var e in ekranlar) _cmbMonitor.Items.Add(e);
            }
            // TumEkranlar maps to the last entry, and other indices are capped at the last entry;
            // with an empty list this sets -1, which clears the selection.
            _cmbMonitor.SelectedIndex = s.AktifMonitor == TumEkranlar ? _cmbMonitor.ItemCount - 1 : Math.Min(s.AktifMonitor, _cmbMonitor.ItemCount - 1);
            _cmbKalite.SelectedIndex = s.KaliteSeviyesi;
            _tglKarart.IsChecked = s.Karart;
            _tglDondur.IsChecked = s.GirisDondur;
            _tglIzle.IsChecked = s.YalnizIzle;
        }
        finally { _esitleniyor = false; }
        _btnSohbet.Content = "💬 Sohbet" + (s.OkunmamisSohbet > 0 ? " (" + s.OkunmamisSohbet + ")" : "");
        _lblDeneme.Text = s.DenemeMetin ?? "";
        _lblDeneme.IsVisible = s.DenemeMetin != null;
        _bdrUyari.IsVisible = s.UyariTur.Length > 0;
        _lblUyari.Text = s.UyariMetin;
        _lblDurum.Text = s.YenidenBaglaniyor
            ? (s.UyariTur == "reconnect" ? s.UyariMetin : "Bağlantı koptu · yeniden bağlanılıyor…")
            : "Görüntü bekleniyor…";
        // The status text covers the view while reconnecting or until the first bitmap exists.
        _lblDurum.IsVisible = s.YenidenBaglaniyor || s.Wb == null;
        HatYaz(s);
    }

    private void HatYaz(OturumSekme s) =>
        _lblHat.Text = "Hat: " + s.Hat + " · " + (s.AnlikBaytSn / 1024).ToString("0.0") + " KB/sn · " + s.AnlikFps + " kare/sn · toplam "
            + (s.ToplamAlinanBayt / 1048576.0).ToString("0.00") + " MB" + (s.Wb is { } wb ? " · " + wb.PixelSize.Width + "×" + wb.PixelSize.Height : "");

    /// <summary>Saniyelik: akış ölçüsü, uyarıların süresi, kopan sekmeler için 5 sn'de bir yeniden deneme.</summary>
    private void SaniyeGecti()
    {
        long simdi = Environment.TickCount64;
        foreach (var s in _sekmeler)
        {
            long toplam = Interlocked.Read(ref s.ToplamAlinanBayt);
            // The first tick treats the interval as one second; after that the elapsed time is at
            // least 1 ms. For example, 2,500,000 bytes and 30 frames over 1000 ms give 2.5 MB/s
            // and 30 fps.
            double sn = s.SonOlcumTick == 0 ? 1 : Math.Max(1, simdi - s.SonOlcumTick) / 1000.0;
            s.AnlikBaytSn = (toplam - s.SonOlcumBayt) / sn;
            s.AnlikFps = (int)Math.Round(s.SonOlcumKare / sn);
            s.SonOlcumBayt = toplam;
            s.SonOlcumKare = 0;
            s.SonOlcumTick = simdi;
            if (s.UyariTur.Length > 0 && simdi > s.UyariGizleTick) s.UyariTur = s.UyariMetin = "";
            // If YenidenDene returns early it does not update the stamp, so the check passes again
            // on the next tick.
            if (s.YenidenBaglaniyor && simdi - s.SonOtoBaglanmaDenemeTick >= YenidenDenemeMs) YenidenDene(s);
        }
        if (_aktif != null) AraclariEsitle();
    }

    // ---------------- Araçlar ----------------

    private void AracDegisti(Action<OturumSekme> uygula, Func<OturumSekme, Task>? gonder)
    {
        // The local flag changes even while reconnecting, but nothing is sent then;
        // EkranBilgisiGeldi re-sends privacy and freeze once the new session reports its screen.
        if (_esitleniyor || _aktif is not { } s) return;
        uygula(s);
        if (gonder != null && !s.YenidenBaglaniyor) Yut(() => gonder(s));
    }

    private void MonitorSecildi()
    {
        if (_esitleniyor || _aktif is not { } s || _cmbMonitor.SelectedIndex < 0) return;
        // With two monitors the items are 0, 1 and "Tüm ekranlar" at index 2, which equals
        // Monitorler.Count and maps to TumEkranlar.
        s.AktifMonitor = s.Monitorler.Count > 1 && _cmbMonitor.SelectedIndex == s.Monitorler.Count ? TumEkranlar : _cmbMonitor.SelectedIndex;
        if (!s.YenidenBaglaniyor) Yut(() => _motor.SendSelectMonitor(s.Sid, s.AktifMonitor));
    }

    private void KaliteSecildi()
    {
        if (_esitleniyor || _aktif is not { } s || _cmbKalite.SelectedIndex < 0) return;
        s.KaliteSeviyesi = _cmbKalite.SelectedIndex;
        if (!s.YenidenBaglaniyor) Yut(() => _motor.SendSelectQuality(s.Sid, s.KaliteSeviyesi));
    }

    /// <summary>0 = sığdır; yakınlaştırma 1..4 kat, kaydırma çubuklarıyla gezilir.</summary>
    private void Yakinlastir(double adim)
    {
        if (_aktif is not { } s) return;
        // For example, zoom 3.9 plus 0.25 becomes 4, and a step of 0 resets to 1, which is fit to
        // view.
        s.Zoom = adim == 0 ? 1 : Math.Clamp(s.Zoom + adim, 1, 4);
        BoyutAyarla();
    }

    private void BoyutAyarla()
    {
        var s = _aktif;
        var alan = _kaydirici.Bounds.Size;
        if (s == null || alan.Width <= 0 || alan.Height <= 0) return;
        int w = s.Wb?.PixelSize.Width ?? s.Rw, h = s.Wb?.PixelSize.Height ?? s.Rh;
        // For example, a 1000x600 view and a 1920x1080 bitmap give min(0.521, 0.556) = 0.521, so
        // 1000x562.5 at zoom 1; zoom 2 doubles it and the scroll bars appear.
        double olcek = Math.Min(alan.Width / w, alan.Height / h) * s.Zoom;
        _goruntu.Width = w * olcek;
        _goruntu.Height = h * olcek;
    }

    // ---------------- Sohbet ----------------

    private void SohbetGonder()
    {
        var metin = (_txtSohbet.Text ?? "").Trim();
        // Empty text, no active tab or a reconnecting tab sends nothing and leaves the text box as
        // it is.
        if (metin.Length == 0 || _aktif is not { YenidenBaglaniyor: false } s) return;
        _txtSohbet.Text = "";
        // The message is added locally right away, whatever the outcome of the send.
        Yut(() => _motor.SendChat(s.Sid, _benimAdim, metin));
        var satir = new SohbetSatiri(_benimAdim, metin, true, DateTime.Now);
        s.Sohbetler.Add(satir);
        SohbetBalonuEkle(satir);
    }

    private void SohbetBalonuEkle(SohbetSatiri satir)
    {
        _sohbetListesi.Children.Add(new Border
        {
            Background = satir.Bizden ? BizdenBalon : KarsiBalon,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 6),
            HorizontalAlignment = satir.Bizden ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            MaxWidth = 250,
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = satir.Kimden + " · " + satir.Zaman.ToString("HH:mm"), Foreground = Soluk, FontSize = 10.5 },
                    new TextBlock { Text = satir.Metin, Foreground = Metin, TextWrapping = TextWrapping.Wrap }
                }
            }
        });
        // Keeps the newest message in view.
        _sohbetKaydirici.ScrollToEnd();
    }

    // ---------------- Fare ve klavye ----------------

    /// <summary>Görüntü üzerindeki konum, yakalanan ekranda 0..65535; yalnız izlemede ya da bağlantı yokken null.</summary>
    private (OturumSekme, int, int)? Konum(PointerEventArgs e)
    {
        // Maps the pointer to 0..65535 across the shown image. For example, x=250 on a 1000-wide
        // image gives 16383; points outside the image are clamped to the edges.
        if (_aktif is not { YalnizIzle: false, YenidenBaglaniyor: false } s || _goruntu.Bounds.Width <= 0) return null;
        var p = e.GetPosition(_goruntu);
        return (s, (int)Math.Clamp(p.X / _goruntu.Bounds.Width * 65535, 0, 65535),
            (int)Math.Clamp(p.Y / _goruntu.Bounds.Height * 65535, 0, 65535));
    }

    private void FareHareket(object? sender, PointerEventArgs e)
    {
        // The pattern also fails on null, so no move is sent when Konum refuses.
        if (Konum(e) is not var (s, nx, ny)) return;
        Yut(() => _motor.SendMouseMove(s.Sid, nx, ny));
    }

    /// <summary>
    /// Any kind not listed here maps to the left button.
    /// </summary>
    private static MouseButtonKind Dugme(PointerUpdateKind k) => k switch
    {
        PointerUpdateKind.RightButtonPressed or PointerUpdateKind.RightButtonReleased => MouseButtonKind.Right,
        PointerUpdateKind.MiddleButtonPressed or PointerUpdateKind.MiddleButtonReleased => MouseButtonKind.Middle,
        PointerUpdateKind.XButton1Pressed or PointerUpdateKind.XButton1Released => MouseButtonKind.X1,
        PointerUpdateKind.XButton2Pressed or PointerUpdateKind.XButton2Released => MouseButtonKind.X2,
        _ => MouseButtonKind.Left
    };

    private void FareBasildi(object? sender, PointerPressedEventArgs e)
    {
        _yuzey.Focus();
        if (Konum(e) is not var (s, nx, ny)) return;
        // Capturing the pointer keeps move and release events on the image even when the pointer
        // leaves it.
        e.Pointer.Capture(_goruntu);
        var dugme = Dugme(e.GetCurrentPoint(_goruntu).Properties.PointerUpdateKind);
        Yut(() => _motor.SendMouseButton(s.Sid, nx, ny, dugme, true));
        e.Handled = true;
    }

    private void FareBirakildi(object? sender, PointerReleasedEventArgs e)
    {
        if (Konum(e) is not var (s, nx, ny)) return;
        var dugme = Dugme(e.GetCurrentPoint(_goruntu).Properties.PointerUpdateKind);
        Yut(() => _motor.SendMouseButton(s.Sid, nx, ny, dugme, false));
        e.Handled = true;
    }

    /// <summary>Ctrl (Mac'te Cmd) ile tekerlek yakınlaştırır; değilse uzağa gider.</summary>
    private void FareTekerlek(object? sender, PointerWheelEventArgs e)
    {
        // With Ctrl or Meta the wheel zooms in 0.25 steps. Otherwise the delta is scaled by 120,
        // so one notch with Delta.Y=1 sends 120. The event is always handled so the ScrollViewer
        // does not scroll.
        if ((e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0) Yakinlastir(e.Delta.Y > 0 ? 0.25 : -0.25);
        else if (_aktif is { YalnizIzle: false, YenidenBaglaniyor: false } s)
        {
            int delta = (int)Math.Round(e.Delta.Y * 120);
            Yut(() => _motor.SendMouseWheel(s.Sid, delta));
        }
        e.Handled = true;
    }

    private void Tus(KeyEventArgs e, bool basili)
    {
        // The key name is mapped through VkHarita.FromAd; keys with no mapping are not sent and
        // stay unhandled.
        if (_aktif is not { YalnizIzle: false, YenidenBaglaniyor: false } s || VkHarita.FromAd(e.Key.ToString()) is not { } vk) return;
        Yut(() => _motor.SendKey(s.Sid, vk, basili, VkHarita.IsExtended(vk)));
        e.Handled = true;
    }
}
