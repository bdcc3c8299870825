using System.Collections.Concurrent;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using RentaZa.Client;
using RentaZa.Core.Protocol;
using RentaZa.Media;

namespace RentaZa.Panel;

/// <summary>
/// Bir uzak masaüstü oturumu (Mac'teki UzakPencere'nin karşılığı). Her oturum bir RemoteWindow'dur; kendi
/// penceresinde ya da "Sekmelerde birleştir" açıkken başka bir RemoteWindow'un sekmesi olarak görünür. Görüntü
/// JPEG karoları ve çözülmüş H.264 kareleri olarak bir WriteableBitmap'e çizilir; fare ve klavye, ekran, kalite,
/// ekran karartma, giriş dondurma ve sohbet ConsoleClient üzerinden gider. Sunucu ya da uzak ajan düşerse oturum
/// aynı şifreyle yeniden bağlanır; sonucu MainWindow'un ConnectResult işleyicisi getirir.
/// </summary>
public sealed class RemoteWindow : Window
{
    private sealed record SohbetSatiri(string Kimden, string Metin, bool Bizden, DateTime Zaman);

    private static readonly Brush Zemin = Firca("#070B12");
    private static readonly Brush Serit = Firca("#0D1422");
    private static readonly Brush Sinir = Firca("#1E293B");
    private static readonly Brush AktifKart = Firca("#1E3A8A");
    private static readonly Brush PasifKart = Firca("#131E33");
    private static readonly Brush Metin = Firca("#F8FAFC");
    private static readonly Brush Soluk = Firca("#94A3B8");
    private static readonly Brush Yesil = Firca("#22C55E");
    private static readonly Brush Sari = Firca("#FBBF24");
    private static readonly Brush BizdenBalon = Firca("#1D4ED8");
    private static readonly Brush KarsiBalon = Firca("#1A2740");

    private static readonly string[] KaliteAdlari = { "Otomatik", "960p", "1280p", "1600p", "1920p" };
    private const int TumEkranlar = 255;
    private const int YenidenDenemeMs = 5000;

    /// <summary>Sekme gösteren pencereler; sekme birleştirme bunlar üzerinden yürür.</summary>
    private static readonly List<RemoteWindow> Pencereler = new();
    private static readonly object GunlukKilit = new();

    public MainWindow? Panel { get; set; }
    public string DeviceId { get; private set; }
    public string DeviceName { get; private set; }
    /// <summary>Bağlantı koptu; aynı şifreyle yeniden bağlanma sonucu bekleniyor.</summary>
    public bool IsAwaitingReconnect => _yenidenBaglaniyor && !_bitti;
    /// <summary>Oturum kalıcı olarak bittiğinde bir kez.</summary>
    public event EventHandler? OturumKapandi;

    // ---- Oturum ----
    private ConsoleClient _client;
    private Guid _sid;
    private string _sifre;
    private bool _yenidenBaglaniyor;
    private long _sonDenemeTick;
    private bool _bitti;
    private bool _ekranGeldi;
    private WriteableBitmap? _wb;
    private int _rw = 1920, _rh = 1080;
    private List<MonitorInfo> _monitorler = new();
    private int _aktifMonitor; // 255 = tüm ekranlar
    private bool _karart, _dondur, _yalnizIzle;
    private int _kalite;
    private double _zoom = 1.0;
    private string _hat = "Sunucu";
    private string? _denemeMetin;
    private string _uyariTur = "", _uyariMetin = "";
    private long _uyariGizleTick;
    private int _okunmamisSohbet;
    private readonly List<SohbetSatiri> _sohbetler = new();
    private long _sonOlcumTick;
    private int _sonOlcumKare, _anlikFps, _saniyeSayac;
    private readonly ConcurrentQueue<(int X, int Y, int W, int H, byte[] Piksel)> _bekleyenKarolar = new();
    private int _karoCizimPlanlandi;
    private VideoFrameData? _bekleyenVideo;
    private int _videoCizimPlanlandi;

