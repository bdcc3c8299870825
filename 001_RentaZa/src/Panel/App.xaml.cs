using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using RentaZa.Agent;
using RentaZa.Agent.Desktop;
using RentaZa.Agent.Service;
using RentaZa.Client;

namespace RentaZa.Panel;

/// <summary>
/// Panel'in açılışı. Güncelleme uygulayıcısı kipleri (--apply-update, --apply-service-update) pencere
/// açmadan çalışıp çıkar; --uninstall kaldırır. Normal açılışta ayarlar ve dil yüklenir, yarım kalmış
/// güncelleme temizlenir, kullanım koşulları onaylatılır, hizmet kurulu değilse ajan bu süreçte başlar
/// ve ilk pencere MainWindow'dur (giriş onun içinden açılır).
/// </summary>
public partial class App : Application
{
    public static AgentConfig Config { get; private set; } = null!;

    /// <summary>Süreç içi ajan; hizmet (RentaZaAgent) kuruluysa gelen bağlantıları o karşılar ve bu null kalır.</summary>
    public static MacAjan? Agent { get; private set; }

    public static string? MemberToken { get; set; }
    public static string? MemberEmail { get; set; }
    public static string? MemberName { get; set; }

    /// <summary>"otorite:" adresiyle açılışta verilen cihaz ID'si; MainWindow yüklenince bağlanır ve siler.</summary>
    public static string? AcilisOtoriteId { get; set; }

    private static MainWindow? _main;
    private static IncomingBanner? _banner;
    private static IncomingChatWindow? _sohbet;
    private static IReadOnlyList<string> _sonGelenler = Array.Empty<string>();
    private static DispatcherTimer? _seritTazeleyici;
    private static Mutex? _tekPanel;
    private static EventWaitHandle? _istekSinyali;
    private static int _kurulumBozukUyarildi;
    private bool _sayacArtti;
    private (bool Kurulu, bool Calisiyor)? _sonServisDurumu;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var a = e.Args;

        // Uygulayıcılar stage klasöründeki exe'den (hizmette SYSTEM olarak) çalışır: ayar okunmaz, pencere açılmaz.
        if (ArgSirasi(a, "--apply-update") is int u && u + 1 < a.Length)
        {
            int.TryParse(u + 2 < a.Length ? a[u + 2] : "", out var eskiPid);
            UpdateService.RunApplyUpdate(a[u + 1], eskiPid, ArgSirasi(a, "--elevated") is not null, ArgDegeri(a, "--expect"));
            Shutdown();
            return;
        }
        if (ArgSirasi(a, "--apply-service-update") is int s && s + 1 < a.Length)
        {
            uint.TryParse(ArgDegeri(a, "--reopen-session"), out var oturum);
            UpdateService.RunApplyServiceUpdate(a[s + 1], ArgDegeri(a, "--expect"), ArgSirasi(a, "--force-now") is not null, oturum);
            Shutdown();
            return;
        }

        Config = AgentConfig.Load();
        Loc.SetLanguage(Config.Language ?? Loc.DetectSystem());

