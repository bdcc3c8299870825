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

namespace RentaZa.Mac;

public partial class AnaPencere : Window
{
    private static readonly IBrush Yesil = Renk("#22C55E");
    private static readonly IBrush Kirmizi = Renk("#EF4444");
    private static readonly IBrush Gri = Renk("#64748B");

    /// <summary>"Her açılışta PIN yenile" süreç başına bir kez uygulanır (yeni pencere açılsa da).</summary>
    private static bool _pinYenilendi;

    private readonly TalepIstemci _talep = new();
    private readonly DispatcherTimer _zamanlayici = new() { Interval = TimeSpan.FromSeconds(5) };
    private string? _email, _ad, _token;
    private KonsolMotor? _motor;
    private bool _baglaniyor;
    private MacMasaustu? _masaustu;
    private MacAjan? _ajan;
    private bool _servisCalisiyor, _kendiCevrimici;
    private MacGuncellemeManifest? _guncelleme;
    private int _tikSayaci;
    private bool _kapanisOnaylandi;

    public AnaPencere(string? email, string? ad, string? token)
    {
        InitializeComponent();
        _email = email;
        _ad = ad;
        _token = token;
        if (App.Ayar.RenewPinOnStartup && !_pinYenilendi)
        {
            _pinYenilendi = true;
            App.Ayar.SifreYenile();
        }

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
        bdrSabitSifreIpucu.PointerPressed += async (_, _) => await MenuAcAsync(App.Ayar.SabitSifreVar ? 2 : 1);
        bdrUyeKart.PointerPressed += async (_, _) => await GirisCikisAsync();
        btnCikis.Click += async (_, _) => await GirisCikisAsync();
        btnBannerGiris.Click += async (_, _) => await GirisAsync("Son bağlantılarınızı gruplara kaydetmek için giriş yapın");
        btnBosGiris.Click += async (_, _) => await GirisAsync("Kayıtlı cihaz ağacınız için giriş yapın");
        btnMenu.Click += async (_, _) => await MenuAcAsync(0);
        btnTalep.Click += async (_, _) => await DestekAcAsync();
        btnGuncelle.Click += async (_, _) => await GuncellemeUygulaAsync();
        chkSekme.IsChecked = App.Ayar.MergeConnectionsInTabs;
        chkSekme.IsCheckedChanged += (_, _) =>
        {
            App.Ayar.MergeConnectionsInTabs = chkSekme.IsChecked ?? false;
            App.Ayar.Kaydet();
        };

        AjaniBaslat();
        KimligiYenile();
        UyeKartiniYenile();

        MacGuncelleme.Durum += OnGuncelleDurum;
        _zamanlayici.Tick += async (_, _) => await ZamanlayiciAsync();
        Opened += async (_, _) =>
        {
            _zamanlayici.Start();
            await UyeDogrulaAsync();
            await SunucuyaBaglanAsync();
            await GuncellemeDenetleAsync();
            await DestekRozetiAsync();
        };
        Closing += OnClosing;
        Closed += OnClosed;
    }

    /// <summary>Kimliği görüntü için üçlü gruplar: "384416368" → "384 416 368". Boşluk ve tire atılır.</summary>
    public static string GrupRakam(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";
        var d = s.Replace(" ", "").Replace("-", "");
        return string.Join(" ", Enumerable.Range(0, (d.Length + 2) / 3).Select(i => d.Substring(i * 3, Math.Min(3, d.Length - i * 3))));
    }

    private static bool AyniCihazKimligi(string? a, string? b) =>
        string.Equals(a?.Replace(" ", ""), b?.Replace(" ", ""), StringComparison.OrdinalIgnoreCase);

    // ---------------- Bu Mac: kimlik, şifre, ajan ----------------

    /// <summary>
    /// launchd servisi çalışıyorsa gelen bağlantıları o karşılar; yoksa ajan bu süreçte çalışır ve
    /// gelen oturumları kapsüle bildirir.
    /// </summary>
    private void AjaniBaslat()
    {
        _servisCalisiyor = ArkaPlanServis.DurumSorgula().calisiyor;
        if (_servisCalisiyor || _ajan != null) return;
        _masaustu ??= new MacMasaustu(new GelenOturumKapsulu(() => _ = _ajan?.TumOturumlariKapatAsync()));
        _ajan = new MacAjan(App.Ayar, _masaustu);
        _ajan.DurumDegisti += () => Dispatcher.UIThread.Post(KimligiYenile);
        _ajan.Baslat();
    }

    private void KimligiYenile()
    {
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
        if (Clipboard == null) return;
        await Clipboard.SetTextAsync(metin);
        Flash(bildirim);
    }