    // ---- Oturumun görünümü (bulunduğu pencerenin sekme alanına konur) ----
    private readonly Grid _gorunum;
    private readonly ComboBox _cmbMonitor = new() { MinWidth = 170 };
    private readonly ComboBox _cmbKalite = new() { MinWidth = 110 };
    private readonly ToggleButton _tglKarart = Anahtar("Ekranı Karart");
    private readonly ToggleButton _tglDondur = Anahtar("Girişi Dondur");
    private readonly ToggleButton _tglIzle = Anahtar("Yalnız İzle");
    private readonly Button _btnSohbet = Dugme("💬 Sohbet");
    private readonly Button _btnGrup = Dugme("＋ " + Loc.T("Menu_AddToGroup"));
    private readonly TextBlock _lblDeneme = new() { Foreground = Sari, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _lblUyari = new() { Foreground = Sari, FontSize = 12.5, TextWrapping = TextWrapping.Wrap };
    private readonly Border _bdrUyari;
    private readonly Image _goruntu = new() { Stretch = Stretch.Fill, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    private readonly ScrollViewer _kaydirici = new() { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false };
    private readonly Border _yuzey = new() { Focusable = true, Background = Brushes.Black, FocusVisualStyle = null };
    private readonly TextBlock _lblDurum = new() { Foreground = Soluk, FontSize = 15, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, IsHitTestVisible = false };
    private readonly TextBlock _lblHat = new() { Foreground = Soluk, FontSize = 11.5, FontFamily = new FontFamily("Consolas") };
    private readonly Border _sohbetPaneli;
    private readonly StackPanel _sohbetListesi = new() { Margin = new Thickness(8) };
    private readonly ScrollViewer _sohbetKaydirici;
    private readonly TextBox _txtSohbet = new() { ToolTip = "Mesaj yazın, Enter ile gönderin" };
    private readonly Border _kart;
    private readonly TextBlock _kartNokta = new() { Text = "●", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
    private readonly TextBlock _kartMetin = new() { Foreground = Metin, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center };
    private bool _esitleniyor;

    // ---- Sekme gösteren pencere olarak ----
    private readonly List<RemoteWindow> _sekmeler = new();
    private RemoteWindow? _aktif;
    /// <summary>Bu oturumun görünümünü gösteren pencere (kendisi ya da birleştirildiği pencere).</summary>
    private RemoteWindow? _sahip;
    private readonly StackPanel _seritPanel = new() { Orientation = Orientation.Horizontal };
    private readonly Border _alan = new();
    private bool _kapaniyor;
    private readonly DispatcherTimer _saniye = new() { Interval = TimeSpan.FromSeconds(1) };

    public RemoteWindow(ConsoleClient client, Guid sessionId, string deviceId, string password, string deviceName)
    {
        _client = client;
        _sid = sessionId;
        DeviceId = deviceId ?? "";
        _sifre = password ?? "";
        DeviceName = string.IsNullOrWhiteSpace(deviceName) ? DeviceId : deviceName;
        Title = "RentaZa — " + DeviceName;
        Width = 1180;
        Height = 760;
        MinWidth = 640;
        MinHeight = 420;
        Background = Zemin;

        foreach (var k in KaliteAdlari) _cmbKalite.Items.Add(k);
        var zoomAz = Dugme("−");
        var zoomSigdir = Dugme("Sığdır");
        var zoomCok = Dugme("+");
        var kapat = Dugme("✕ Oturumu Kapat");
        zoomAz.Click += (_, _) => Yakinlastir(-0.25);
        zoomCok.Click += (_, _) => Yakinlastir(0.25);
        zoomSigdir.Click += (_, _) => Yakinlastir(0);
        kapat.Click += (_, _) => Kapat("user-closed");
        _cmbMonitor.SelectionChanged += (_, _) => MonitorSecildi();
        _cmbKalite.SelectionChanged += (_, _) => KaliteSecildi();
        _tglKarart.Click += (_, _) => { _karart = _tglKarart.IsChecked == true; Gonder(c => c.SendPrivacyScreen(_sid, _karart, MainWindow.BaglantiGorunenAdi())); };
        _tglDondur.Click += (_, _) => { _dondur = _tglDondur.IsChecked == true; Gonder(c => c.SendFreezeInput(_sid, _dondur)); };
        _tglIzle.Click += (_, _) => _yalnizIzle = _tglIzle.IsChecked == true;
        _btnSohbet.Click += (_, _) =>
        {
            bool ac = _sohbetPaneli!.Visibility != Visibility.Visible;
            _sohbetPaneli.Visibility = ac ? Visibility.Visible : Visibility.Collapsed;
            if (ac) { _okunmamisSohbet = 0; _txtSohbet.Focus(); }
            AraclariEsitle();
        };
        _btnGrup.Click += async (_, _) => await GrubaEkleAsync();
        _txtSohbet.KeyDown += (_, e) => { if (e.Key == Key.Enter) SohbetGonder(); };
        var gonder = Dugme("Gönder");
        gonder.Click += (_, _) => SohbetGonder();

        var arac = new WrapPanel { Margin = new Thickness(8, 6, 8, 6) };
        foreach (UIElement c in new UIElement[]
                 {
                     Etiketli("Ekran", _cmbMonitor), Etiketli("Kalite", _cmbKalite), _tglKarart, _tglDondur, _tglIzle,
                     zoomAz, zoomSigdir, zoomCok, _btnSohbet, _btnGrup, _lblDeneme, kapat
                 })
        {
            ((FrameworkElement)c).Margin = new Thickness(0, 2, 8, 2);
            arac.Children.Add(c);
        }

        _bdrUyari = new Border { Visibility = Visibility.Collapsed, Background = Firca("#2B2112"), Padding = new Thickness(12, 6, 12, 6), Child = _lblUyari };
        _kaydirici.Content = _goruntu;
        _yuzey.Child = new Grid { Children = { _kaydirici, _lblDurum } };
        _sohbetKaydirici = new ScrollViewer { Content = _sohbetListesi, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var sohbetAlt = new DockPanel { Margin = new Thickness(8) };
        DockPanel.SetDock(gonder, Dock.Right);
        gonder.Margin = new Thickness(6, 0, 0, 0);
        sohbetAlt.Children.Add(gonder);
        sohbetAlt.Children.Add(_txtSohbet);
        var sohbetIc = new DockPanel();
        DockPanel.SetDock(sohbetAlt, Dock.Bottom);
        sohbetIc.Children.Add(sohbetAlt);
        sohbetIc.Children.Add(_sohbetKaydirici);
        _sohbetPaneli = new Border
        {
            Width = 300,
            Visibility = Visibility.Collapsed,
            Background = Serit,
            BorderBrush = Sinir,
            BorderThickness = new Thickness(1, 0, 0, 0),
            Child = sohbetIc
        };
        Grid.SetColumn(_sohbetPaneli, 1);
        var orta = new Grid { ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition { Width = GridLength.Auto } } };
        orta.Children.Add(_yuzey);
        orta.Children.Add(_sohbetPaneli);

        _gorunum = new Grid();
        foreach (var h in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto })
            _gorunum.RowDefinitions.Add(new RowDefinition { Height = h });
        SatiraKoy(new Border { Background = Serit, BorderBrush = Sinir, BorderThickness = new Thickness(0, 1, 0, 1), Child = arac }, 0);
        SatiraKoy(_bdrUyari, 1);
        SatiraKoy(orta, 2);
        SatiraKoy(new Border { Background = Serit, Padding = new Thickness(10, 4, 10, 4), Child = _lblHat }, 3);

        var kartKapat = Dugme("✕");
        kartKapat.FontSize = 10;
        kartKapat.Padding = new Thickness(6, 1, 6, 1);
        kartKapat.Margin = new Thickness(8, 0, 0, 0);
        kartKapat.Click += (_, _) => Kapat("user-closed");
        _kart = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 4, 4, 4),
            Margin = new Thickness(0, 0, 6, 0),
            Cursor = Cursors.Hand,
            Child = new StackPanel { Orientation = Orientation.Horizontal, Children = { _kartNokta, _kartMetin, kartKapat } }
        };
        _kart.MouseLeftButtonDown += (_, _) => _sahip?.SekmeSec(this);

        var cerceve = new Grid();
        cerceve.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        cerceve.RowDefinitions.Add(new RowDefinition());
        cerceve.Children.Add(new Border
        {
            Background = Serit,
            Padding = new Thickness(8, 6, 8, 6),
            Child = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = _seritPanel }
        });
        Grid.SetRow(_alan, 1);
        cerceve.Children.Add(_alan);
        Content = cerceve;