        if (ArgSirasi(a, "--uninstall") is not null)
        {
            // Sessiz kaldırmada ayarlar kalır; elle kaldırmada kullanıcıya sorulur. Kaldir süreci kendisi bitirir.
            var cevap = ArgSirasi(a, "--quiet") is not null
                ? MessageBoxResult.No
                : MessageBox.Show(Loc.T("Uninstall_Ask"), "RentaZa", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (cevap != MessageBoxResult.Cancel) KaldirmaServisi.Kaldir(cevap == MessageBoxResult.Yes);
            Shutdown();
            return;
        }

        var otorite = a.FirstOrDefault(x => x.StartsWith("otorite:", StringComparison.OrdinalIgnoreCase));
        if (otorite is not null) AcilisOtoriteId = Uri.UnescapeDataString(otorite["otorite:".Length..]).Trim('/', ' ');

        // Kullanıcı oturumunda tek Panel: ikinci açılış "otorite:" ID'sini köprü isteği olarak bırakır,
        // çalışan Panel'i uyarır ve çıkar; çalışan isteği OtoriteBaglanIste ile alır.
        _tekPanel = new Mutex(true, @"Local\RentaZa.Panel", out var ilkPanel);
        _istekSinyali = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\RentaZa.Panel.Istek");
        if (!ilkPanel)
        {
            if (!string.IsNullOrEmpty(AcilisOtoriteId)) try { OtoriteKopru.IstekYaz(AcilisOtoriteId); } catch { }
            _istekSinyali.Set();
            Shutdown();
            return;
        }

        var guncellendi = ArgSirasi(a, "--updated") is not null;
        if (guncellendi) UpdateService.CleanupAfterUpdate();
        else UpdateService.RecoverIfNeeded();
        var hataNotu = UpdateService.TakePendingError();

        if (Config.AcceptedTermsVersion != TermsText.Surum)
        {
            if (!TermsWindow.OnayIste()) { Shutdown(); return; }
            Config.AcceptedTermsVersion = TermsText.Surum;
            Config.Save();
        }

        // Çökme sayacı: temiz kapanış (OnExit) sıfırlar. Üst üste iki kirli kapanıştan sonra GPU güvenli kipe
        // geçer (donanımsal kodlama ve masaüstü çoğaltma kapalı); yalnız Ayarlar bunu geri alır.
        if (Config.UncleanShutdownCount >= 2) Config.GpuSafeMode = true;
        Config.UncleanShutdownCount++;
        Config.Save();
        _sayacArtti = true;
        RentaZa.Media.VideoEncoderFactory.DisableHardware = Config.DisableHardwareEncoding || Config.GpuSafeMode;
        LocalDesktopChannel.DisableDesktopDuplication = Config.GpuSafeMode || Config.DesktopDuplicationBlack;

        KaldirmaServisi.KaydiTazele();

        // Geçici erişim şifresi her açılışta yenilenir (Mac'teki gibi aynı ayarla); ajan yenisiyle başlar.
        if (Config.Ayar.RenewPinOnStartup) Config.RegeneratePassword();

        // MainWindow ajanı kurucusunda okur, bu yüzden ajan pencereden önce başlar.
        if (!ServiceControl.IsInstalled()) AjaniBaslat();

        var main = _main = new MainWindow();
        MainWindow = main;
        var d = Dispatcher;
        ThreadPool.RegisterWaitForSingleObject(_istekSinyali, (_, _) => d.BeginInvoke(() => _main?.OtoriteBaglanIste()), null, Timeout.Infinite, false);
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        main.Loaded += async (_, _) =>
        {
            if (guncellendi) Bildirim.Basari(main, Loc.T("Upd_Done", AppBuild.Version), 5000);
            if (hataNotu is not null) Bildirim.Uyari(main, hataNotu, 12000);
            await Task.Delay(TimeSpan.FromSeconds(10));
            if (await UpdateService.CheckAsync() is { } m) Bildirim.Bilgi(main, Loc.T("Upd_Available", m.Version), 8000);
        };
        main.Show();

        // Hizmet güncellemesi açık konsolların kapanmasını bekler (en çok 20 sn, saniyede bir bakar).
        var bekliyor = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        bekliyor.Tick += (_, _) =>
        {
            if (!GuncellemeKoordinasyon.Bekliyor) return;
            bekliyor.Stop();
            UpdateService.Log("Güncelleme bekliyor işareti görüldü → konsol kapanıyor.");
            Shutdown();
        };
        bekliyor.Start();

        var servis = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        servis.Tick += async (_, _) => await ServisDurumunuBildirAsync();
        servis.Start();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        AjaniDurdur();
        if (_sayacArtti)
        {
            Config.UncleanShutdownCount = 0;
            try { Config.Save(); } catch { }
        }
        base.OnExit(e);
    }

    private static int? ArgSirasi(string[] a, string ad)
    {
        var i = Array.FindIndex(a, x => string.Equals(x, ad, StringComparison.OrdinalIgnoreCase));
        return i < 0 ? null : i;
    }

    private static string? ArgDegeri(string[] a, string ad)
        => ArgSirasi(a, ad) is int i && i + 1 < a.Length ? a[i + 1] : null;

    // ---------- Süreç içi ajan ----------

    private static void AjaniBaslat()
    {
        var ajan = Agent = new MacAjan(Config.Ayar, viewer => new LocalDesktopChannel(Config, viewer), AppBuild.Version);
        var d = Current.Dispatcher;
        // Olaylar arka plan iş parçacıklarında gelir. MainWindow ilk ajanın durumunu kendisi dinler;
        // sonradan başlayan ajanınkini buradan alır.
        ajan.DurumDegisti += online => d.BeginInvoke(() => _main?.BuBilgisayarDurumu(online));
        ajan.GelenOturumlarDegisti += adlar =>
        {
            GuncellemeKoordinasyon.OturumlariYaz(adlar);
            d.BeginInvoke(() => GelenOturumlariGoster(adlar));
        };
        ajan.SohbetGeldi += (oturum, kimden, metin) => d.BeginInvoke(() => SohbetPenceresi().MesajGeldi(oturum, kimden, metin));
        ajan.SohbetAcIstendi += () => d.BeginInvoke(() => { var w = SohbetPenceresi(); w.Show(); w.Activate(); });
        ajan.Baslat();
    }

    /// <summary>Hizmet kurulunca çağrılır: gelen bağlantıları artık hizmet karşılar.</summary>
    public static void StopInProcessAgent()
    {
        if (!AjaniDurdur()) return;
        GelenOturumlariGoster(Array.Empty<string>());
        _main?.BuBilgisayarDurumu(false);
    }

    private static bool AjaniDurdur()
    {
        var ajan = Agent;
        if (ajan is null) return false;
        Agent = null;
        // Dispose hub döngüsünü bekler, döngünün son durum olayı da MainWindow'a Dispatcher.Invoke ile gider:
        // UI iş parçacığı beklemesin diye arka planda.
        _ = Task.Run(ajan.Dispose);
        // Hizmet güncellemesi bu listeye bakıp erteler; kapanırken boşaltılır.
        GuncellemeKoordinasyon.OturumlariYaz(Array.Empty<string>());
        return true;
    }

