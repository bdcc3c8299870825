/*
 * The Mac client's main window: it shows this machine's ID and access PIN, keeps a console engine
 * connected to the hub, builds one device list from the member's devices, saved groups and recent
 * connections, and starts outgoing remote sessions. When the launchd service is not running, an
 * in-process agent answers incoming sessions and reports them to a capsule. Engine events are
 * posted to the UI dispatcher, and each handler drops events from an engine that has since been
 * replaced. A 5-second timer retries the hub and re-checks the agent, and a 1-second timer counts
 * down rate limits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using RentaZa.Client;
using RentaZa.Core.Protocol;

namespace RentaZa.Mac;

public partial class AnaPencere : Window
{
    /// <summary>
    /// Static brushes for the status dots, shared by every window instance.
    /// </summary>
    private static readonly IBrush Yesil = Renk("#22C55E");
    private static readonly IBrush Kirmizi = Renk("#EF4444");
    private static readonly IBrush Gri = Renk("#64748B");

    /// <summary>"Her açılışta PIN yenile" süreç başına bir kez uygulanır (yeni pencere açılsa da).</summary>
    private static bool _pinYenilendi;

    /// <summary>
    /// Used only to list support tickets for the menu badge.
    /// </summary>
    private readonly TalepIstemci _talep = new();
    /// <summary>
    /// Drives ZamanlayiciAsync; started in the Opened handler and stopped in OnClosed.
    /// </summary>
    private readonly DispatcherTimer _zamanlayici = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// A null or empty _token means guest; login sets all three together and CikisYap clears all
    /// three together.
    /// </summary>
    private string? _email, _ad, _token;
    /// <summary>
    /// Replaced on each reconnect; the engine event handlers compare their engine against this
    /// field to ignore a stale one.
    /// </summary>
    private KonsolMotor? _motor;
    /// <summary>
    /// Guards SunucuyaBaglanAsync so that the timer, Opened and BaglanAsync cannot build two
    /// engines at once.
    /// </summary>
    private bool _baglaniyor;
    private MacMasaustu? _masaustu;
    private MacAjan? _ajan;
    /// <summary>
    /// _servisCalisiyor is sampled in AjaniBaslat; _kendiCevrimici is whether the hub lists this
    /// device as online, and KimligiYenile uses it only when there is no in-process agent.
    /// </summary>
    private bool _servisCalisiyor, _kendiCevrimici;
    /// <summary>
    /// Result of the last update check; null hides the update button.
    /// </summary>
    private MacGuncellemeManifest? _guncelleme;
    /// <summary>
    /// Counts timer ticks so the support badge is refreshed on every fourth 5-second tick, about
    /// every 20 s.
    /// </summary>
    private int _tikSayaci;
    /// <summary>
    /// Set once the user confirms, so the Close() that follows passes through OnClosing.
    /// </summary>
    private bool _kapanisOnaylandi;

    public AnaPencere(string? email, string? ad, string? token)
    {
        InitializeComponent();
        _email = email;
        _ad = ad;
        _token = token;
        // Renewal runs before KimligiYenile further down, so the labels show the new PIN from the
        // start.
        if (App.Ayar.RenewPinOnStartup && !_pinYenilendi)
        {
            _pinYenilendi = true;
            App.Ayar.SifreYenile();
        }

        // Copies the raw stored values, not the space-grouped text shown in the labels.
        btnIdKopyala.Click += async (_, _) => await KopyalaAsync(App.Ayar.DeviceId, "Kimlik kopyalandı.");
        btnSifreKopyala.Click += async (_, _) => await KopyalaAsync(App.Ayar.AccessPassword, "Şifre kopyalandı.");
        btnSifre.Click += (_, _) =>
        {
            // The in-process agent reads the saved settings on each connect, so the new PIN is in
            // force at once.
            App.Ayar.SifreYenile();
            KimligiYenile();
            Flash("Yeni erişim şifresi üretildi.");
        };
        // Opens the settings window on tab 2 when a fixed password exists and on tab 1 otherwise;
        // the menu button uses tab 0.
        bdrSabitSifreIpucu.PointerPressed += async (_, _) => await MenuAcAsync(App.Ayar.SabitSifreVar ? 2 : 1);
        bdrUyeKart.PointerPressed += async (_, _) => await GirisCikisAsync();
        btnCikis.Click += async (_, _) => await GirisCikisAsync();
        btnBannerGiris.Click += async (_, _) => await GirisAsync("Son bağlantılarınızı gruplara kaydetmek için giriş yapın");
        btnBosGiris.Click += async (_, _) => await GirisAsync("Kayıtlı cihaz ağacınız için giriş yapın");
        btnMenu.Click += async (_, _) => await MenuAcAsync(0);
        btnTalep.Click += async (_, _) => await DestekAcAsync();
        btnGuncelle.Click += async (_, _) => await GuncellemeUygulaAsync();
        // The initial value is set before the handler is attached, so loading it does not save the
        // settings again.
        chkSekme.IsChecked = App.Ayar.MergeConnectionsInTabs;
        chkSekme.IsCheckedChanged += (_, _) =>
        {
            // An indeterminate check box (null) is stored as false, then the setting is saved and
            // UzakPencere is notified.
            App.Ayar.MergeConnectionsInTabs = chkSekme.IsChecked ?? false;
            App.Ayar.Kaydet();
            UzakPencere.SekmeBirlestirmeAyariDegisti();
        };
        BaglantiDugmeleriniBagla();

        // The agent is started first so that KimligiYenile can read its online state;
        // UyeKartiniYenile also builds the device list through AgaciKur.
        AjaniBaslat();
        KimligiYenile();
        UyeKartiniYenile();

        // Unsubscribed in OnClosed.
        MacGuncelleme.Durum += OnGuncelleDurum;
        _zamanlayici.Tick += async (_, _) => await ZamanlayiciAsync();
        // These steps run one after another: the stored token is checked before connecting, so if
        // UyeDogrulaAsync logs out, the engine connects without a member token. The timer starts
        // first, so a tick may also call SunucuyaBaglanAsync, and _baglaniyor keeps the two from
        // overlapping.
        Opened += async (_, _) =>
        {
            _zamanlayici.Start();
            await UyeDogrulaAsync();
            await SunucuyaBaglanAsync();
            await ListeyiYukleAsync();
            await LisansEtiketiAsync();
            await GuncellemeDenetleAsync();
            await DestekRozetiAsync();
        };
        // OnClosing may cancel the close to ask about incoming sessions; OnClosed releases
        // resources.
        Closing += OnClosing;
        Closed += OnClosed;
    }

    /// <summary>Kimliği görüntü için üçlü gruplar: "384416368" → "384 416 368". Boşluk ve tire atılır.</summary>
    public static string GrupRakam(string? s)
    {
        // Null or whitespace gives an empty string; characters other than spaces and dashes are
        // kept and grouped as they are.
        if (string.IsNullOrWhiteSpace(s)) return "";
        var d = s.Replace(" ", "").Replace("-", "");
        // (Length + 2) / 3 is the number of groups, and the last one may be short: "12345" gives 2
        // groups, "123 45".
        return string.Join(" ", Enumerable.Range(0, (d.Length + 2) / 3).Select(i => d.Substring(i * 3, Math.Min(3, d.Length - i * 3))));
    }

    /// <summary>
    /// Compares IDs ignoring spaces and letter case, so "384 416 368" matches "384416368"; dashes
    /// are not removed here.
    /// </summary>
    private static bool AyniCihazKimligi(string? a, string? b) =>
        string.Equals(a?.Replace(" ", ""), b?.Replace(" ", ""), StringComparison.OrdinalIgnoreCase);

    // ---------------- Bu Mac: kimlik, şifre, ajan ----------------

    /// <summary>
    /// launchd servisi çalışıyorsa gelen bağlantıları o karşılar; yoksa ajan bu süreçte çalışır ve
    /// gelen oturumları kapsüle bildirir.
    /// </summary>
    private void AjaniBaslat()
    {
        // Sampled on every call, so a service installed or removed later is picked up when the
        // timer calls this again.
        _servisCalisiyor = ArkaPlanServis.DurumSorgula().calisiyor;
        // Returns early when the service runs or an agent already exists, so a window holds at
        // most one agent.
        if (_servisCalisiyor || _ajan != null) return;
        // The desktop is created only once; its capsule callback reads _ajan when it fires, so it
        // closes the sessions of whatever agent exists at that time.
        _masaustu ??= new MacMasaustu(new GelenOturumKapsulu(() => _ = _ajan?.TumOturumlariKapatAsync()));
        var ajan = _ajan = new MacAjan(App.Ayar, _ => _masaustu.OturumAc(), "1.19.86");
        // Posted to the UI thread because KimligiYenile writes to controls.
        ajan.DurumDegisti += _ => Dispatcher.UIThread.Post(KimligiYenile);
        // Chat typed in the capsule goes to the agent, and a message received from a session is
        // shown there with a reply path back to that same session.
        var kapsul = _masaustu.Kapsul!;
        kapsul.GondericiBagla(metin => _ = ajan.SohbetGonderAsync(metin));
        ajan.SohbetGeldi += (oturum, kimden, metin) => kapsul.GelenMesajGoster(kimden, metin, yanit => _ = oturum.SohbetGonderAsync(yanit));
        ajan.GelenOturumlarDegisti += adlar =>
        {
            // An empty list of names means the last incoming session ended, so the capsule is told
            // the session is over rather than being given an empty list.
            if (adlar.Count == 0) kapsul.OturumBitti();
            else kapsul.OturumlariGuncelle(adlar);
        };
        // Every handler is attached before Baslat, so no event raised at start is missed.
        ajan.Baslat();
    }

    private void KimligiYenile()
    {
        // The in-process agent's own flag is used when there is one; otherwise the device counts
        // as online only if the service runs and the hub reports this device online.
        bool cevrimici = _ajan?.Cevrimici ?? (_servisCalisiyor && _kendiCevrimici);
        lblBuId.Text = GrupRakam(App.Ayar.DeviceId);
        lblBuSifre.Text = GrupRakam(App.Ayar.AccessPassword);
        lblSabitSifreIpucu.Text = App.Ayar.SabitSifreVar
            ? "Sabit şifre etkin · Ayarlar için ☰ Menü"
            : "Geçici şifre · Sabit şifre & servis için ☰ Menü";
        dotAjan.Background = cevrimici ? Yesil : Kirmizi;
        lblAjan.Text = cevrimici
            ? (_ajan == null ? "Çevrimiçi · Arka Plan Servisi" : "Çevrimiçi · Bağlantıya Hazır")
            : "Bağlanıyor…";
    }

    private async Task KopyalaAsync(string metin, string bildirim)
    {
        // With no clipboard available the method returns without copying or showing a notice.
        if (Clipboard == null) return;
        await Clipboard.SetTextAsync(metin);
        Flash(bildirim);
    }

    private void Flash(string metin)
    {
        lblDurum.Text = metin;
        lblDurum.IsVisible = true;
        // After 4 s the label is hidden only if it still shows this text, so an older timer does
        // not cut short a newer Flash.
        DispatcherTimer.RunOnce(() =>
        {
            if (lblDurum.Text == metin) lblDurum.IsVisible = false;
        }, TimeSpan.FromSeconds(4));
    }

    private async Task ZamanlayiciAsync()
    {
        // The service can be installed or removed from the settings window at any time.
        if (_ajan == null)
        {
            // Retried on every tick while there is no agent; AjaniBaslat returns at once while the
            // service is running.
            AjaniBaslat();
            KimligiYenile();
        }
        // Reconnects whenever the engine is missing or has dropped; SunucuyaBaglanAsync itself
        // skips the call while a connect is in progress.
        if (_motor is not { IsConnected: true }) await SunucuyaBaglanAsync();
        // Pre-increment: ticks 4, 8, 12… refresh the badge.
        if (++_tikSayaci % 4 == 0) await DestekRozetiAsync();
    }

    // ---------------- Sunucu (konsol motoru) ----------------

    private string BaglantiGorunenAdi() => string.IsNullOrWhiteSpace(_ad) ? Environment.MachineName : _ad!;

    /// <summary>Bağlı değilse yeni bir motorla bağlanır; başarısızlıkta zamanlayıcı 5 sn sonra yeniden dener.</summary>
    private async Task SunucuyaBaglanAsync()
    {
        // Returns at once if a connect is running or the engine is connected; BaglanAsync waits on
        // _baglaniyor itself before calling this.
        if (_baglaniyor || _motor is { IsConnected: true }) return;
        _baglaniyor = true;
        try
        {
            // The old engine is disposed before it is replaced; _motor points to the new engine
            // before ConnectAsync, so events from it already pass the ReferenceEquals checks.
            if (_motor != null) await _motor.DisposeAsync();
            var m = new KonsolMotor();
            _motor = m;
            // Handlers are attached before connecting, so device-list and presence events that
            // arrive right after the connect are caught.
            MotorOlaylariniBagla(m);
            await m.ConnectAsync(KonsolMotor.VarsayilanSunucu, BaglantiGorunenAdi(), myDeviceId: App.Ayar.DeviceId, memberToken: _token);
            // After the connect the device list is requested and the new engine is handed to the
            // remote windows; any failure is swallowed, _motor stays unconnected, and the next
            // timer tick tries again.
            await m.RequestDeviceListAsync();
            UzakPencere.MotorDegisti(m);
        }
        catch { }
        finally { _baglaniyor = false; }
    }

    /// <summary>
    /// "account-removed" logs out locally; "license-login-replaced" only shows a notice; any other
    /// code shows the server's text if there is any, and nothing otherwise.
    /// </summary>
    private void SunucuHatasi(string kod, string metin)
    {
        if (kod == "account-removed")
        {
            CikisYap();
            Flash("Hesabınız kaldırıldı; oturum kapatıldı.");
        }
        else if (kod == "license-login-replaced") Flash("Hesabınızla başka bir cihazda oturum açıldı.");
        else if (!string.IsNullOrWhiteSpace(metin)) Flash(metin);
    }

    // ---------------- Üyelik ----------------

    /// <summary>Kayıtlı anahtar doğrulanır; sunucu geçersiz derse hesap bu cihazdan silinir.</summary>
    private async Task UyeDogrulaAsync()
    {
        if (string.IsNullOrEmpty(_token)) return;
        // When ok is true but the response is not Ok, the account is dropped from this device;
        // when ok is false the stored membership is kept unchanged.
        var (me, ok) = await App.Uye.MeAsync(_token);
        if (ok && me is { Ok: true })
        {
            _email = me.Email;
            // Trim drops the space left over when the first name or surname is empty.
            _ad = (me.Ad + " " + me.Soyad).Trim();
        }
        else if (ok) CikisYap();
        UyeKartiniYenile();
    }

    private void UyeKartiniYenile()
    {
        // Membership is judged only by whether a token is present.
        bool uye = !string.IsNullOrEmpty(_token);
        lblBaslik.Text = uye ? (string.IsNullOrWhiteSpace(_ad) ? _email : _ad) : "Üye Girişi Yap";
        lblAlt.Text = uye ? (_email + " · Çıkış için tıklayın") : "Hesap bağlı değil · Tıklayın";
        dotUye.Background = uye ? Yesil : Gri;
        btnCikis.Content = uye ? "Çıkış" : "Giriş Yap";
        bdrGirisBosDurum.IsVisible = !uye;
        // Rebuilt because guests and members see different sections of the list.
        AgaciKur();
    }

    /// <summary>Üyeyse onay alıp çıkar, değilse giriş penceresini açar (AyarlarPencere de bunu çağırır).</summary>
    private async Task GirisCikisAsync()
    {
        if (string.IsNullOrEmpty(_token))
        {
            await GirisAsync("Cihazlarınız ve gruplarınız için giriş yapın");
            return;
        }
        if (await OnayAsync("Hesaptan çıkış yapılsın mı?")) CikisYap();
    }

    private async Task<bool> GirisAsync(string altBilgi)
    {
        // The dialog result is null when it is cancelled.
        var r = await new GirisPencere(true, altBilgi).ShowDialog<UyeGirisSonuc?>(this);
        // Cancel or an empty token returns false, and callers use this to abandon the action that
        // needed a login.
        if (r == null || string.IsNullOrEmpty(r.Token)) return false;
        // The e-mail verification path hands the result back without saving it.
        if (App.Ayar.MemberToken != r.Token) App.Ayar.UyeYaz(r.Email, r.Ad, r.Token);
        // The licence client gets the token as well, and the badge, device list and licence label
        // are then refreshed in that order.
        App.Lisans.UyeToken = r.Token;
        _email = r.Email;
        _ad = r.Ad;
        _token = r.Token;
        UyeKartiniYenile();
        await DestekRozetiAsync();
        await ListeyiYukleAsync();
        await LisansEtiketiAsync();
        return true;
    }

    /// <summary>
    /// Clears the stored and in-memory membership and empties the cached devices and groups, so
    /// AgaciKur then shows only recent connections.
    /// </summary>
    private void CikisYap()
    {
        App.Ayar.UyeSil();
        App.Lisans.UyeToken = null;
        _email = _ad = _token = null;
        _cihazlarim = new();
        _gruplar = new();
        bdrMenuRozet.IsVisible = false;
        UyeKartiniYenile();
        // Fire-and-forget because CikisYap is synchronous; LisansEtiketiAsync takes the guest path
        // now that _token is null.
        _ = LisansEtiketiAsync();
    }

    private async Task<bool> OnayAsync(string metin)
    {
        // A small modal yes/no dialog built in code, centred on this window.
        var pencere = new Window
        {
            Title = "RentaZa",
            Width = 380,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Renk("#0D1422")
        };
        var evet = new Button { Content = "Evet" };
        var hayir = new Button { Content = "Vazgeç" };
        // The value given to Close becomes the ShowDialog result; closing the dialog from its
        // title bar gives default(bool), which is false.
        evet.Click += (_, _) => pencere.Close(true);
        hayir.Click += (_, _) => pencere.Close(false);
        pencere.Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 16,
            Children =
            {
                new TextBlock { Text = metin, TextWrapping = TextWrapping.Wrap, Foreground = Renk("#E2E8F0") },
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { hayir, evet } }
            }
        };
        return await pencere.ShowDialog<bool>(this);
    }

    // ---------------- Menü, destek, güncelleme ----------------

    private async Task MenuAcAsync(int sekme)
    {
        // Passes the current name, email and licence label, along with the login/logout and
        // update-check callbacks, so the settings window can run them itself.
        var p = new AyarlarPencere(App.Ayar, _ad ?? "", _email ?? "", lblLisans.Text ?? "",
            GirisCikisAsync, GuncellemeDenetleMetinAsync, sekme);
        await p.ShowDialog(this);
        // The identity labels, the tab-merge box and the list are refreshed only when the settings
        // window reports a change.
        if (p.DegisiklikYapildi)
        {
            KimligiYenile();
            chkSekme.IsChecked = App.Ayar.MergeConnectionsInTabs;
            AgaciKur();
        }
        // Support opens after the settings dialog has closed, so it appears over the main window.
        if (p.DestekIstendi) await DestekAcAsync();
    }

    /// <summary>Talep oluşturmak üyelik ister; üye değilse önce giriş sorulur.</summary>
    private async Task DestekAcAsync()
    {
        // A guest is asked to log in first; if the login is cancelled, nothing opens. After a
        // successful login _token is set, which makes the ! below hold.
        if (string.IsNullOrEmpty(_token) && !await GirisAsync("Destek talebi için üye girişi yapın")) return;
        await new TalepPencere(App.Ayar, _token!).ShowDialog(this);
        await DestekRozetiAsync();
    }

    /// <summary>Menü rozeti: taleplerde okunmamış destek yanıtı varsa görünür.</summary>
    private async Task DestekRozetiAsync()
    {
        if (string.IsNullOrEmpty(_token))
        {
            bdrMenuRozet.IsVisible = false;
            return;
        }
        try
        {
            // The badge shows when the unread support replies of all tickets add up to more than
            // zero; on any error the badge keeps its previous state.
            var talepler = await _talep.ListeleAsync(App.Ayar.DeviceId, _token);
            bdrMenuRozet.IsVisible = talepler.Sum(t => t.OkunmamisDestek) > 0;
        }
        catch { }
    }

    /// <summary>
    /// Every update status text reaches Flash through the UI dispatcher.
    /// </summary>
    private void OnGuncelleDurum(string s) => Dispatcher.UIThread.Post(() => Flash(s));

    private async Task GuncellemeDenetleAsync()
    {
        // If HataAl returns a message, it is flashed before the new check runs.
        if (MacGuncelleme.HataAl() is { } hata) Flash(hata);
        _guncelleme = await MacGuncelleme.KontrolAsync();
        // The button and its tooltip with the version are shown only when the check returned a
        // manifest.
        btnGuncelle.IsVisible = _guncelleme != null;
        if (_guncelleme != null) ToolTip.SetTip(btnGuncelle, "Yeni sürümü indir ve uygula (" + _guncelleme.Version + ")");
    }

    /// <summary>
    /// Used by the settings window, which gets a one-line summary instead of the button.
    /// </summary>
    private async Task<string> GuncellemeDenetleMetinAsync()
    {
        await GuncellemeDenetleAsync();
        return _guncelleme != null
            ? "Yeni sürüm var: " + _guncelleme.Version + " · ↻ Güncelle ile uygulayın."
            : "RentaZa güncel.";
    }

    /// <summary>Paketi indirip hazırlar, yardımcıyı başlatır ve çıkar; yardımcı yeni sürümü açar.</summary>
    private async Task GuncellemeUygulaAsync()
    {
        // Does nothing when no update has been found.
        if (_guncelleme is not { } m) return;
        // Disabled for the download; on success the process exits, so the button is enabled again
        // only after a failure.
        btnGuncelle.IsEnabled = false;
        Flash("Güncelleme indiriliyor…");
        // The outcome goes through the queue of MacGuncelleme's progress texts, so it shows after them.
        try
        {
            // && short-circuits, so the helper is not started when preparation fails.
            if (await MacGuncelleme.IndirHazirlaAsync(m) && MacGuncelleme.UygulamayiBaslat(m))
                Environment.Exit(0);
            OnGuncelleDurum("Güncelleme uygulanamadı.");
        }
        // Off a .app bundle (as off macOS) UygulamayiBaslat throws; the window stays.
        catch (Exception ex) { OnGuncelleDurum("Güncelleme uygulanamadı: " + ex.Message); }
        btnGuncelle.IsEnabled = true;
    }

    // ---------------- Cihaz satırı ----------------

    private Control CihazSatirSablonu(CihazSatir satir)
    {
        // The ListBox calls the template with null while it clears a recycled row.
        if (satir is null) return new Panel();
        // Builds one list row by hand: a status dot, the name with an optional group badge, the
        // sub-line, the rate-limit note, and action buttons on the right.
        var nokta = new Border { Width = 9, Height = 9, CornerRadius = new CornerRadius(5), Background = satir.NoktaRengi, VerticalAlignment = VerticalAlignment.Center };
        var ad = new TextBlock { Text = satir.Ad, Foreground = satir.SatirRengi, FontSize = 14, FontWeight = FontWeight.SemiBold };
        var grup = new Border
        {
            IsVisible = satir.HasGrup,
            Background = satir.GrupZemin,
            BorderBrush = satir.GrupKenar,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(6, 1),
            Margin = new Thickness(8, 0, 0, 0),
            Child = new TextBlock { Text = satir.GrupAdi, Foreground = satir.GrupYaziRengi, FontSize = 11 }
        };
        // The rate-limit text is the only bound value; every other value is copied from the row
        // when the template runs.
        var limit = new TextBlock { Foreground = Renk("#FBBF24"), FontSize = 11.5, TextWrapping = TextWrapping.Wrap };
        // Only the rate-limit text changes on a live row, so only it is bound.
        limit.Bind(TextBlock.TextProperty, new Binding(nameof(CihazSatir.RateLimitText)) { Source = satir });
        limit.Bind(Visual.IsVisibleProperty, new Binding(nameof(CihazSatir.HasRateLimit)) { Source = satir });
        // Column 1 is set through the indexer initializer, so this stack takes the stretching
        // middle column.
        var orta = new StackPanel
        {
            [Grid.ColumnProperty] = 1,
            Margin = new Thickness(10, 0),
            Spacing = 2,
            Children =
            {
                new StackPanel { Orientation = Orientation.Horizontal, Children = { ad, grup } },
                new TextBlock { Text = satir.AltSatir, FontFamily = Monospace, Foreground = Renk("#8B9BB4"), FontSize = 12 },
                limit
            }
        };
        var sag = new StackPanel
        {
            [Grid.ColumnProperty] = 2,
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { new TextBlock { Text = satir.DurumEtiketi, Foreground = satir.DurumRengi, FontSize = 12, VerticalAlignment = VerticalAlignment.Center } }
        };
        // The add-to-group button appears only on rows flagged for it, which AgaciKur sets on
        // recent rows.
        if (satir.CanAddToGroup)
        {
            // Tag carries the row, so one shared handler can tell which row was clicked.
            var ekle = new Button { Content = "＋", Tag = satir, FontSize = 12, Padding = new Thickness(8, 2) };
            ToolTip.SetTip(ekle, "Bu bilgisayarı mevcut veya yeni bir gruba kaydet");
            ekle.Click += OnSatirGrubaEkleClick;
            sag.Children.Add(ekle);
        }
        // The remove button appears only on recent connections not saved to a group.
        if (satir.IsUnsavedRecent)
        {
            var sil = new Button { Content = "✕", Tag = satir, FontSize = 11, Padding = new Thickness(8, 2) };
            ToolTip.SetTip(sil, "Son bağlantılardan kaldır");
            sil.Click += OnSatirGecmisSilClick;
            sag.Children.Add(sil);
        }
        // Columns Auto,*,Auto hold the dot, the text stack and the right-hand status and buttons.
        return new Border
        {
            Padding = new Thickness(10, 8),
            Child = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Children = { nokta, orta, sag } }
        };
    }

    /// <summary>
    /// async void because it is an event handler; a guest must log in first, and cancelling the
    /// login ends the action.
    /// </summary>
    private async void OnSatirGrubaEkleClick(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.Tag is not CihazSatir satir) return;
        if (string.IsNullOrEmpty(_token) && !await GirisAsync("Gruba eklemek için üye girişi yapın")) return;
        // Group names are fetched fresh from the server; unnamed groups are dropped.
        var gruplar = (await App.Uye.GetConnectionsAsync(_token!)).Groups
            .Select(g => g.Name ?? "").Where(n => n.Length > 0).ToList();
        var r = await new GrubaEklePencere(gruplar, satir.DeviceId, satir.Ad).ShowDialog<GrubaEkleSonuc?>(this);
        if (r == null) return;
        var (ok, hata, mesaj) = await App.Uye.AddConnectionToGroupAsync(_token!, r.GrupAdi, satir.DeviceId, r.Etiket);
        // On success the list is reloaded; the notice prefers the server's message, then its error
        // code, then a fixed text.
        if (ok) await ListeyiYukleAsync();
        Flash(ok ? "\"" + r.GrupAdi + "\" grubuna eklendi." : mesaj ?? hata ?? "Gruba eklenemedi.");
    }

    /// <summary>
    /// Removes the device from the local recent history only and rebuilds the list; no server call
    /// is made.
    /// </summary>
    private void OnSatirGecmisSilClick(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.Tag is not CihazSatir satir) return;
        App.Ayar.GecmisCikar(satir.DeviceId);
        AgaciKur();
    }

    // ---------------- Kapanış ----------------

    private async void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // With the service running there is no agent and the list is empty, so the window closes
        // without asking.
        var gelen = _ajan?.GelenOturumAdlari ?? Array.Empty<string>();
        if (_kapanisOnaylandi || gelen.Count == 0) return;
        // Cancel must be set before the await: the async void handler returns at its first await
        // and the close would otherwise go ahead.
        e.Cancel = true;
        if (!await OnayAsync("Bu Mac'e bağlı uzak oturumlar var (" + string.Join(", ", gelen) + "). Kapatılırsa bağlantılar kesilir. Çıkılsın mı?")) return;
        // The flag makes the re-entered OnClosing return early, so the second Close goes through.
        _kapanisOnaylandi = true;
        Close();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // Stops both timers, closes every remote window, unsubscribes from update status and
        // disposes the agent and desktop; the engine's disposal is started but not awaited.
        _zamanlayici.Stop();
        _hizSayaci.Stop();
        UzakPencere.HepsiniKapat();
        MacGuncelleme.Durum -= OnGuncelleDurum;
        _ajan?.Dispose();
        _masaustu?.Dispose();
        if (_motor != null) _ = _motor.DisposeAsync().AsTask();
    }

    // ================ Bağlanma, cihaz ağacı, lisans ================

    /// <summary>Bağlanma isteği: sonucu gelene kadar tutulur (elle = kimlik kutusundan).</summary>
    private sealed record BekleyenBaglanti(string Id, string Ad, string Sifre, bool Elle, bool Srp);

    /// <summary>
    /// Section name given to the member's own devices in the list.
    /// </summary>
    private const string CihazlarimGrubu = "Cihazlarım";

    /// <summary>Hub'ın çevrimiçi bildirdiği cihazlar (yalnız rakamlar).</summary>
    private readonly Dictionary<string, DeviceInfo> _cevrimici = new();
    /// <summary>
    /// Member caches: ListeyiYukleAsync replaces them and CikisYap empties them.
    /// </summary>
    private List<UyeIstemci.MyDevice> _cihazlarim = new();
    private ConnectionsData _gruplar = new();
    /// <summary>Hız sınırına takılan cihazların bekleme bitişi (TickCount64).</summary>
    private readonly Dictionary<string, long> _hizSiniri = new();
    /// <summary>
    /// Counts down rate limits once a second; started on a "rate-limited" result, and
    /// HizSiniriniGoster stops it when none are left.
    /// </summary>
    private readonly DispatcherTimer _hizSayaci = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Only one outgoing request is tracked; a new request replaces the previous one.
    /// </summary>
    private BekleyenBaglanti? _bekleyen;

    /// <summary>
    /// Keeps only digits, so "384 416-368" gives "384416368"; null gives an empty string.
    /// </summary>
    internal static string Rakam(string? s) => new((s ?? "").Where(char.IsDigit).ToArray());

    private void BaglantiDugmeleriniBagla()
    {
        btnBaglan.Click += async (_, _) => await KimlikleBaglanAsync();
        // Enter in either the ID box or the password box starts a manual connect.
        txtKimlik.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await KimlikleBaglanAsync(); };
        txtSifre.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await KimlikleBaglanAsync(); };
        // The list is re-filtered on every change to the search text.
        txtAra.TextChanged += (_, _) => AgaciKur();
        // Reloads member data, then also asks the hub for the online list if connected.
        btnListeYenile.Click += async (_, _) =>
        {
            await ListeyiYukleAsync();
            if (_motor is { IsConnected: true } m) await m.RequestDeviceListAsync();
        };
        lstCihaz.DoubleTapped += async (_, e) =>
        {
            // The tapped element takes its DataContext from the list item, which is the row it
            // belongs to.
            if ((e.Source as Control)?.DataContext is CihazSatir satir) await SatirdanBaglanAsync(satir);
        };
        _hizSayaci.Tick += (_, _) => HizSiniriniGoster();
    }

    /// <summary>SunucuyaBaglanAsync her yeni motor için çağırır; eski motorun geç olayları yok sayılır.</summary>
    private void MotorOlaylariniBagla(KonsolMotor m)
    {
        // A device list replaces _cevrimici entirely, keeping only online entries keyed by their
        // digits-only ID.
        m.DeviceListReceived += l => Dispatcher.UIThread.Post(() =>
        {
            if (!ReferenceEquals(m, _motor)) return;
            // This machine's own online status is read from whether the list shows it online.
            _kendiCevrimici = l.Any(d => d.Online && AyniCihazKimligi(d.DeviceId, App.Ayar.DeviceId));
            KimligiYenile();
            _cevrimici.Clear();
            foreach (var d in l.Where(d => d.Online)) _cevrimici[Rakam(d.DeviceId)] = d;
            AgaciKur();
        });
        // Presence updates one device: offline removes it; online adds a placeholder and asks for
        // a fresh list. TryAdd keeps an existing entry along with its SRP flag.
        m.PresenceChanged += p => Dispatcher.UIThread.Post(() =>
        {
            if (!ReferenceEquals(m, _motor)) return;
            if (AyniCihazKimligi(p.DeviceId, App.Ayar.DeviceId))
            {
                _kendiCevrimici = p.Online;
                KimligiYenile();
            }
            var id = Rakam(p.DeviceId);
            if (!p.Online) _cevrimici.Remove(id);
            else
            {
                // Presence carries no SRP flag; a fresh list brings it.
                _cevrimici.TryAdd(id, new DeviceInfo { DeviceId = id, Online = true });
                _ = m.RequestDeviceListAsync();
                UzakPencere.CihazCevrimiciOldu(id);
            }
            AgaciKur();
        });
        // Waited for: the session's first peer frames (screen info, the one full frame) come right
        // after on this receive loop, and the remote window must hold the session before then.
        m.ConnectResult += r => Dispatcher.UIThread.Invoke(() => BaglanmaSonucu(m, r));
        // Server errors are not filtered by engine and go to SunucuHatasi.
        m.ServerError += (kod, metin) => Dispatcher.UIThread.Post(() => SunucuHatasi(kod, metin));
        // On disconnect the online set and the pending request are cleared; the timer reconnects
        // later.
        m.Disconnected += _ => Dispatcher.UIThread.Post(() =>
        {
            if (!ReferenceEquals(m, _motor)) return;
            _kendiCevrimici = false;
            KimligiYenile();
            _cevrimici.Clear();
            _bekleyen = null;
            AgaciKur();
        });
    }

    // ---------------- Cihaz ağacı ----------------

    /// <summary>Üyenin cihazları ve grupları sunucudan okunur, ağaç yeniden kurulur.</summary>
    private async Task ListeyiYukleAsync()
    {
        // A guest only rebuilds the list from recent connections.
        if (!string.IsNullOrEmpty(_token))
        {
            // The token is captured so the results can be checked after the awaits.
            var token = _token;
            var cihazlar = await App.Uye.MyDevicesAsync(token);
            var gruplar = await App.Uye.GetConnectionsAsync(token);
            // If a login or logout happened during the awaits, the results are dropped so another
            // account's data is not shown.
            if (token != _token) return;
            _cihazlarim = cihazlar;
            _gruplar = gruplar;
        }
        AgaciKur();
    }

    /// <summary>
    /// Tek liste, ağaç sırasıyla: "Cihazlarım", kayıtlı gruplar, sonra gruba kaydedilmemiş son
    /// bağlantılar; her bölümde çevrimiçiler önce. Arama kutusu grup adı, ad ve kimliğe bakar.
    /// </summary>
    private void AgaciKur()
    {
        bool uye = !string.IsNullOrEmpty(_token);
        // A device counts as online if the server says so (member devices only) or if the hub
        // lists its digits-only ID.
        bool Cevrimici(string id, bool sunucu = false) => sunucu || _cevrimici.ContainsKey(Rakam(id));
        bool Srp(string id) => _cevrimici.TryGetValue(Rakam(id), out var d) && d.SupportsSrp;
        // Online rows come first, then rows sorted by name, ignoring case in the current culture.
        static IEnumerable<CihazSatir> Sirala(IEnumerable<CihazSatir> l) =>
            l.OrderByDescending(c => c.Online).ThenBy(c => c.Ad, StringComparer.CurrentCultureIgnoreCase);

        var satirlar = new List<CihazSatir>();
        // Digits-only IDs already shown in the member sections, so the recent section skips them;
        // a device in both Cihazlarım and a group gets a row in each.
        var kayitli = new HashSet<string>();
        if (uye)
        {
            // This machine is left out of its own list; a blank name falls back to the ID.
            var benim = _cihazlarim.Where(d => !AyniCihazKimligi(d.DeviceId, App.Ayar.DeviceId)).ToList();
            satirlar.AddRange(Sirala(benim.Select(d => new CihazSatir(d.DeviceId,
                string.IsNullOrWhiteSpace(d.Ad) ? d.DeviceId : d.Ad, CihazlarimGrubu, Cevrimici(d.DeviceId, d.Online), Srp(d.DeviceId), HizSiniriMetni(d.DeviceId)))));
            kayitli.UnionWith(benim.Select(d => Rakam(d.DeviceId)));
            foreach (var g in _gruplar.Groups)
            {
                // Group items use only the hub's online state and their label, or the ID when the
                // label is blank.
                satirlar.AddRange(Sirala(g.Items.Select(i => new CihazSatir(i.DeviceId,
                    string.IsNullOrWhiteSpace(i.Label) ? i.DeviceId : i.Label, g.Name ?? "", Cevrimici(i.DeviceId), Srp(i.DeviceId), HizSiniriMetni(i.DeviceId)))));
                kayitli.UnionWith(g.Items.Select(i => Rakam(i.DeviceId)));
            }
        }
        // Recent IDs exclude saved devices and this machine; their label is the history label or
        // the grouped ID, and they are marked removable and addable to a group.
        var sonlar = (App.Ayar.RecentDeviceIds ?? new())
            .Where(id => !kayitli.Contains(Rakam(id)) && !AyniCihazKimligi(id, App.Ayar.DeviceId))
            .Select(id => new CihazSatir(id, App.Ayar.GecmisEtiketGetir(id) ?? GrupRakam(id), "Son Bağlantı",
                Cevrimici(id), Srp(id), HizSiniriMetni(id), isUnsavedRecent: true, canAddToGroup: true));
        satirlar.AddRange(Sirala(sonlar));

        var ara = (txtAra.Text ?? "").Trim();
        var araRakam = Rakam(ara);
        // Name and group name match case-insensitively; an ID match is tried only when the search
        // is all digits apart from spaces: "416 3" searches "4163" and matches "384416368", while
        // "abc 12" never matches an ID.
        var gorunen = ara.Length == 0 ? satirlar : satirlar.Where(c =>
            c.Ad.Contains(ara, StringComparison.CurrentCultureIgnoreCase)
            || c.GrupAdi.Contains(ara, StringComparison.CurrentCultureIgnoreCase)
            || (araRakam.Length > 0 && araRakam.Length == ara.Replace(" ", "").Length && Rakam(c.DeviceId).Contains(araRakam))).ToList();
        // Items are cleared and re-added, and the template builds each row again.
        lstCihaz.Items.Clear();
        foreach (var c in gorunen) lstCihaz.Items.Add(c);

        // The summary counts every row before filtering, so it ignores the search.
        int cevrimici = satirlar.Count(c => c.Online);
        lblCihazOzet.Text = satirlar.Count == 0
            ? (uye ? "Kayıtlı cihaz yok" : "Üye girişi yapıldığında cihazlarınız listelenir")
            : satirlar.Count + " cihaz · " + cevrimici + " çevrimiçi";
        // An empty list hides the list and the search box; a member then sees the empty-list
        // panel, a guest the login panel, and a guest with rows sees the member banner.
        bool bos = satirlar.Count == 0;
        lstCihaz.IsVisible = !bos;
        txtAra.IsVisible = !bos;
        btnListeYenile.IsVisible = uye;
        bdrListeBosDurum.IsVisible = uye && bos;
        bdrGirisBosDurum.IsVisible = !uye && bos;
        bdrUyeIpucuBanner.IsVisible = !uye && !bos;
    }

    /// <summary>Satırdaki ya da kayıtlı addan okunaklı etiket; yoksa verilen ad.</summary>
    private string EtiketBul(string id, string ad)
    {
        // A group label, then a member device name, then the history label: the first non-blank
        // one wins, even if it is only the ID.
        var r = Rakam(id);
        var kayitli = _gruplar.Groups.SelectMany(g => g.Items).FirstOrDefault(i => Rakam(i.DeviceId) == r && !string.IsNullOrWhiteSpace(i.Label))?.Label
            ?? _cihazlarim.FirstOrDefault(d => Rakam(d.DeviceId) == r && !string.IsNullOrWhiteSpace(d.Ad))?.Ad
            ?? App.Ayar.GecmisEtiketGetir(id);
        // A saved name is used only if it is more than the ID's digits; the same test applies to
        // the given name, and then the hub's display name or the grouped ID is used.
        if (!string.IsNullOrWhiteSpace(kayitli) && Rakam(kayitli) != r) return kayitli!;
        if (Rakam(ad) != r && !string.IsNullOrWhiteSpace(ad)) return ad;
        return _cevrimici.TryGetValue(r, out var d2) && !string.IsNullOrWhiteSpace(d2.DisplayName) ? d2.DisplayName! : GrupRakam(id);
    }

    // ---------------- Bağlanma ----------------

    private async Task KimlikleBaglanAsync()
    {
        // The ID keeps only its digits.
        var id = Rakam(txtKimlik.Text);
        var sifre = (txtSifre.Text ?? "").Trim();
        // A password made of digits and spaces loses its spaces ("12 34" becomes "1234"); any
        // other password is used trimmed, as typed.
        if (Rakam(sifre).Length > 0 && Rakam(sifre).Length == sifre.Replace(" ", "").Length) sifre = Rakam(sifre);
        if (id.Length == 0) { Flash("Uzak bilgisayarın kimliğini girin."); txtKimlik.Focus(); return; }
        // Connecting to this machine's own ID is refused.
        if (AyniCihazKimligi(id, App.Ayar.DeviceId)) { Flash("Bu, bu bilgisayarın kendi kimliği."); return; }
        if (sifre.Length == 0) { Flash("Uzak bilgisayarın erişim şifresini girin."); txtSifre.Focus(); return; }
        // For a manual connect the ID also serves as the name.
        await BaglanAsync(id, id, sifre, elle: true);
    }

    /// <summary>Listeden: çevrimdışıysa bildirir; hesapta kayıtlı şifre varsa onunla, yoksa şifre kutusuna yönlendirir.</summary>
    private async Task SatirdanBaglanAsync(CihazSatir satir)
    {
        // Offline is judged by the row's state when it was built.
        if (!satir.Online) { Flash(satir.Ad + " çevrimdışı."); return; }
        string? sifre = null;
        // Members try a password saved with the account; guests go straight to the boxes.
        if (!string.IsNullOrEmpty(_token)) sifre = await App.Uye.GetConnPasswordAsync(_token, satir.DeviceId);
        // With no saved password, the boxes are filled for a manual entry: the grouped ID goes in,
        // the password box is cleared and focused.
        if (string.IsNullOrEmpty(sifre))
        {
            txtKimlik.Text = GrupRakam(satir.DeviceId);
            txtSifre.Text = "";
            txtSifre.Focus();
            Flash(satir.Ad + " için erişim şifresini girin.");
            return;
        }
        await BaglanAsync(satir.DeviceId, satir.Ad, sifre, elle: false);
    }

    private async Task BaglanAsync(string id, string ad, string sifre, bool elle)
    {
        // Normalised to digits so it matches the keys of _hizSiniri and _cevrimici.
        id = Rakam(id);
        // While a rate limit is running, only the countdown is shown and no request is sent.
        if (HizSiniriKalan(id) > 0) { HizSiniriniGoster(id); return; }
        // A connect already under way (start-up or the 5 s retry) is waited for, up to 5 s.
        for (int i = 0; i < 50 && _baglaniyor; i++) await Task.Delay(100);
        // Connects if still needed; if that fails the user is told and the timer keeps retrying.
        if (_motor is not { IsConnected: true }) await SunucuyaBaglanAsync();
        if (_motor is not { IsConnected: true } m) { Flash("Sunucuya bağlı değil; yeniden deneniyor…"); return; }
        // The SRP flag comes from the hub's device entry, and is false when the device is not
        // listed.
        bool srp = _cevrimici.TryGetValue(id, out var d) && d.SupportsSrp;
        // Srp is recorded only for manual connects, although the request itself is sent with the
        // hub's flag.
        var b = new BekleyenBaglanti(id, ad, sifre, elle, elle && srp);
        // Set before the request is sent, so BaglanmaSonucu can match the answer.
        _bekleyen = b;
        Flash(EtiketBul(id, ad) + " · bağlanıyor…");
        try { await m.ConnectToDeviceAsync(id, sifre, elle, srp, false); }
        catch (Exception ex)
        {
            _bekleyen = null;
            Flash(ex.Message);
            return;
        }
        // The hub answers within 15 s; this only clears a request whose answer never came.
        DispatcherTimer.RunOnce(() =>
        {
            // Uses record equality: the request is cleared only if the pending one still has the
            // same values.
            if (_bekleyen != b) return;
            _bekleyen = null;
            Flash("Bağlantı isteği yanıtsız kaldı.");
        }, TimeSpan.FromSeconds(30));
    }

    private void BaglanmaSonucu(KonsolMotor m, ConnectResultMessage r)
    {
        // A result from a replaced engine is ignored.
        if (!ReferenceEquals(m, _motor)) return;
        var b = _bekleyen;
        // A result is this window's only when its target's digits match the pending ID.
        bool bizim = b != null && Rakam(r.TargetDeviceId) == b.Id;
        // A tab waiting to reconnect takes the result of its own request.
        if (!bizim && UzakPencere.YenidenBaglanmaSonucu(r)) return;
        if (b == null || !bizim)
        {
            // An unclaimed successful session is closed with "duplicate-reconnect" rather than
            // left open without a window.
            if (r.Ok && Guid.TryParse(r.SessionId, out var sapan)) _ = m.CloseSessionAsync(sapan, "duplicate-reconnect");
            return;
        }
        // From here on the pending request has its answer.
        _bekleyen = null;
        if (r.Ok && Guid.TryParse(r.SessionId, out var sid))
        {
            // Success clears any rate limit, records the device in history under its label, saves
            // the password to the account (members only, fire-and-forget), and then opens the
            // remote window.
            _hizSiniri.Remove(b.Id);
            var ad = EtiketBul(b.Id, b.Ad);
            App.Ayar.GecmisEkle(b.Id, ad);
            if (!string.IsNullOrEmpty(_token)) _ = App.Uye.SaveConnPasswordAsync(_token, b.Id, b.Sifre);
            // Only a manual connect clears the password box.
            if (b.Elle) txtSifre.Text = "";
            UzakPencere.OturumAc(m, sid, b.Id, b.Sifre, ad, b.Srp, BaglantiGorunenAdi());
            AgaciKur();
            Flash(ad + " · bağlandı.");
            return;
        }
        var etiket = EtiketBul(b.Id, b.Ad);
        switch (r.Reason)
        {
            case "rate-limited":
                // The retry-after seconds become an end time in TickCount64 ms, with 150 s when
                // the server sends none: 90 s gives now + 90 000.
                _hizSiniri[b.Id] = Environment.TickCount64 + (r.RetryAfterSeconds ?? 150) * 1000L;
                _hizSayaci.Start();
                AgaciKur();
                HizSiniriniGoster(b.Id);
                break;
            case "wrong-password":
                // No password dialog on the Mac: the ID stays, the password box is cleared for a new try.
                txtKimlik.Text = GrupRakam(b.Id);
                txtSifre.Text = "";
                txtSifre.Focus();
                Flash(etiket + " · şifre hatalı; yeniden girin.");
                break;
            case "offline":
                // Removed from the online set so the row turns offline at once.
                _cevrimici.Remove(b.Id);
                AgaciKur();
                Flash(etiket + " çevrimdışı.");
                break;
            case "timeout":
                Flash(etiket + " yanıt vermedi (zaman aşımı).");
                break;
            default:
                Flash(etiket + " · bağlanılamadı: " + NedenMetni(r.Reason));
                break;
        }
    }

    /// <summary>
    /// Codes not listed here are shown as they are; null gives a generic text.
    /// </summary>
    private static string NedenMetni(string? neden) => neden switch
    {
        "rejected" => "uzak kullanıcı reddetti",
        "unattended-disabled" => "gözetimsiz erişim kapalı",
        "not-authorized" => "yetki yok",
        "srp-m2-mismatch" => "sunucu kimliği doğrulanamadı",
        "trial-expired" => "deneme süresi doldu",
        "trial-channel" or "license-channel" => "lisans kanal sınırı",
        _ => neden ?? "bilinmeyen hata"
    };

    // ---------------- Hız sınırı geri sayımı ----------------

    private int HizSiniriKalan(string id) =>
        _hizSiniri.TryGetValue(Rakam(id), out var bitis) ? (int)Math.Max(0, Math.Ceiling((bitis - Environment.TickCount64) / 1000.0)) : 0;

    /// <summary>
    /// Formats seconds as m:ss, so 125 gives "2:05".
    /// </summary>
    private static string DakikaSaniye(int sn) => $"{sn / 60}:{sn % 60:00}";

    /// <summary>Satırın hız sınırı notu; sınır yoksa boş.</summary>
    private string HizSiniriMetni(string id) =>
        HizSiniriKalan(id) is > 0 and var sn ? "⏳ Çok fazla deneme · " + DakikaSaniye(sn) + " sonra yeniden deneyin" : "";

    /// <summary>Her saniye: satırlardaki ve durum satırındaki geri sayım; süresi bitenler silinir.</summary>
    private void HizSiniriniGoster(string? id = null)
    {
        // Expired limits are removed first, then each visible row's bound note is updated.
        foreach (var k in _hizSiniri.Where(kv => kv.Value <= Environment.TickCount64).Select(kv => kv.Key).ToList())
            _hizSiniri.Remove(k);
        foreach (var satir in lstCihaz.Items.OfType<CihazSatir>())
            satir.RateLimitText = HizSiniriMetni(satir.DeviceId);
        // Shows the given ID, else the typed ID if it is limited, else any limited ID.
        var goster = id ?? (_hizSiniri.ContainsKey(Rakam(txtKimlik.Text)) ? Rakam(txtKimlik.Text) : _hizSiniri.Keys.FirstOrDefault());
        if (goster != null && HizSiniriKalan(goster) is > 0 and var kalan)
        {
            lblDurum.Text = GrupRakam(goster) + " · çok fazla deneme, " + DakikaSaniye(kalan) + " sonra yeniden deneyin";
            lblDurum.IsVisible = true;
        }
        else if (lblDurum.Text?.Contains("çok fazla deneme") == true) lblDurum.IsVisible = false;
        // The timer stops itself once no limits remain.
        if (_hizSiniri.Count == 0) _hizSayaci.Stop();
    }

    // ---------------- Lisans / paket ----------------

    /// <summary>Misafirde lisans sunucusunun deneme durumu, üyede paket durumu.</summary>
    private async Task LisansEtiketiAsync()
    {
        if (string.IsNullOrEmpty(_token))
        {
            var l = await App.Lisans.StatusAsync(App.Ayar.DeviceId);
            // If a login happened during the call, the guest result is dropped.
            if (!string.IsNullOrEmpty(_token)) return;
            // "LISANSLI" shows the optional end date; a negative remaining time shows a plain
            // trial label; an active trial shows whole minutes left (299 s gives 4); otherwise the
            // server message or a default text.
            lblLisans.Text = l.Tur == "LISANSLI"
                ? "✅ Lisanslı" + (l.BitisUtc is { } b ? " · " + b.ToLocalTime().ToString("dd.MM.yyyy") + " tarihine kadar" : "")
                : l.KalanSaniye < 0 ? "🎫 Deneme sürümü"
                : l.Aktif ? "🎫 Deneme · " + l.KalanSaniye / 60 + " dk kaldı"
                : "⛔ " + (string.IsNullOrWhiteSpace(l.Mesaj) ? "Deneme süresi doldu." : l.Mesaj);
            return;
        }
        var p = await App.Uye.GetPackageStatusAsync(_token);
        // If a logout happened during the call, the member result is dropped; a null seat count
        // shows as 0.
        if (string.IsNullOrEmpty(_token)) return;
        lblLisans.Text = p is { Active: true }
            ? "✅ Paket etkin · " + p.UsedSeats + "/" + (p.Seats ?? 0) + " cihaz" + (p.ExpiresUtc is { } e ? " · " + e.ToLocalTime().ToString("dd.MM.yyyy") + " tarihine kadar" : "")
            : "⛔ Etkin paket yok · Paket satın alın";
    }
}