        _goruntu.MouseMove += FareHareket;
        _goruntu.MouseDown += FareBasildi;
        _goruntu.MouseUp += FareBirakildi;
        // ScrollViewer tekerleği kendisi işler; yakınlaştırma ve uzağa gönderme ondan önce yapılır.
        _yuzey.PreviewMouseWheel += FareTekerlek;
        _yuzey.MouseDown += (_, _) => _yuzey.Focus();
        _yuzey.PreviewKeyDown += (_, e) => Tus(e, true);
        _yuzey.PreviewKeyUp += (_, e) => Tus(e, false);
        _kaydirici.SizeChanged += (_, _) => BoyutAyarla();
        _saniye.Tick += (_, _) => SaniyeGecti();
        Closing += (_, _) =>
        {
            _kapaniyor = true;
            foreach (var s in _sekmeler.ToList()) s.Kapat("user-closed");
        };
        Closed += (_, _) =>
        {
            _kapaniyor = true;
            Pencereler.Remove(this);
            if (!_bitti)
            {
                OturumuSonlandir("user-closed");
                _sahip?.SekmeCikar(this);
            }
            _saniye.Stop();
        };

        IstemciyeBaglan(client);
        // Ekran bilgisi ve ilk tam kare bu pencere dinlemeye başlamadan gelmiş olabilir: ekran yeniden seçilince
        // uzak taraf ekran bilgisini ve tam kareyi yeniden gönderir.
        Gonder(c => c.SendSelectMonitor(sessionId, _aktifMonitor));
        _hat = client.OturumHatTuru(sessionId);
        _saniye.Start();
        GpuLog($"[uzak] oturum açıldı: {DeviceId} (oturum {sessionId})");
    }

    private void SatiraKoy(UIElement e, int satir)
    {
        Grid.SetRow(e, satir);
        _gorunum.Children.Add(e);
    }

    private static Brush Firca(string renk)
    {
        var f = new SolidColorBrush((Color)ColorConverter.ConvertFromString(renk));
        f.Freeze();
        return f;
    }

    private static Button Dugme(string metin) => new()
    {
        Content = metin, Foreground = Metin, Background = PasifKart, BorderBrush = Sinir, Padding = new Thickness(10, 3, 10, 3)
    };

    private static ToggleButton Anahtar(string metin) => new()
    {
        Content = metin, Foreground = Metin, Background = PasifKart, BorderBrush = Sinir, Padding = new Thickness(10, 3, 10, 3)
    };

    private static FrameworkElement Etiketli(string ad, Control c) => new StackPanel
    {
        Orientation = Orientation.Horizontal,
        Children = { new TextBlock { Text = ad, Foreground = Soluk, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) }, c }
    };

    /// <summary>Bir gönderimin hatası (bağlantı kopmuşsa) yutulur; kopma ayrıca bildirilir.</summary>
    private static async void Yut(Func<Task> gonder)
    {
        try { await gonder(); } catch { }
    }

    /// <summary>Oturum canlıysa uzağa gönderir.</summary>
    private void Gonder(Func<ConsoleClient, Task> gonder)
    {
        if (_bitti || _yenidenBaglaniyor) return;
        var c = _client;
        Yut(() => gonder(c));
    }

    // ---------------- Çağıranların kullandıkları ----------------

    /// <summary>
    /// "Sekmelerde birleştir" açıksa açık bir uzak pencereye sekme olarak eklenir, değilse kendi penceresinde açılır.
    /// </summary>
    public void AcVeyaSekmeOlarakEkle()
    {
        var hedef = App.Config.MergeConnectionsInTabs ? Pencereler.FirstOrDefault() : null;
        hedef ??= this;
        hedef.SekmeEkle(this);
        hedef.Goster();
    }

    /// <summary>
    /// Ayar değişti: açıksa tüm sekmeler bir pencerede (verilmezse ilk açılanda) toplanır, kapalıysa her oturum
    /// kendi penceresine ayrılır.
    /// </summary>
    public static void SekmeBirlestirmeAyariDegisti(RemoteWindow? hedef)
    {
        if (Pencereler.Count == 0) return;
        if (App.Config.MergeConnectionsInTabs)
        {
            hedef ??= Pencereler[0];
            // Sekmesi kalmayan pencere gizlenir (oturumu başka pencerede sürer) ya da kapanır.
            foreach (var p in Pencereler.Where(p => p != hedef).ToList())
                foreach (var s in p._sekmeler.ToList())
                {
                    p.SekmeCikar(s);
                    hedef.SekmeEkle(s);
                }
            hedef.Goster();
            return;
        }
        foreach (var p in Pencereler.ToList())
            foreach (var s in p._sekmeler.Where(s => s != p).ToList())
            {
                p.SekmeCikar(s);
                s.SekmeEkle(s);
                s.Goster();
            }
    }

    /// <summary>Oturumu gösteren pencereyi öne getirir ve sekmesini seçer.</summary>
    public void OneCikar()
    {
        if (_sahip is not { } p) return;
        p.SekmeSec(this);
        p.Goster();
    }

    /// <summary>MainWindow sunucuya yeni bir istemciyle bağlandı: oturum ona geçer ve yeniden bağlanır.</summary>
    public void IstemciyiDevral(ConsoleClient yeni)
    {
        if (_bitti || ReferenceEquals(_client, yeni)) return;
        IstemciDegistir(yeni);
        YenidenBaglanmayaBasla();
        YenidenDene();
    }

    /// <summary>Oturum bu istemcide yaşayan bir doğrudan (P2P) hat üzerinde mi; öyleyse istemcisi değişmez.</summary>
    public bool DogrudanOturumBuIstemcide(ConsoleClient? istemci)
        => istemci is not null && ReferenceEquals(_client, istemci) && !_bitti && !_yenidenBaglaniyor
           && istemci.OturumP2pKaliciMi(_sid);

    /// <summary>Beklenen yeniden bağlanmanın yeni oturumu.</summary>
    public void Rebind(Guid sessionId)
    {
        if (_bitti) return;
        _client.SetVideoSink(_sid, null);
        GpuLog($"[uzak] yeniden bağlandı: {DeviceId} (oturum {_sid} → {sessionId})");
        _sid = sessionId;
        _ekranGeldi = false;
        _yenidenBaglaniyor = false;
        _uyariTur = _uyariMetin = "";
        _hat = _client.OturumHatTuru(sessionId);
        VideoAliciBagla();
        AraclariEsitle();
    }

    /// <summary>Cihaz yeniden çevrimiçi: yeniden bağlanmayı bekleyen oturum hemen dener.</summary>
    public void OnPeerCameOnline()
    {
        if (IsAwaitingReconnect) YenidenDene();
    }

    /// <summary>Yeniden bağlanma denemesi olmadı (çevrimdışı, zaman aşımı…): deneme sürer.</summary>
    public void OnReconnectFailed()
    {
        if (!IsAwaitingReconnect) return;
        _uyariTur = "reconnect";
        _uyariMetin = "Yeniden bağlanılamadı · tekrar denenecek…";
        AraclariEsitle();
    }

    /// <summary>Uzak taraf yeniden bağlanmayı reddetti: deneme biter, sekme kapatılana dek açıklamayla kalır.</summary>
    public void OnRejected()
    {
        if (_bitti) return;
        _uyariTur = "reconnect";
        _uyariMetin = "Yeniden bağlanılamadı: şifre değişmiş ya da bağlantı reddedildi. Sekmeyi kapatıp yeniden bağlanın.";
        _uyariGizleTick = long.MaxValue;
        OturumuSonlandir(null);
        AraclariEsitle();
    }

    /// <summary>Kayıtlı kimlik/şifre değişti: eski oturum kapanır, aynı sekme yeni hedefe yeniden bağlanır.</summary>
    public void YenidenHedefle(string deviceId, string password, string label)
    {
        if (_bitti) return;
        if (!_yenidenBaglaniyor)
        {
            var c = _client;
            var sid = _sid;
            c.SetVideoSink(sid, null);
            Yut(() => c.CloseSessionAsync(sid));
        }
        DeviceId = deviceId;
        _sifre = password ?? "";
        if (!string.IsNullOrWhiteSpace(label)) DeviceName = label;
        YenidenBaglanmayaBasla();
        YenidenDene();
        AraclariEsitle();
    }

    /// <summary>Sormadan kapatır (lisans hakkı bitti ya da uygulama kapanıyor).</summary>
    public void ZorlaKapat() => Kapat("user-closed");

    /// <summary>Deneme süresi doldu.</summary>
    public void CloseFromTrial() => Kapat("trial-expired");

    /// <summary>Uyku sonrası oturum sürdürülemez.</summary>
    public void UykuIleSonlandir() => Kapat("sleep-ended");

    /// <summary>Üyelik hesabı kaldırıldı.</summary>
    public void HesapKapatildi() => Kapat("account-removed");

    /// <summary>Tanı günlüğü: %LOCALAPPDATA%\RentaZa\gpu.log (update.log'un yanında); hiçbir zaman hata fırlatmaz.</summary>
    public static void GpuLog(string mesaj)
    {
        try
        {
            var klasor = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RentaZa");
            var satir = $"{DateTime.Now:dd.MM.yyyy HH:mm:ss.fff} [{Environment.ProcessId}] {mesaj}\r\n";
            lock (GunlukKilit)
            {
                Directory.CreateDirectory(klasor);
                File.AppendAllText(Path.Combine(klasor, "gpu.log"), satir);
            }
        }
        catch { }
    }

    /// <summary>Süre metni: bir saatten kısaysa "mm:ss", değilse "s:mm:ss".</summary>
    public static string SureBiciminde(TimeSpan sure)
    {
        if (sure < TimeSpan.Zero) sure = TimeSpan.Zero;
        return sure.TotalHours >= 1 ? (int)sure.TotalHours + sure.ToString(@"\:mm\:ss") : sure.ToString(@"mm\:ss");
    }

    // ---------------- Oturumun sonu ----------------

    /// <summary>Oturumu kalıcı olarak bitirir (bir kez): neden verilmişse uzağa kapatma gider, OturumKapandi çalışır.</summary>
    private void OturumuSonlandir(string? neden)
    {
        if (_bitti) return;
        _bitti = true;
        var c = _client;
        var sid = _sid;
        c.SetVideoSink(sid, null);
        if (neden != null && !_yenidenBaglaniyor) Yut(() => c.CloseSessionAsync(sid, neden));
        _yenidenBaglaniyor = false;
        IstemcidenAyril();
        _saniye.Stop();
        GpuLog($"[uzak] oturum bitti: {DeviceId} (oturum {sid}, {neden ?? "uzak taraf"})");
        OturumKapandi?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Oturumu bitirir ve sekmesini kaldırır; sekmesi kalmayan pencere kapanır.</summary>
    private void Kapat(string? neden)
    {
        OturumuSonlandir(neden);
        var sahip = _sahip;
        sahip?.SekmeCikar(this);
        if (!ReferenceEquals(sahip, this) && !_kapaniyor) Close();
    }

    // ---------------- İstemci olayları ----------------

    private void IstemciyeBaglan(ConsoleClient c)
    {
        _client = c;
        c.FrameReceived += KaroGeldi;
        c.ScreenInfoReceived += EkranBilgisiGeldi;
        c.ChatReceived += SohbetGeldi;
        c.TrialStatusReceived += DenemeGeldi;
        c.NoticeReceived += BildirimGeldi;
        c.PrivacyResultReceived += KarartmaSonucu;
        c.RouteChanged += HatDegisti;
        c.SessionClosed += OturumKapatildi;
        c.Disconnected += SunucuKoptu;
        c.ConnectResult += YenidenBaglanmaSonucu;
        if (!_yenidenBaglaniyor && !_bitti) VideoAliciBagla();
    }

    private void IstemcidenAyril()
    {
        var c = _client;
        c.FrameReceived -= KaroGeldi;
        c.ScreenInfoReceived -= EkranBilgisiGeldi;
        c.ChatReceived -= SohbetGeldi;
        c.TrialStatusReceived -= DenemeGeldi;
        c.NoticeReceived -= BildirimGeldi;
        c.PrivacyResultReceived -= KarartmaSonucu;
        c.RouteChanged -= HatDegisti;
        c.SessionClosed -= OturumKapatildi;
        c.Disconnected -= SunucuKoptu;
        c.ConnectResult -= YenidenBaglanmaSonucu;
        c.SetVideoSink(_sid, null);
    }

    /// <summary>Eski istemcideki oturum bırakılır (çözücü, hatlar), olaylar yeni istemciden dinlenir.</summary>
    private void IstemciDegistir(ConsoleClient yeni)
    {
        IstemcidenAyril();
        _client.OturumuBirak(_sid);
        IstemciyeBaglan(yeni);
    }

    private void VideoAliciBagla()
    {
        var sid = _sid;
        _client.SetVideoSink(sid, f => VideoGeldi(sid, f));
    }

    private void Posta(Action islem) => Dispatcher.BeginInvoke(islem);

    /// <summary>Ağ iş parçacığında çözülür; karolar kuyruğa girer ve tek bir arayüz geçişinde çizilir.</summary>
    private void KaroGeldi(FrameData f)
    {
        if (f.SessionId != _sid || _yenidenBaglaniyor || _bitti) return;
        try
        {
            var coz = new JpegBitmapDecoder(new MemoryStream(f.Jpeg), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            BitmapSource kare = coz.Frames[0];
            if (kare.Format != PixelFormats.Bgr32 && kare.Format != PixelFormats.Bgra32)
                kare = new FormatConvertedBitmap(kare, PixelFormats.Bgr32, null, 0);
            int w = kare.PixelWidth, h = kare.PixelHeight;
            var piksel = new byte[w * h * 4];
            kare.CopyPixels(piksel, w * 4, 0);
            _bekleyenKarolar.Enqueue((f.X, f.Y, w, h, piksel));
        }
        catch { return; }
        if (Interlocked.Exchange(ref _karoCizimPlanlandi, 1) == 0) Posta(KarolariCiz);
    }

    /// <summary>H.264 karesi: tek yuva, en son gelen kazanır; yerine geçilen karenin arabelleği havuza döner.</summary>
    private void VideoGeldi(Guid sid, VideoFrameData f)
    {
        if (sid != _sid || _bitti)
        {
            FramePool.Return(f.Bgra);
            return;
        }
        if (Interlocked.Exchange(ref _bekleyenVideo, f) is { } eski) FramePool.Return(eski.Bgra);
        if (Interlocked.Exchange(ref _videoCizimPlanlandi, 1) == 0) Posta(VideoCiz);
    }

    private void BitmapHazirla(int w, int h)
    {
        w = Math.Max(1, w);
        h = Math.Max(1, h);
        if (_wb is { } wb && wb.PixelWidth == w && wb.PixelHeight == h) return;
        _wb = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgr32, null);
        _goruntu.Source = _wb;
        BoyutAyarla();
    }

    private void KarolariCiz()
    {
        Interlocked.Exchange(ref _karoCizimPlanlandi, 0);
        if (_bekleyenKarolar.IsEmpty) return;
        BitmapHazirla(_rw, _rh);
        var wb = _wb!;
        while (_bekleyenKarolar.TryDequeue(out var k))
        {
            int w = Math.Min(k.W, wb.PixelWidth - k.X), h = Math.Min(k.H, wb.PixelHeight - k.Y);
            if (w <= 0 || h <= 0 || k.X < 0 || k.Y < 0) continue;
            wb.WritePixels(new Int32Rect(0, 0, w, h), k.Piksel, k.W * 4, k.X, k.Y);
        }
        KareCizildi();
    }

    private void VideoCiz()
    {
        Interlocked.Exchange(ref _videoCizimPlanlandi, 0);
        if (Interlocked.Exchange(ref _bekleyenVideo, null) is not { } f) return;
        try
        {
            if (_bitti) return;
            _rw = f.Width;
            _rh = f.Height;
            BitmapHazirla(f.Width, f.Height);
            _wb!.WritePixels(new Int32Rect(0, 0, f.Width, f.Height), f.Bgra, f.Width * 4, 0);
        }
        finally { FramePool.Return(f.Bgra); }
        KareCizildi();
    }

    private void KareCizildi()
    {
        _sonOlcumKare++;
        if (_lblDurum.Visibility == Visibility.Visible) AraclariEsitle();
    }

    /// <summary>
    /// Ekran boyu ve ekran listesi. Oturumun ilk ekran bilgisinde (yeniden bağlanınca da) kalite, ekran,
    /// karartma ve dondurma seçimleri uzağa yeniden gönderilir.
    /// </summary>
    private void EkranBilgisiGeldi(Guid sid, ScreenInfoMessage info) => Posta(() =>
    {
        if (sid != _sid || _bitti) return;
        _rw = info.Width;
        _rh = info.Height;
        _monitorler = info.Monitors;
        BitmapHazirla(_rw, _rh);
        if (!_ekranGeldi)
        {
            _ekranGeldi = true;
            if (_kalite != 0) Gonder(c => c.SendSelectQuality(sid, _kalite));
            if (_aktifMonitor != 0) Gonder(c => c.SendSelectMonitor(sid, _aktifMonitor));
            if (_karart) Gonder(c => c.SendPrivacyScreen(sid, true, MainWindow.BaglantiGorunenAdi()));
            if (_dondur) Gonder(c => c.SendFreezeInput(sid, true));
        }
        AraclariEsitle();
    });

    private void SohbetGeldi(Guid sid, string kimden, string metin) => Posta(() =>
    {
        if (sid != _sid || _bitti) return;
        var satir = new SohbetSatiri(kimden, metin, false, DateTime.Now);
        _sohbetler.Add(satir);
        SohbetBalonuEkle(satir);
        if (_sohbetPaneli.Visibility != Visibility.Visible || _sahip?._aktif != this) _okunmamisSohbet++;
        AraclariEsitle();
    });

    /// <summary>Deneme süresi: kalan süre araç çubuğunda; süre bitince oturum kapanır ve lisans duvarı açılır.</summary>
    private void DenemeGeldi(Guid sid, long kalanSn) => Posta(() =>
    {
        if (sid != _sid || _bitti) return;
        if (kalanSn <= 0)
        {
            CloseFromTrial();
            Panel?.NotifyTrialExpired();
            return;
        }
        _denemeMetin = "Deneme: " + SureBiciminde(TimeSpan.FromSeconds(kalanSn)) + " kaldı";
        AraclariEsitle();
    });

    /// <summary>Uzak ajanın bildirimleri (giriş engeli, UAC, yükseltme…); ConsoleClient metni yerelleştirir.</summary>
    private void BildirimGeldi(Guid sid, string tur, bool acik, string? metin) => Posta(() =>
    {
        if (sid != _sid || _bitti) return;
        if (acik && !string.IsNullOrWhiteSpace(metin))
        {
            _uyariTur = tur;
            _uyariMetin = metin;
            _uyariGizleTick = Environment.TickCount64 + 10_000;
        }
        else if (_uyariTur == tur) _uyariTur = _uyariMetin = "";
        AraclariEsitle();
    });

    private void KarartmaSonucu(Guid sid, bool ok, string? neden) => Posta(() =>
    {
        if (ok || sid != _sid || _bitti) return;
        _karart = false;
        _uyariTur = "privacy";
        _uyariMetin = "Ekran karartılamadı" + (string.IsNullOrWhiteSpace(neden) ? "." : ": " + neden);
        _uyariGizleTick = Environment.TickCount64 + 10_000;
        AraclariEsitle();
    });

    private void HatDegisti(Guid sid, string hat) => Posta(() =>
    {
        if (sid != _sid) return;
        _hat = hat;
        HatYaz();
    });

    /// <summary>
    /// Uzak ajan hub'dan düştüyse ("offline") ya da yanıt gelmediyse oturum yeniden bağlanmayı bekler; uzak
    /// taraf oturumu kendisi kapattıysa sekme kapanır.
    /// </summary>
    private void OturumKapatildi(string sidMetin, string neden) => Posta(() =>
    {
        if (!Guid.TryParse(sidMetin, out var sid) || sid != _sid || _yenidenBaglaniyor || _bitti) return;
        if (neden is "offline" or "timeout") YenidenBaglanmayaBasla();
        else Kapat(null);
    });

    /// <summary>Sunucu bağlantısı koptu: yaşayan bir doğrudan hattı olmayan oturum yeniden bağlanmayı bekler.</summary>
    private void SunucuKoptu(string _) => Posta(() =>
    {
        if (!_bitti && !_client.OturumP2pKaliciMi(_sid)) YenidenBaglanmayaBasla();
    });

    // ---------------- Yeniden bağlanma ----------------

    /// <summary>
    /// Yeniden bağlanma şifre yüzünden reddedildi (uzak şifre değişti): MainWindow bunu OnReconnectFailed'e verir,
    /// ama eski şifreyle deneme sürmez; Mac'teki gibi OnRejected ile biter.
    /// </summary>
    private void YenidenBaglanmaSonucu(ConnectResultMessage r) => Posta(() =>
    {
        var hedef = !string.IsNullOrEmpty(r.TargetDeviceId) ? r.TargetDeviceId : _client.LastConnectDeviceId;
        if (IsAwaitingReconnect && r.Reason is "wrong-password" or "srp-m2-mismatch" && MainWindow.AyniCihazKimligi(DeviceId, hedef))
            OnRejected();
    });

    private void YenidenBaglanmayaBasla()
    {
        if (_yenidenBaglaniyor || _bitti) return;
        _yenidenBaglaniyor = true;
        _client.SetVideoSink(_sid, null);
        GpuLog($"[uzak] bağlantı koptu, yeniden bağlanılacak: {DeviceId} (oturum {_sid})");
        AraclariEsitle();
    }

    /// <summary>
    /// Aynı şifreyle yeniden bağlanma isteği gönderir. Kendi istemcisinin sunucu bağlantısı ölmüşse (ör. doğrudan
    /// hat da düştüyse) MainWindow'un geçerli istemcisine geçer; sonuç onun ConnectResult işleyicisinden gelir.
    /// </summary>
    private void YenidenDene()
    {
        if (!IsAwaitingReconnect || string.IsNullOrEmpty(DeviceId)) return;
        if (!_client.IsConnected && Panel?.AktifIstemci is { IsConnected: true } aktif && !ReferenceEquals(aktif, _client))
            IstemciDegistir(aktif);
        if (!_client.IsConnected) return;
        _sonDenemeTick = Environment.TickCount64;
        var c = _client;
        var id = DeviceId;
        var sifre = _sifre;
        Yut(() => c.ConnectToDeviceAsync(id, sifre, false, false, isReconnect: true));
    }

    // ---------------- Sekmeler ----------------

    private void SekmeEkle(RemoteWindow s)
    {
        if (!Pencereler.Contains(this)) Pencereler.Add(this);
        _sekmeler.Add(s);
        s._sahip = this;
        _seritPanel.Children.Add(s._kart);
        SekmeSec(s);
    }

    /// <summary>Sekmeyi bu pencereden çıkarır; sekmesi kalmayan pencere kapanır ya da (oturumu başka pencerede sürüyorsa) gizlenir.</summary>
    private void SekmeCikar(RemoteWindow s)
    {
        if (!_sekmeler.Remove(s)) return;
        s._sahip = null;
        _seritPanel.Children.Remove(s._kart);
        if (ReferenceEquals(_alan.Child, s._gorunum)) _alan.Child = null;
        if (_aktif == s)
        {
            _aktif = null;
            if (_sekmeler.Count > 0) SekmeSec(_sekmeler[^1]);
        }
        else foreach (var k in _sekmeler) k.KartiYenile();
        if (_sekmeler.Count > 0) return;
        Pencereler.Remove(this);
        if (_kapaniyor) return;
        if (_bitti) Close();
        else Hide();
    }

    private void SekmeSec(RemoteWindow s)
    {
        _aktif = s;
        _alan.Child = s._gorunum;
        Title = "RentaZa — " + s.DeviceName;
        if (s._sohbetPaneli.Visibility == Visibility.Visible) s._okunmamisSohbet = 0;
        foreach (var k in _sekmeler) k.KartiYenile();
        s.AraclariEsitle();
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () => s._yuzey.Focus());
    }

    private void Goster()
    {
        if (!IsVisible) Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    private void KartiYenile()
    {
        _kart.Background = _sahip?._aktif == this ? AktifKart : PasifKart;
        _kartNokta.Foreground = _bitti ? Soluk : _yenidenBaglaniyor ? Sari : Yesil;
        _kartMetin.Text = DeviceName + (_okunmamisSohbet > 0 ? "  💬" + _okunmamisSohbet : "");
    }

    /// <summary>Araç çubuğunu, uyarıları ve durum yazısını oturumun durumuna göre kurar (gönderim yapmadan).</summary>
    private void AraclariEsitle()
    {
        KartiYenile();
        if (_sahip is { } p && p._aktif == this) p.Title = "RentaZa — " + DeviceName;
        _esitleniyor = true;
        try
        {
            var ekranlar = _monitorler.Select(m => (string.IsNullOrEmpty(m.Name) ? "Ekran " + (m.Index + 1) : m.Name) + " (" + m.Width + "×" + m.Height + ")").ToList();
            if (_monitorler.Count > 1) ekranlar.Add("Tüm ekranlar");
            // Aynı listeyi yeniden doldurmak açık duran açılır listeyi kapatır; yalnızca değişince doldur.
            if (!_cmbMonitor.Items.Cast<object?>().SequenceEqual(ekranlar))
            {
                _cmbMonitor.Items.Clear();
                foreach (var e in ekranlar) _cmbMonitor.Items.Add(e);
            }
            _cmbMonitor.SelectedIndex = _aktifMonitor == TumEkranlar ? _cmbMonitor.Items.Count - 1 : Math.Min(_aktifMonitor, _cmbMonitor.Items.Count - 1);
            _cmbKalite.SelectedIndex = _kalite;
            _tglKarart.IsChecked = _karart;
            _tglDondur.IsChecked = _dondur;
            _tglIzle.IsChecked = _yalnizIzle;
        }
        finally { _esitleniyor = false; }
        _btnSohbet.Content = "💬 Sohbet" + (_okunmamisSohbet > 0 ? " (" + _okunmamisSohbet + ")" : "");
        _btnGrup.Visibility = Panel is { MemberLoggedIn: true } && !string.IsNullOrEmpty(DeviceId) ? Visibility.Visible : Visibility.Collapsed;
        _lblDeneme.Text = _denemeMetin ?? "";
        _lblDeneme.Visibility = _denemeMetin != null ? Visibility.Visible : Visibility.Collapsed;
        _bdrUyari.Visibility = _uyariTur.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        _lblUyari.Text = _uyariMetin;
        _lblDurum.Text = _bitti || (_yenidenBaglaniyor && _uyariTur == "reconnect")
            ? _uyariMetin
            : _yenidenBaglaniyor ? "Bağlantı koptu · yeniden bağlanılıyor…" : "Görüntü bekleniyor…";
        _lblDurum.Visibility = _bitti || _yenidenBaglaniyor || _wb == null ? Visibility.Visible : Visibility.Collapsed;
        HatYaz();
    }

    private void HatYaz() =>
        _lblHat.Text = "Hat: " + _hat + " · " + _anlikFps + " kare/sn" + (_wb is { } wb ? " · " + wb.PixelWidth + "×" + wb.PixelHeight : "");

    /// <summary>
    /// Saniyelik: kare hızı, uyarıların süresi, P2P hattının nefesi (2 sn) ve arka plan denemesi (10 sn),
    /// kopan oturum için 5 sn'de bir yeniden deneme.
    /// </summary>
    private void SaniyeGecti()
    {
        long simdi = Environment.TickCount64;
        double sn = _sonOlcumTick == 0 ? 1 : Math.Max(1, simdi - _sonOlcumTick) / 1000.0;
        _anlikFps = (int)Math.Round(_sonOlcumKare / sn);
        _sonOlcumKare = 0;
        _sonOlcumTick = simdi;
        if (_uyariTur.Length > 0 && simdi > _uyariGizleTick && !(_uyariTur == "reconnect" && _yenidenBaglaniyor)) _uyariTur = _uyariMetin = "";
        if (!_yenidenBaglaniyor)
        {
            _saniyeSayac++;
            if (_saniyeSayac % 2 == 0) _client.P2pNefesGonder(_sid);
            if (_saniyeSayac % 10 == 0) _client.P2pArkaPlanDene(_sid);
            // Sunucu koptuğunda doğrudan hatta kalan oturumun hattı da düştüyse yeniden bağlanılır.
            if (!_client.IsConnected && !_client.OturumP2pKaliciMi(_sid)) YenidenBaglanmayaBasla();
        }
        else if (simdi - _sonDenemeTick >= YenidenDenemeMs) YenidenDene();
        AraclariEsitle();
    }

    // ---------------- Araçlar ----------------

    private void MonitorSecildi()
    {
        if (_esitleniyor || _cmbMonitor.SelectedIndex < 0) return;
        _aktifMonitor = _monitorler.Count > 1 && _cmbMonitor.SelectedIndex == _monitorler.Count ? TumEkranlar : _cmbMonitor.SelectedIndex;
        var m = _aktifMonitor;
        Gonder(c => c.SendSelectMonitor(_sid, m));
    }

    private void KaliteSecildi()
    {
        if (_esitleniyor || _cmbKalite.SelectedIndex < 0) return;
        _kalite = _cmbKalite.SelectedIndex;
        var k = _kalite;
        Gonder(c => c.SendSelectQuality(_sid, k));
    }

    /// <summary>0 = sığdır; yakınlaştırma 1..4 kat, kaydırma çubuklarıyla gezilir.</summary>
    private void Yakinlastir(double adim)
    {
        _zoom = adim == 0 ? 1 : Math.Clamp(_zoom + adim, 1, 4);
        BoyutAyarla();
    }

    private void BoyutAyarla()
    {
        double aw = _kaydirici.ActualWidth, ah = _kaydirici.ActualHeight;
        if (aw <= 0 || ah <= 0) return;
        int w = _wb?.PixelWidth ?? _rw, h = _wb?.PixelHeight ?? _rh;
        double olcek = Math.Min(aw / w, ah / h) * _zoom;
        _goruntu.Width = w * olcek;
        _goruntu.Height = h * olcek;
    }

    /// <summary>Cihazı MainWindow'un adres defterinde bir gruba ekler (üye girişi gerekir).</summary>
    private async Task GrubaEkleAsync()
    {
        if (Panel is not { MemberLoggedIn: true } panel || string.IsNullOrEmpty(DeviceId)) return;
        var sahip = _sahip ?? this;
        if (panel.FindGroupContainingDevice(DeviceId) is { } mevcut)
        {
            Bildirim.Bilgi(sahip, Loc.T("Msg_AlreadyInGroup", mevcut), 3200);
            return;
        }
        var pencere = new AddToGroupWindow(panel.GroupNames, DeviceId, DeviceName) { Owner = sahip };
        if (pencere.ShowDialog() != true) return;
        var etiket = string.IsNullOrWhiteSpace(pencere.ConnLabel) ? DeviceId : pencere.ConnLabel;
        if (await panel.AddConnectionToGroupAsync(pencere.GroupName, DeviceId, etiket))
            Bildirim.Basari(sahip, Loc.T("Msg_AddedToGroup", pencere.GroupName), 3200);
        else
            Bildirim.Uyari(sahip, Loc.T("Msg_AddToGroupFailed"), 4400);
    }

    // ---------------- Sohbet ----------------

    private void SohbetGonder()
    {
        var metin = (_txtSohbet.Text ?? "").Trim();
        if (metin.Length == 0 || _bitti || _yenidenBaglaniyor) return;
        _txtSohbet.Text = "";
        var ben = MainWindow.BaglantiGorunenAdi();
        Gonder(c => c.SendChat(_sid, ben, metin));
        var satir = new SohbetSatiri(ben, metin, true, DateTime.Now);
        _sohbetler.Add(satir);
        SohbetBalonuEkle(satir);
    }

    private void SohbetBalonuEkle(SohbetSatiri satir)
    {
        _sohbetListesi.Children.Add(new Border
        {
            Background = satir.Bizden ? BizdenBalon : KarsiBalon,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(0, 0, 0, 6),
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
        _sohbetKaydirici.ScrollToEnd();
    }

    // ---------------- Fare ve klavye ----------------

    private bool GirdiAcik => !_yalnizIzle && !_yenidenBaglaniyor && !_bitti;

    /// <summary>Görüntü üzerindeki konum, yakalanan ekranda 0..65535; yalnız izlemede ya da bağlantı yokken null.</summary>
    private (int, int)? Konum(MouseEventArgs e)
    {
        if (!GirdiAcik || _goruntu.ActualWidth <= 0 || _goruntu.ActualHeight <= 0) return null;
        var p = e.GetPosition(_goruntu);
        return ((int)Math.Clamp(p.X / _goruntu.ActualWidth * 65535, 0, 65535),
            (int)Math.Clamp(p.Y / _goruntu.ActualHeight * 65535, 0, 65535));
    }

    private void FareHareket(object sender, MouseEventArgs e)
    {
        if (Konum(e) is not var (nx, ny)) return;
        Gonder(c => c.SendMouseMove(_sid, nx, ny));
    }

    private static MouseButtonKind DugmeTuru(MouseButton d) => d switch
    {
        MouseButton.Right => MouseButtonKind.Right,
        MouseButton.Middle => MouseButtonKind.Middle,
        MouseButton.XButton1 => MouseButtonKind.X1,
        MouseButton.XButton2 => MouseButtonKind.X2,
        _ => MouseButtonKind.Left
    };

    private void FareBasildi(object sender, MouseButtonEventArgs e)
    {
        _yuzey.Focus();
        if (Konum(e) is not var (nx, ny)) return;
        _goruntu.CaptureMouse();
        var dugme = DugmeTuru(e.ChangedButton);
        Gonder(c => c.SendMouseButton(_sid, nx, ny, dugme, true));
        e.Handled = true;
    }

    private void FareBirakildi(object sender, MouseButtonEventArgs e)
    {
        if (Mouse.LeftButton == MouseButtonState.Released && Mouse.RightButton == MouseButtonState.Released
            && Mouse.MiddleButton == MouseButtonState.Released) _goruntu.ReleaseMouseCapture();
        if (Konum(e) is not var (nx, ny)) return;
        var dugme = DugmeTuru(e.ChangedButton);
        Gonder(c => c.SendMouseButton(_sid, nx, ny, dugme, false));
        e.Handled = true;
    }

    /// <summary>Ctrl ile tekerlek yakınlaştırır; değilse uzağa gider.</summary>
    private void FareTekerlek(object sender, MouseWheelEventArgs e)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Control) != 0) Yakinlastir(e.Delta > 0 ? 0.25 : -0.25);
        else if (GirdiAcik)
        {
            int delta = e.Delta;
            Gonder(c => c.SendMouseWheel(_sid, delta));
        }
        e.Handled = true;
    }

    /// <summary>WPF tuşu Windows sanal tuş koduna çevrilir; Alt'lı tuşlar SystemKey'de gelir.</summary>
    private void Tus(KeyEventArgs e, bool basili)
    {
        if (!GirdiAcik) return;
        var tus = e.Key switch { Key.System => e.SystemKey, Key.ImeProcessed => e.ImeProcessedKey, _ => e.Key };
        int vk = KeyInterop.VirtualKeyFromKey(tus);
        if (vk == 0) return;
        Gonder(c => c.SendKey(_sid, vk, basili, VkHarita.IsExtended(vk)));
        e.Handled = true;
    }
}