    private void Flash(string metin)
    {
        lblDurum.Text = metin;
        lblDurum.IsVisible = true;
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
            AjaniBaslat();
            KimligiYenile();
        }
        if (_motor is not { IsConnected: true }) await SunucuyaBaglanAsync();
        if (++_tikSayaci % 4 == 0) await DestekRozetiAsync();
    }

    // ---------------- Sunucu (konsol motoru) ----------------

    private string BaglantiGorunenAdi() => string.IsNullOrWhiteSpace(_ad) ? Environment.MachineName : _ad!;

    /// <summary>Bağlı değilse yeni bir motorla bağlanır; başarısızlıkta zamanlayıcı 5 sn sonra yeniden dener.</summary>
    private async Task SunucuyaBaglanAsync()
    {
        if (_baglaniyor || _motor is { IsConnected: true }) return;
        _baglaniyor = true;
        try
        {
            if (_motor != null) await _motor.DisposeAsync();
            var m = new KonsolMotor();
            _motor = m;
            m.DeviceListReceived += l => Dispatcher.UIThread.Post(() =>
            {
                _kendiCevrimici = l.Any(d => d.Online && AyniCihazKimligi(d.DeviceId, App.Ayar.DeviceId));
                KimligiYenile();
            });
            m.PresenceChanged += p => Dispatcher.UIThread.Post(() =>
            {
                if (!AyniCihazKimligi(p.DeviceId, App.Ayar.DeviceId)) return;
                _kendiCevrimici = p.Online;
                KimligiYenile();
            });
            m.ServerError += (kod, metin) => Dispatcher.UIThread.Post(async () => await SunucuHatasiAsync(kod, metin));
            m.Disconnected += _ => Dispatcher.UIThread.Post(() =>
            {
                _kendiCevrimici = false;
                KimligiYenile();
            });
            await m.ConnectAsync(KonsolMotor.VarsayilanSunucu, BaglantiGorunenAdi(), myDeviceId: App.Ayar.DeviceId, memberToken: _token);
            await m.RequestDeviceListAsync();
        }
        catch { }
        finally { _baglaniyor = false; }
    }

    private async Task SunucuHatasiAsync(string kod, string metin)
    {
        if (kod == "account-removed")
        {
            CikisYap();
            Flash("Hesabınız kaldırıldı; oturum kapatıldı.");
        }
        else if (kod == "license-login-replaced") Flash("Hesabınızla başka bir cihazda oturum açıldı.");
        else if (!string.IsNullOrWhiteSpace(metin)) Flash(metin);
        await Task.CompletedTask;
    }

    // ---------------- Üyelik ----------------

    /// <summary>Kayıtlı anahtar doğrulanır; sunucu geçersiz derse hesap bu cihazdan silinir.</summary>
    private async Task UyeDogrulaAsync()
    {
        if (string.IsNullOrEmpty(_token)) return;
        var (me, ok) = await App.Uye.MeAsync(_token);
        if (ok && me is { Ok: true })
        {
            _email = me.Email;
            _ad = (me.Ad + " " + me.Soyad).Trim();
        }
        else if (ok) CikisYap();
        UyeKartiniYenile();
    }

    private void UyeKartiniYenile()
    {
        bool uye = !string.IsNullOrEmpty(_token);
        lblBaslik.Text = uye ? (string.IsNullOrWhiteSpace(_ad) ? _email : _ad) : "Üye Girişi Yap";
        lblAlt.Text = uye ? (_email + " · Çıkış için tıklayın") : "Hesap bağlı değil · Tıklayın";
        dotUye.Background = uye ? Yesil : Gri;
        btnCikis.Content = uye ? "Çıkış" : "Giriş Yap";
        bdrGirisBosDurum.IsVisible = !uye;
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
        var r = await new GirisPencere(true, altBilgi).ShowDialog<UyeGirisSonuc?>(this);
        if (r == null || string.IsNullOrEmpty(r.Token)) return false;
        // The e-mail verification path hands the result back without saving it.
        if (App.Ayar.MemberToken != r.Token) App.Ayar.UyeYaz(r.Email, r.Ad, r.Token);
        App.Lisans.UyeToken = r.Token;
        _email = r.Email;
        _ad = r.Ad;
        _token = r.Token;
        UyeKartiniYenile();
        await DestekRozetiAsync();
        return true;
    }

    private void CikisYap()
    {
        App.Ayar.UyeSil();
        App.Lisans.UyeToken = null;
        _email = _ad = _token = null;
        lstCihaz.Items.Clear();
        lstCihaz.IsVisible = false;
        bdrMenuRozet.IsVisible = false;
        UyeKartiniYenile();
    }

    private async Task<bool> OnayAsync(string metin)
    {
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
        var p = new AyarlarPencere(App.Ayar, _ad ?? "", _email ?? "", lblLisans.Text ?? "",
            GirisCikisAsync, GuncellemeDenetleMetinAsync, sekme);
        await p.ShowDialog(this);
        if (p.DegisiklikYapildi)
        {
            KimligiYenile();
            chkSekme.IsChecked = App.Ayar.MergeConnectionsInTabs;
        }
        if (p.DestekIstendi) await DestekAcAsync();
    }

    /// <summary>Talep oluşturmak üyelik ister; üye değilse önce giriş sorulur.</summary>
    private async Task DestekAcAsync()
    {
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
            var talepler = await _talep.ListeleAsync(App.Ayar.DeviceId, _token);
            bdrMenuRozet.IsVisible = talepler.Sum(t => t.OkunmamisDestek) > 0;
        }
        catch { }
    }

    private void OnGuncelleDurum(string s) => Dispatcher.UIThread.Post(() => Flash(s));

    private async Task GuncellemeDenetleAsync()
    {
        if (MacGuncelleme.HataAl() is { } hata) Flash(hata);
        _guncelleme = await MacGuncelleme.KontrolAsync();
        btnGuncelle.IsVisible = _guncelleme != null;
        if (_guncelleme != null) ToolTip.SetTip(btnGuncelle, "Yeni sürümü indir ve uygula (" + _guncelleme.Version + ")");
    }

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
        if (_guncelleme is not { } m) return;
        btnGuncelle.IsEnabled = false;
        Flash("Güncelleme indiriliyor…");
        if (await MacGuncelleme.IndirHazirlaAsync(m) && MacGuncelleme.UygulamayiBaslat(m))
            Environment.Exit(0);
        Flash("Güncelleme uygulanamadı.");
        btnGuncelle.IsEnabled = true;
    }

    // ---------------- Cihaz satırı ----------------

    private Control CihazSatirSablonu(CihazSatir satir)
    {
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
        var limit = new TextBlock { Foreground = Renk("#FBBF24"), FontSize = 11.5, TextWrapping = TextWrapping.Wrap };
        // Only the rate-limit text changes on a live row, so only it is bound.
        limit.Bind(TextBlock.TextProperty, new Binding(nameof(CihazSatir.RateLimitText)) { Source = satir });
        limit.Bind(Visual.IsVisibleProperty, new Binding(nameof(CihazSatir.HasRateLimit)) { Source = satir });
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
        if (satir.CanAddToGroup)
        {
            var ekle = new Button { Content = "＋", Tag = satir, FontSize = 12, Padding = new Thickness(8, 2) };
            ToolTip.SetTip(ekle, "Bu bilgisayarı mevcut veya yeni bir gruba kaydet");
            ekle.Click += OnSatirGrubaEkleClick;
            sag.Children.Add(ekle);
        }
        if (satir.IsUnsavedRecent)
        {
            var sil = new Button { Content = "✕", Tag = satir, FontSize = 11, Padding = new Thickness(8, 2) };
            ToolTip.SetTip(sil, "Son bağlantılardan kaldır");
            sil.Click += OnSatirGecmisSilClick;
            sag.Children.Add(sil);
        }
        return new Border
        {
            Padding = new Thickness(10, 8),
            Child = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Children = { nokta, orta, sag } }
        };
    }

    private async void OnSatirGrubaEkleClick(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.Tag is not CihazSatir satir) return;
        if (string.IsNullOrEmpty(_token) && !await GirisAsync("Gruba eklemek için üye girişi yapın")) return;
        var gruplar = (await App.Uye.GetConnectionsAsync(_token!)).Groups
            .Select(g => g.Name ?? "").Where(n => n.Length > 0).ToList();
        var r = await new GrubaEklePencere(gruplar, satir.DeviceId, satir.Ad).ShowDialog<GrubaEkleSonuc?>(this);
        if (r == null) return;
        var (ok, hata, mesaj) = await App.Uye.AddConnectionToGroupAsync(_token!, r.GrupAdi, satir.DeviceId, r.Etiket);
        Flash(ok ? "\"" + r.GrupAdi + "\" grubuna eklendi." : mesaj ?? hata ?? "Gruba eklenemedi.");
    }

    private void OnSatirGecmisSilClick(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.Tag is not CihazSatir satir) return;
        App.Ayar.GecmisCikar(satir.DeviceId);
        lstCihaz.Items.Remove(satir);
    }

    // ---------------- Kapanış ----------------

    private async void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        var gelen = _ajan?.GelenOturumAdlari ?? Array.Empty<string>();
        if (_kapanisOnaylandi || gelen.Count == 0) return;
        e.Cancel = true;
        if (!await OnayAsync("Bu Mac'e bağlı uzak oturumlar var (" + string.Join(", ", gelen) + "). Kapatılırsa bağlantılar kesilir. Çıkılsın mı?")) return;
        _kapanisOnaylandi = true;
        Close();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        _zamanlayici.Stop();
        MacGuncelleme.Durum -= OnGuncelleDurum;
        _ajan?.Dispose();
        _masaustu?.Dispose();
        if (_motor != null) _ = _motor.DisposeAsync().AsTask();
    }
}