    private static void GelenOturumlariGoster(IReadOnlyList<string> adlar)
    {
        _main?.SetIncomingSessions(adlar);
        _sohbet?.OturumlarDegisti();
        if (adlar.Count > 0)
        {
            // Her yeni bağlantı dizisi kendi şeridini alır (süre sayacı ve "Kes" düğmesi baştan).
            if (_sonGelenler.Count == 0)
            {
                _banner?.Close();
                _banner = new IncomingBanner();
                // SetNames şeridi 4 sn sonra gizler: oturum sürdükçe adlar yeniden verilir.
                _seritTazeleyici ??= new DispatcherTimer(TimeSpan.FromSeconds(2), DispatcherPriority.Normal,
                    (_, _) => _banner?.SetNames(_sonGelenler), Current.Dispatcher);
                _seritTazeleyici.Start();
            }
            _sonGelenler = adlar;
            _banner!.SetNames(adlar);
            if (!_banner.IsVisible) _banner.Show();
        }
        else if (_sonGelenler.Count > 0)
        {
            _seritTazeleyici?.Stop();
            _banner?.ShowEnded(_sonGelenler);
            _sonGelenler = Array.Empty<string>();
            _sohbet?.Close();
        }
    }

    private static IncomingChatWindow SohbetPenceresi()
    {
        if (_sohbet is null)
        {
            _sohbet = new IncomingChatWindow();
            _sohbet.Closed += (_, _) => _sohbet = null;
        }
        return _sohbet;
    }

    // ---------- Hizmet ve kimlik durumu ----------

    private async Task ServisDurumunuBildirAsync()
    {
        var durum = await Task.Run(() =>
        {
            var kurulu = ServiceControl.IsInstalled();
            return (Kurulu: kurulu, Calisiyor: kurulu && ServiceControl.IsRunning());
        });
        if (_main is null || _sonServisDurumu == durum) return;
        _sonServisDurumu = durum;
        // Hizmet kurulunca gelen bağlantıları o karşılar; kaldırılınca RentaZa açıkken yine bu süreç karşılar.
        if (durum.Kurulu) StopInProcessAgent();
        else if (Agent is null) AjaniBaslat();
        _main.ServisDurumunuBildir(durum.Kurulu, durum.Calisiyor);
        _main.KimligiYenile();
    }

    // ---------- Güncelleme, yeniden başlatma ----------

    /// <summary>Ayarlar › Güncellemeleri Denetle: denetler, indirip hazırlar, hizmete devreder ya da uygulayıcıyı başlatır ve kapanır.</summary>
    public static async Task CheckForUpdatesManuallyAsync(Action<string> status)
    {
        var (durum, m) = await UpdateService.CheckManualAsync();
        if (durum == UpdateService.ManualCheck.Unreachable) { status(Loc.T("Upd_Unreachable")); return; }
        if (durum != UpdateService.ManualCheck.Available || m is null) { status(Loc.T("Upd_UpToDate", AppBuild.Version)); return; }

        // İlerleme arka planda ve her parçada gelir; yalnız değişen metin UI'a taşınır.
        var d = Current.Dispatcher;
        string? son = null;
        var hazir = await UpdateService.DownloadAndStageAsync(m, (_, metin) =>
        {
            if (metin == son) return;
            son = metin;
            d.BeginInvoke(() => status(metin));
        });
        if (!hazir) { status(Loc.T("Upd_Failed")); return; }

        status(Loc.T("Upd_Applying"));
        try
        {
            if (!await UpdateService.TryHandoffToServiceAsync(m.Version)) UpdateService.LaunchApply(m.Version);
        }
        catch (Exception ex)
        {
            UpdateService.Log("Uygulayıcı başlatılamadı: " + ex.Message);
            status(Loc.T("Upd_Failed"));
            return;
        }
        Current.Shutdown();
    }

    public static void KendiniYenidenBaslat()
    {
        try
        {
            // Yeni süreç tek Panel kilidini alabilsin.
            _tekPanel?.ReleaseMutex();
            _tekPanel?.Dispose();
            _tekPanel = null;
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true, WorkingDirectory = AppContext.BaseDirectory });
        }
        catch (Exception ex)
        {
            UpdateService.Log("Yeniden başlatılamadı: " + ex.Message);
            return;
        }
        Current.Shutdown();
    }

    /// <summary>Konsol sunucu mesajlarını çözemiyor (dosyalar farklı sürümlerden): bir kez uyarır.</summary>
    public static void KurulumBozukUyar(string detail)
    {
        if (Interlocked.Exchange(ref _kurulumBozukUyarildi, 1) != 0) return;
        UpdateService.Log("Kurulum bozuk uyarısı gösterildi (" + detail + ").");
        if (_main is not null) Bildirim.Hata(_main, Loc.T("Install_Broken"), 15000);
    }
}
