/*
 * Runs the main panel window. It keeps one ConsoleClient connected to the server, tracks which
 * device ids are online, loads the member's groups, devices and shared grants into observable
 * collections bound to the lists, and starts outgoing screen or file sessions. A connect request
 * comes from a row, the manual id box or an authority handoff and goes through StartConnect, which
 * stores the pending target in fields. The client's ConnectResult event later matches the result
 * against that pending state, or against a RemoteWindow waiting to reconnect. The counter
 * _connectAttemptSeq lets any later attempt, timeout or result cancel an earlier attempt that is
 * still awaiting. Timers drive server reconnects, licence heartbeats, support badge polling and
 * rate-limit countdowns, and _baglanKilit lets only one new client be built at a time.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using RentaZa.Agent;
using RentaZa.Agent.Service;
using RentaZa.Core;
using RentaZa.Core.Protocol;
using Microsoft.Win32;

namespace RentaZa.Panel;
public partial class MainWindow : Window
{
    /// <summary>
    /// The current server client. AutoConnectAsync, EnterMemberCoreAsync and SunucuyuAyriAcAsync
    /// replace it, and every event handler wired in WireEvents first checks ReferenceEquals against
    /// this field, so late events from a replaced client are ignored.
    /// </summary>
    private ConsoleClient? _client;
    /// <summary>
    /// Set by StartConnect just before ConnectToDeviceAsync. The ConnectResult handler reads them
    /// to name the window, save the password in config and on the account, and record the device
    /// among the recent connections.
    /// </summary>
    private string? _pendingDeviceName, _pendingDeviceId, _pendingPassword;
    /// <summary>
    /// The row the current attempt came from, or a throwaway ConnVM built for manual and authority
    /// connects. The wrong-password branch needs it to prompt again, and each final outcome of an
    /// attempt sets it back to null.
    /// </summary>
    private ConnVM? _pendingConn;
    /// <summary>
    /// True only between the ConnectToDeviceAsync call and its matching result. When a successful
    /// result arrives while this is false, the handler treats it as stray and closes its session
    /// instead of opening a window.
    /// </summary>
    private bool _userConnectPending;
    /// <summary>
    /// True when the password came from the local store or the account rather than being typed. On
    /// wrong-password the saved copy is then deleted, and StartConnect passes the inverse as the
    /// "entered by hand" flag.
    /// </summary>
    private bool _pendingAutoPw;
    private bool _pendingUsedSrp;
    private readonly List<RemoteWindow> _remotes = new();
    /// <summary>
    /// Environment.TickCount64 value taken at the last power resume. Zero means no resume has been
    /// seen yet, which is why UykuAzOnceMi checks for zero first.
    /// </summary>
    private long _uykuUyandiTick;
    private ConnectIntent _pendingIntent;
    /// <summary>
    /// Set when the server connection failed or dropped. It is cleared again by a successful
    /// connect or by a received device list.
    /// </summary>
    private bool _connFailed;
    private bool _memberLoggedIn;
    private bool _isSubUser;
    private string? _memberToken;
    /// <summary>
    /// Last licence status from the server, refreshed by StatusAsync and by each heartbeat. The
    /// licence chip and the licence wall both read it.
    /// </summary>
    private LicenseStatusResponse? _lic;
    private MembershipClient.PackageStatus? _pkgStatus;
    /// <summary>
    /// Number of open outgoing remote and file windows. When it rises from zero the 60 s meter
    /// timer starts, and when it falls back to zero a final heartbeat is sent.
    /// </summary>
    private int _activeOutgoing;
    private DispatcherTimer? _meterTimer;
    /// <summary>
    /// UTC time of the last heartbeat. BeatAsync sends the seconds elapsed since this moment as the
    /// used time slice.
    /// </summary>
    private DateTime _lastBeatUtc;
    /// <summary>
    /// Guard against re-entry for the modal licence prompts. A modal dialog keeps the dispatcher
    /// pumping, so timer ticks or results arriving meanwhile could otherwise stack a second wall on
    /// top of the first.
    /// </summary>
    private bool _licenseWallOpen;
    private DispatcherTimer? _supportBadgeTimer;
    // Rozet btnMenu'nün şablonunda durur; şablondaki adlara alan üretilmez.
    private Border supportBadge => (Border)btnMenu.Template.FindName("supportBadge", btnMenu);
    /// <summary>
    /// Set once the user confirms closing despite open sessions, so later Closing passes do not ask
    /// again.
    /// </summary>
    private bool _kapatmaOnaylandi;
    /// <summary>
    /// Member response kept from the startup auto-login, so that UyeSonrasiYukle can show the
    /// email-verification prompt after the connection is made.
    /// </summary>
    private AuthResponse? _acilisUye;
    /// <summary>
    /// Count of consecutive server failures. UpdateStates shows the error panel only from the
    /// second failure, so a single drop does not hide the lists at once.
    /// </summary>
    private int _sunucuFailSayisi;
    private DispatcherTimer? _serverReconnectTimer;
    /// <summary>
    /// True while SunucuyaYenidenDeneAsync runs. The 5 s timer, the retry button and StartConnect
    /// all check it, so overlapping reconnects never dispose a client another path is still
    /// connecting.
    /// </summary>
    private bool _serverReconnectBusy;
    private SupportWindow? _support;
    /// <summary>
    /// Makes sure the low-time toast appears once per dip under five minutes. MaybeWarnLowTime
    /// clears it again when the remaining time rises above 300 s.
    /// </summary>
    private bool _lowTimeWarned;
    /// <summary>
    /// Set when the last group save was refused with license-list and the package notice was
    /// already shown. It stops LoadGroupsAsync from saving its merge again and stops the
    /// add-to-group path from showing a second warning.
    /// </summary>
    private bool _lastGroupSaveHandledNotice;
    /// <summary>
    /// How long a Connecting state may last before ResetConnectingStateOnTimeout abandons the
    /// attempt.
    /// </summary>
    private const int ConnectAttemptTimeoutMs = 30000;
    private DispatcherTimer? _liveStateTimer;
    private DispatcherTimer? _connectTimeoutTimer;
    /// <summary>
    /// Each new attempt, timeout and consumed result increments this counter. An awaiting method
    /// compares its captured value after each await and returns quietly when it no longer matches.
    /// </summary>
    private int _connectAttemptSeq;
    /// <summary>
    /// Banner state and label set by SetDeviceLiveState. RefreshConnLiveBanner shows them ahead of
    /// any hovered row.
    /// </summary>
    private ConnLiveState _bannerTransientState;
    private string? _bannerDeviceLabel;
    /// <summary>
    /// Stops a second authority handoff from starting while BaglanOtoriteAsync is still waiting for
    /// the client.
    /// </summary>
    private bool _otoriteBaglaniyor;
    /// <summary>
    /// One permit, taken by AutoConnectAsync and SunucuyuAyriAcAsync, so only one new ConsoleClient
    /// is built and connected at a time. The lock is not re-entrant, so neither method may be
    /// called while the other holds it.
    /// </summary>
    private readonly SemaphoreSlim _baglanKilit = new(1, 1);
    private readonly SupportClient _supportApi = new();
    internal ConsoleClient? AktifIstemci => _client;

    // Cihaz kimlikleri boşluklar atılarak, büyük/küçük harf gözetmeden karşılaştırılır (bkz. CihazIdKarsilastirici).
    internal static bool AyniCihazKimligi(string? a, string? b)
        => CihazIdKarsilastirici.Ornek.Equals(a, b);

    /// <summary>
    /// Lets other windows check whether any remote session window is still open.
    /// </summary>
    public bool HasActiveRemoteWindows => _remotes.Count > 0;
    /// <summary>
    /// True for 60,000 ms after a resume. For example, a resume at tick 1,000,000 gives true at
    /// 1,045,000 and false at 1,061,000. AutoConnectAsync uses it to end sessions instead of
    /// handing them to the new client.
    /// </summary>
    public bool UykuAzOnceMi => _uykuUyandiTick != 0
        && Environment.TickCount64 - _uykuUyandiTick < 60_000;
    /// <summary>
    /// False only for a sub-user whose account has no list of its own. ListeKilitli reads it to
    /// lock editing of groups and devices.
    /// </summary>
    private bool _kendiListesi = true;
    private readonly MembershipClient _api = new();
    private readonly ObservableCollection<GroupVM> _groups = new();
    /// <summary>
    /// Uses the id comparer, so an id written with spaces, such as "123 456 789", matches the same
    /// id written without them.
    /// </summary>
    private readonly HashSet<string> _online = new(CihazIdKarsilastirici.Ornek);
    /// <summary>
    /// Full device records from the last device list, keyed with the same comparer. StartConnect
    /// reads SupportsSrp from here, and ResolveDeviceLabel falls back to DisplayName.
    /// </summary>
    private readonly Dictionary<string, DeviceInfo> _deviceInfo = new(CihazIdKarsilastirici.Ornek);

    private readonly ObservableCollection<ConnVM> _myDevices = new();
    private readonly ObservableCollection<ConnVM> _recentConnections = new();
    private readonly ObservableCollection<GroupVM> _sharedGroups = new();
    private readonly ObservableCollection<ConnVM> _sharedDevices = new();
    private readonly LicenseClient _license = new();

    // Açık dosya oturumları.
    private readonly List<System.Windows.Window> _fileWindows = new();
    /// <summary>
    /// Names of incoming sessions pushed in through SetIncomingSessions. OnClosing lists them in
    /// the close confirmation.
    /// </summary>
    private IReadOnlyList<string> _gelenBaglantilar = Array.Empty<string>();
    /// <summary>Servis yeni çalışmaya başladığında sunucunun cihazı görmesi için beklenen sürenin başlangıcı.</summary>
    private DateTime _servisBeklemeBaslangicUtc = DateTime.UtcNow;
    /// <summary>
    /// Password already grouped for display. ShowAgent shows it only while online and shows dashes
    /// otherwise.
    /// </summary>
    private string _sifreMetni = "";

    /// <summary>
    /// The order matters here: ItemsSource and CollectionChanged hooks are set after
    /// InitializeComponent, the service state is captured before the first
    /// BuBilgisayarDurumunuYenile, and the network work waits for Loaded.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        FlowDirection = Loc.Flow;
        lblVersion.Text = "RentaZa v" + AppBuild.Version;
        lstGroups.ItemsSource = _groups;
        lstMyDevices.ItemsSource = _myDevices;
        lstRecentConnections.ItemsSource = _recentConnections;
        lstSharedGroups.ItemsSource = _sharedGroups;
        lstSharedDevices.ItemsSource = _sharedDevices;
        // Only these three collections trigger UpdateStates on change. The code that fills the
        // shared collections calls UpdateStates itself.
        _groups.CollectionChanged += (_, _) => UpdateStates();
        _myDevices.CollectionChanged += (_, _) => UpdateStates();
        _recentConnections.CollectionChanged += (_, _) => UpdateStates();
        RefreshRecentConnections();
        UpdateStates();
        lblMyId.Text = GroupDigits(App.Config.DeviceId);
        RefreshIdentity();
        // Snapshot of the service state. Starting the wait window now gives a freshly started
        // service six seconds to appear on the server before it is reported as blocked.
        _servisKurulu = ServiceControl.IsInstalled();
        _servisCalisiyor = _servisKurulu && ServiceControl.IsRunning();
        _servisBeklemeBaslangicUtc = DateTime.UtcNow;
        _inProcAgentOnline = App.Agent?.Cevrimici ?? false;
        BuBilgisayarDurumunuYenile();
        if (App.Agent is not null)
            App.Agent.DurumDegisti += online => Dispatcher.Invoke(() => BuBilgisayarDurumu(online));
        Loc.LanguageChanged += OnLanguageChanged;
        SystemEvents.PowerModeChanged += OnGucModu;
        // SystemEvents is static and holds its subscribers, so both static handlers are removed on
        // Closed to let the window be collected.
        Closed += (_, _) =>
        {
            Loc.LanguageChanged -= OnLanguageChanged;
            SystemEvents.PowerModeChanged -= OnGucModu;
        };
        RestoreWindowPlacement();
        Closing += SaveWindowPlacement;
        // Startup order: auto-login first, so App.MemberToken is set before ConnectAsync sends it,
        // then connect, then load member data if the login worked, then licence and support badge,
        // and finally any authority connect request given at launch.
        Loaded += async (_, _) =>
        {
            await TryAutoLoginAsync();
            await AutoConnectAsync();
            if (_memberLoggedIn) await UyeSonrasiYukle(_acilisUye);
            await RefreshLicenseAsync();
            await RefreshSupportBadgeAsync();
            // Polls unread support counts every 20 s for the whole life of the window.
            _supportBadgeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
            _supportBadgeTimer.Tick += async (_, _) => await RefreshSupportBadgeAsync();
            _supportBadgeTimer.Start();
            OtoriteBaglanIste(App.AcilisOtoriteId);
        };
    }

    // ---------- Pencere konumu ----------
    private void RestoreWindowPlacement()
    {
        var cfg = App.Config;
        // Written as !(x > 0), so a null width or height also fails the test, because a lifted
        // comparison with null is false. Nothing is restored then and the XAML defaults stay.
        if (!(cfg.WinWidth > 0) || !(cfg.WinHeight > 0)) return;
        // Saved sizes smaller than the window's minimum are raised to that minimum.
        double genislik = Math.Max(MinWidth, cfg.WinWidth!.Value);
        double yukseklik = Math.Max(MinHeight, cfg.WinHeight!.Value);
        double sol = cfg.WinLeft ?? 0;
        double ust = cfg.WinTop ?? 0;
        double ekranSol = SystemParameters.VirtualScreenLeft;
        double ekranUst = SystemParameters.VirtualScreenTop;
        double ekranGenislik = SystemParameters.VirtualScreenWidth;
        double ekranYukseklik = SystemParameters.VirtualScreenHeight;
        // The saved spot counts as on-screen when at least 80 px of the window overlap the virtual
        // screen horizontally and the top edge sits between 4 px above the screen top and 20 px
        // above its bottom. For example, on a virtual screen spanning 0–1920, left 1900 with width
        // 800 gives 1980 − 80 = 1900 > 0, but 1980 < 1920 is false, so the window opens centred
        // instead.
        bool ekranda = sol + 80 < ekranSol + ekranGenislik && sol + genislik - 80 > ekranSol
                       && ust + 20 < ekranUst + ekranYukseklik && ust >= ekranUst - 4;
        // Set to Manual first so Width and Height apply. It switches to CenterScreen only when the
        // saved spot is off-screen.
        WindowStartupLocation = WindowStartupLocation.Manual;
        Width = genislik;
        Height = yukseklik;
        if (ekranda) { Left = sol; Top = ust; }
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Maximising after sizing keeps the saved normal size as the restore size.
        if (cfg.WinMaximized) WindowState = WindowState.Maximized;
    }

    private void SaveWindowPlacement(object? sender, System.ComponentModel.CancelEventArgs e) => SavePlacementNow();

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // base.OnClosing runs the Closing handlers first, including SaveWindowPlacement, so the
        // placement is saved even when the close is cancelled below.
        base.OnClosing(e);
        if (e.Cancel || _kapatmaOnaylandi) return;
        // Remote windows are listed by device name, falling back to the id; entries blank in both
        // are dropped.
        var uzaklar = _remotes
            .Select(w => string.IsNullOrWhiteSpace(w.DeviceName) ? w.DeviceId : w.DeviceName)
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .ToList();
        var dosyalar = _fileWindows
            .Select(w => string.IsNullOrWhiteSpace(w.Title) ? Loc.T("Win_Files") : w.Title)
            .ToList();
        var gelenler = _gelenBaglantilar.ToList();
        // With no remote, file or incoming sessions the window closes without asking.
        if (uzaklar.Count == 0 && dosyalar.Count == 0 && gelenler.Count == 0) return;
        if (!Prompt.ConfirmCloseWithSessions(this, uzaklar, gelenler, dosyalar)) { e.Cancel = true; return; }
        _kapatmaOnaylandi = true;
    }

    public void SetIncomingSessions(IReadOnlyList<string> adlar) => _gelenBaglantilar = adlar;

    /// <summary>
    /// In the Normal state it uses Left/Top and Width/Height, falling back to
    /// ActualWidth/ActualHeight while Width is NaN. In other states it uses RestoreBounds, so a
    /// maximised window reopens at its normal size. A NaN or non-positive size, as in Rect.Empty,
    /// skips the save.
    /// </summary>
    public void SavePlacementNow()
    {
        Rect r;
        if (WindowState == WindowState.Normal)
        {
            double w = double.IsNaN(Width) || Width <= 0 ? ActualWidth : Width;
            double h = double.IsNaN(Height) || Height <= 0 ? ActualHeight : Height;
            r = new Rect(Left, Top, w, h);
        }
        else r = RestoreBounds;
        UpdateService.Log($"SavePlacementNow: state={WindowState} L={r.Left} T={r.Top} W={r.Width} H={r.Height} loaded={IsLoaded}");
        if (double.IsNaN(r.Width) || r.Width <= 0 || r.Height <= 0 || double.IsNaN(r.Left)) return;
        // Failures while writing config are only logged, so closing never throws from here.
        try { App.Config.SaveWindowPlacement(r.Left, r.Top, r.Width, r.Height, WindowState == WindowState.Maximized); }
        catch (Exception ex) { UpdateService.Log("SavePlacementNow HATA: " + ex.Message); }
    }

    public void BuBilgisayarDurumu(bool online) { _inProcAgentOnline = online; BuBilgisayarDurumunuYenile(); }
    /// <summary>
    /// The id label is re-shown only while online; offline, ShowAgent has already put dashes in it.
    /// </summary>
    public void KimligiYenile()
    {
        BuBilgisayarDurumunuYenile();
        if (_agentOnline) lblMyId.Text = GroupDigits(App.Config.DeviceId);
    }

    /// <summary>
    /// acildi is computed before the fields are overwritten, so the six-second wait restarts only
    /// on a change from stopped to running. An unchanged report returns at once.
    /// </summary>
    public void ServisDurumunuBildir(bool kurulu, bool calisiyor)
    {
        var acildi = !_servisCalisiyor && calisiyor;
        if (_servisKurulu == kurulu && _servisCalisiyor == calisiyor) return;
        _servisKurulu = kurulu;
        _servisCalisiyor = calisiyor;
        if (acildi) _servisBeklemeBaslangicUtc = DateTime.UtcNow;
        BuBilgisayarDurumunuYenile();
    }
    /// <summary>
    /// Replaces any pending check with a one-shot timer that stops itself and runs the status
    /// refresh again.
    /// </summary>
    private void ServisKontrolZamanlayicisiKur(TimeSpan gecikme)
    {
        _servisKontrolTimer?.Stop();
        _servisKontrolTimer = new DispatcherTimer { Interval = gecikme };
        _servisKontrolTimer.Tick += (_, _) =>
        {
            _servisKontrolTimer?.Stop();
            BuBilgisayarDurumunuYenile();
        };
        _servisKontrolTimer.Start();
    }
    /// <summary>
    /// Decides the status dot in this order. An in-process agent wins outright. A service that is
    /// not running shows offline. With a connected client that has a device list, the service shows
    /// online if the server lists this device id. Within six seconds of the service starting it
    /// shows offline and schedules a new check. After that it shows the amber blocked state.
    /// </summary>
    private void BuBilgisayarDurumunuYenile()
    {
        if (App.Agent is not null) { _servisKontrolTimer?.Stop(); ShowAgent(_inProcAgentOnline); return; }
        if (!_servisCalisiyor)
        { _servisKontrolTimer?.Stop(); ShowAgent(false); return; }

        if (_cihazListesiAlindi && _client is { IsConnected: true } && !_connFailed)
        {
            if (!string.IsNullOrWhiteSpace(App.Config.DeviceId) && _online.Contains(App.Config.DeviceId))
            { _servisKontrolTimer?.Stop(); ShowAgent(true); return; }
            var gecen = DateTime.UtcNow - _servisBeklemeBaslangicUtc;
            // For example, 2 s after the service started, the check is scheduled 6 − 2 + 0.25 =
            // 4.25 s later, just past the end of the wait window.
            if (gecen < TimeSpan.FromSeconds(6))
            {
                ShowAgent(false);
                ServisKontrolZamanlayicisiKur(TimeSpan.FromSeconds(6) - gecen + TimeSpan.FromMilliseconds(250));
                return;
            }
            _servisKontrolTimer?.Stop();
            ShowAgent(false, servisEngelli: true);
            return;
        }
        // Reached with no device list yet, a disconnected client or a failed connection: the state
        // cannot be judged from the server, so it shows plain offline.
        _servisKontrolTimer?.Stop();
        ShowAgent(false);
    }
    private bool _agentOnline, _inProcAgentOnline, _servisKurulu, _servisCalisiyor;
    private bool _servisEngelli; // servis çalışıyor ama sunucu cihazı listede görmüyor
    private bool _cihazListesiAlindi;
    private DispatcherTimer? _servisKontrolTimer;

    /// <summary>
    /// Fills the whole identity panel from one state. The copy and renew buttons are enabled only
    /// while online.
    /// </summary>
    private void ShowAgent(bool online, bool servisEngelli = false)
    {
        _agentOnline = online;
        // The blocked flag only holds while offline; an online call always clears it.
        _servisEngelli = !online && servisEngelli;
        dotAgent.Fill = online ? Green() : (_servisEngelli ? Amber() : Red());
        lblAgentStatus.Text = online ? Loc.T("OnlineConnectable") : (_servisEngelli ? Loc.T("ServiceBlockedStatus") : Loc.T("Offline_low"));
        lblMyId.Text = online ? GroupDigits(App.Config.DeviceId) : "— — —";
        lblMyPassword.Text = online ? _sifreMetni : "— — —";
        btnCopyId.IsEnabled = online; btnCopyPw.IsEnabled = online; btnRenewPw.IsEnabled = online;
        lblPwCaption.Text = online
            ? Loc.T(App.Config.HasPermanentPassword ? "PwVariablePermValid" : "PwRenewsEachStart")
            : (_servisEngelli
                ? Loc.T("Id_ServisEngelli")
                : Loc.T(_servisKurulu && !_servisCalisiyor ? "Id_ServisDurmus" : "Id_CevrimdisiAciklama"));
    }

    // Canlı dil değişimi: türetilmiş tüm metinler/rozetler anında yenilenir.
    private void OnLanguageChanged()
    {
        FlowDirection = Loc.Flow;
        // Passes the current blocked flag along so a language switch does not turn the amber state
        // into plain offline.
        ShowAgent(_agentOnline, _servisEngelli); // kimlik paneli etiketleri
        RefreshIdentity();
        UpdateLicenseChip();
        UpdatePackageChip();
        UpdateMemberButton();
        foreach (var c in AllConnVMs()) c.RefreshLocalization();
        GidenRozetiTazele();
        RefreshHeaderOnlineSummary();
        RefreshConnLiveBanner();
        UpdateRateLimitUi();
    }

    /// <summary>Beni hatırla açıksa kayıtlı üye oturumunu sunucudan doğrular ve uygular.</summary>
    private async Task TryAutoLoginAsync()
    {
        if (!App.Config.RememberMe) return;
        var token = App.Config.GetMemberToken();
        if (string.IsNullOrEmpty(token)) return;
        // Only a reply that marks the session as invalid clears the stored member. Any other
        // failure keeps the token, so AutoConnectAsync and DeviceListReceived can try again later.
        var (me, oturumGecersiz) = await _api.MeAsync(token);
        if (me.Ok)
        {
            UyeDurumunuUygula(me, remember: true, token: token);
            _acilisUye = me;
        }
        else if (oturumGecersiz) App.Config.ClearMember();
    }

    /// <summary>
    /// Each call returns a new brush; the three colours are used for the online, blocked and
    /// offline dots.
    /// </summary>
    private static Brush Green() => new SolidColorBrush(Color.FromRgb(34, 197, 94));
    private static Brush Amber() => new SolidColorBrush(Color.FromRgb(245, 158, 11));
    private static Brush Red() => new SolidColorBrush(Color.FromRgb(239, 68, 68));

    /// <summary>
    /// Picks the name sent to the server: member name, then member email, then machine name, then a
    /// fixed string. For example, a member with no name but an email is shown by that email.
    /// </summary>
    internal static string BaglantiGorunenAdi()
    {
        try
        {
            var ad = App.MemberName?.Trim();
            if (!string.IsNullOrWhiteSpace(ad)) return ad;
            var eposta = App.MemberEmail?.Trim();
            if (!string.IsNullOrWhiteSpace(eposta)) return eposta;
        }
        catch { }
        try
        {
            var makine = Environment.MachineName?.Trim();
            if (!string.IsNullOrWhiteSpace(makine)) return makine;
        }
        catch { }
        return "RentaZa";
    }

    private async Task AutoConnectAsync()
    {
        // Held for the whole connect, so SunucuyuAyriAcAsync cannot build a second client at the
        // same time.
        await _baglanKilit.WaitAsync();
        try
        {
        // Always builds a new client. Callers that replace a working one, SunucuyaYenidenDeneAsync
        // and EnterMemberCoreAsync, dispose the old client before calling.
        _client = new ConsoleClient();
        // Handlers are attached before ConnectAsync so that events raised during or right after
        // the connect are not missed.
        WireEvents(_client);
        // Limits the server connect to 15 s; a timeout lands in the catch below like any other
        // failure.
        using var baglanCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        await _client.ConnectAsync(App.Config.ServerUrl, BaglantiGorunenAdi(), App.Config.AllowInsecureTls,
            App.Config.DeviceId, App.MemberToken, DonanimKimlik.Getir(App.Config.DeviceId), baglanCts.Token);
        _connFailed = false;
        _sunucuFailSayisi = 0;
        StopServerReconnect();
        UpdateStates();
        // Yaşayan uzak oturumlar yeni istemciye devredilir; uykudan yeni uyanıldıysa kapatılır.
        foreach (var rw in _remotes.ToList())
        {
            try
            {
                // After a recent resume the sessions are ended rather than rebound; otherwise each
                // RemoteWindow moves onto the new client. A failure on one window is swallowed so
                // the others are still handled.
                if (UykuAzOnceMi) rw.UykuIleSonlandir();
                else rw.IstemciyiDevral(_client);
            }
            catch { }
        }
        // The answer comes back through DeviceListReceived, which fills _online and _deviceInfo.
        await _client.RequestDeviceListAsync();
        // Retries the member login when the startup attempt failed, for example because the
        // network was down at launch; a member who is already logged in only reloads devices and
        // groups.
        if (!_memberLoggedIn && App.Config.RememberMe)
        {
            await TryAutoLoginAsync();
            if (_memberLoggedIn) await UyeSonrasiYukle(_acilisUye);
        }
        else if (_memberLoggedIn)
        { _ = LoadMyDevicesAsync(); _ = LoadGroupsAsync(); }
        }
        catch (Exception ex)
        {
            // Marks the device list as stale, counts the failure and starts the 5 s reconnect
            // timer; the exception itself is only logged.
            _cihazListesiAlindi = false;
            _connFailed = true;
            _sunucuFailSayisi++;
            BuBilgisayarDurumunuYenile();
            UpdateStates();
            StartServerReconnect();
            var kok = ex.GetBaseException(); // sarılı istisnalarda asıl neden iç istisnada kalır
            UpdateService.Log($"Sunucuya bağlanılamadı: {kok.GetType().Name}: {kok.Message}");
        }
        finally { _baglanKilit.Release(); }
    }

    /// <summary>
    /// Starts at most one timer. Each 5 s tick skips while a retry is running and stops the timer
    /// as soon as the client reports it is connected.
    /// </summary>
    private void StartServerReconnect()
    {
        if (_serverReconnectTimer is not null) return;
        _serverReconnectTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _serverReconnectTimer.Tick += async (_, _) =>
        {
            if (_serverReconnectBusy) return;
            if (_client is { IsConnected: true }) { StopServerReconnect(); return; }
            await SunucuyaYenidenDeneAsync();
        };
        _serverReconnectTimer.Start();
    }
    private void StopServerReconnect()
    {
        _serverReconnectTimer?.Stop();
        _serverReconnectTimer = null;
    }
    private async Task SunucuyaYenidenDeneAsync()
    {
        // Re-entry guard shared with the timer, the retry button and StartConnect.
        if (_serverReconnectBusy) return;
        _serverReconnectBusy = true;
        try
        {
            // Yaşayan doğrudan oturumu olan istemci kapatılmaz; sunucu soketi ayrı açılır.
            if (_client is { IsConnected: true }) return;
            // When the old client still carries a live direct session it is kept for that session
            // and only a separate server client is opened.
            if (_client?.P2pKaliciOturumVar == true) { await SunucuyuAyriAcAsync(); return; }
            if (_client is not null)
            { try { await _client.DisposeAsync(); } catch { } _client = null; }
            await AutoConnectAsync();
        }
        finally { _serverReconnectBusy = false; }
    }
    /// <summary>Yaşayan doğrudan oturum varken sunucu soketi koparsa: eski istemci doğrudan oturum için
    /// yaşatılır, sunucu için yeni bir istemci açılır.</summary>
    private async Task SunucuyuAyriAcAsync()
    {
        await _baglanKilit.WaitAsync();
        ConsoleClient? yeni = null;
        try
        {
            var eski = _client;
            // Re-checked under the lock, because another path may have reconnected or the direct
            // session may have ended while this call waited.
            if (eski is null || eski.IsConnected || eski.P2pKaliciOturumVar != true) return;
            yeni = new ConsoleClient();
            WireEvents(yeni);
            using var baglanCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            await yeni.ConnectAsync(App.Config.ServerUrl, BaglantiGorunenAdi(), App.Config.AllowInsecureTls,
                App.Config.DeviceId, App.MemberToken, DonanimKimlik.Getir(App.Config.DeviceId), baglanCts.Token);
            // yeni is set to null once it has become _client, so the catch block only disposes a
            // client that was never adopted.
            _client = yeni;
            yeni = null;
            _connFailed = false;
            _sunucuFailSayisi = 0;
            StopServerReconnect();
            UpdateStates();
            foreach (var rw in _remotes.ToList())
            {
                // Windows whose direct session lives on the old client stay bound to it; all the
                // others move to the new server client.
                if (rw.DogrudanOturumBuIstemcide(eski)) continue; // doğrudan oturum ESKİ nesneye bağlı kalır
                try { rw.IstemciyiDevral(_client); } catch { }
            }
            await _client.RequestDeviceListAsync();
            if (!_memberLoggedIn && App.Config.RememberMe)
            {
                await TryAutoLoginAsync();
                if (_memberLoggedIn) await UyeSonrasiYukle(_acilisUye);
            }
            else if (_memberLoggedIn)
            { _ = LoadMyDevicesAsync(); _ = LoadGroupsAsync(); }
            RemoteWindow.GpuLog("[p2p] sunucu soketi ayrı açıldı — yaşayan doğrudan oturum yerinde kaldı.");
        }
        catch (Exception ex)
        {
            if (yeni is not null) { try { await yeni.DisposeAsync(); } catch { } }
            var kok = ex.GetBaseException();
            UpdateService.Log($"Sunucu soketi ayrı açılamadı: {kok.GetType().Name}: {kok.Message}");
        }
        finally { _baglanKilit.Release(); }
    }

    // "Sunucuya yeniden dene" düğmesi: zamanlayıcıyı beklemeden hemen dene
    private async void OnServerRetry(object sender, RoutedEventArgs e)
    {
        // Runs the same retry as the timer, then makes sure member data is present, logging in
        // first when remember-me holds a token.
        await SunucuyaYenidenDeneAsync();
        if (!_memberLoggedIn && App.Config.RememberMe)
        {
            await TryAutoLoginAsync();
            if (_memberLoggedIn) await UyeSonrasiYukle(_acilisUye);
        }
        else if (_memberLoggedIn) { await LoadGroupsAsync(); await LoadMyDevicesAsync(); }
    }

    // 123 456 789 — sadece gösterim boşluğu, veri asla boşluksuz.
    internal static string GroupDigits(string? s, int size = 3)
    {
        if (string.IsNullOrEmpty(s)) return s!;
        var sb = new System.Text.StringBuilder(s.Length + s.Length / size);
        for (int i = 0; i < s.Length; i++) { if (i > 0 && i % size == 0) sb.Append(' '); sb.Append(s[i]); }
        return sb.ToString();
    }
    /// <summary>
    /// Removes spaces, hyphens and non-breaking spaces; null becomes an empty string. For example,
    /// "123-456 789" becomes "123456789".
    /// </summary>
    internal static string StripGrouping(string? s) => (s ?? "").Replace(" ", "").Replace("-", "").Replace("\u00A0", "").Trim();

    // ---------- Kimlik paneli ----------
    private void OnCopyId(object sender, RoutedEventArgs e)
    { try { Clipboard.SetText(App.Config.DeviceId); Flash(Loc.T("Flash_IdCopied")); } catch { } }
    private void OnCopyPassword(object sender, RoutedEventArgs e)
    { try { Clipboard.SetText(App.Config.GetPassword()); Flash(Loc.T("Flash_PwCopied")); } catch { } }
    /// <summary>
    /// Regenerates the stored password, then RefreshIdentity rebuilds the displayed text through
    /// ShowAgent.
    /// </summary>
    private void OnRenewPassword(object sender, RoutedEventArgs e)
    { App.Config.RegeneratePassword(); RefreshIdentity(); Flash(Loc.T("Flash_NewPw")); }
    private void RefreshIdentity()
    {
        _sifreMetni = GroupDigits(App.Config.GetPassword());
        ShowAgent(_agentOnline);
    }

    private void OnMenuClick(object sender, RoutedEventArgs e)
    {
        // Settings is modal. Licence and package are refreshed whatever the dialog result, and
        // support opens only after it has closed.
        var win = new SettingsWindow { Owner = this };
        if (win.ShowDialog() == true) RefreshIdentity();
        _ = RefreshLicenseAsync();
        _ = RefreshPackageStatusAsync();
        if (win.SupportRequested) OpenSupport();
    }

    private void OnSupportQuickClick(object? s, MouseButtonEventArgs e) => OpenSupport(bdrSupportQuickUnread.Visibility == Visibility.Visible);

    private void OpenSupport(bool acilisListede = false)
    {
        // Only one support window at a time; a second request brings the visible one to the front.
        if (_support is { IsVisible: true }) { _support.Activate(); return; }

        // Support needs a member token. When the user agrees to log in, the login goes through
        // EnterMember, and the method goes on only if a token is present afterwards.
        if (!_memberLoggedIn || string.IsNullOrEmpty(App.MemberToken))
        {
            if (!Prompt.Onayla(this, "Üye Girişi Gerekli",
                "Teknik servis veya geliştirme talebi oluşturmak ve taleplerinizi takip etmek için üye hesabınızla giriş yapmanız gerekmektedir.\n\nŞimdi üye girişi yapmak ister misiniz?",
                Loc.T("Login"), destructive: false)) return;
            var loginWin = new LoginWindow(_api) { Owner = this };
            if (loginWin.ShowDialog() == true && loginWin.Result is { Ok: true })
                EnterMember(loginWin.Result, loginWin.RememberChecked, loginWin.Result.Token ?? "");
            if (!_memberLoggedIn || string.IsNullOrEmpty(App.MemberToken)) return;
        }

        // The Closed handler clears the field, so the next request builds a new window and the
        // badge is polled again.
        _support = new SupportWindow(acilisListede) { Owner = this };
        _support.Closed += (_, _) => { _support = null; _ = RefreshSupportBadgeAsync(); };
        _support.Show();
        // Both unread badges are hidden while the support window is open.
        supportBadge.Visibility = Visibility.Collapsed;
        bdrSupportQuickUnread.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Adds the unread quick-message count and the unread ticket count; any total above zero shows
    /// both badges with that number.
    /// </summary>
    private async Task RefreshSupportBadgeAsync()
    {
        // While support is open the badges stay hidden and no request is made.
        if (_support is { IsVisible: true })
        {
            supportBadge.Visibility = Visibility.Collapsed;
            bdrSupportQuickUnread.Visibility = Visibility.Collapsed;
            return;
        }
        var nQuick = await _supportApi.UnreadAsync(App.Config.DeviceId);
        var nTickets = await _supportApi.UnreadTicketsCountAsync(App.Config.DeviceId, App.MemberToken);
        var n = nQuick + nTickets;
        supportBadge.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
        lblSupportQuickUnread.Text = n.ToString();
        bdrSupportQuickUnread.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // ---------- Lisans / deneme ----------
    private async Task RefreshLicenseAsync()
    {
        _lic = await _license.StatusAsync(DonanimKimlik.Getir(App.Config.DeviceId));
        UpdateLicenseChip();
    }
    /// <summary>
    /// Members skip this because the same chip then shows the package. A LISANSLI status shows the
    /// end date when there is one. Any other status is a trial: a negative KalanSaniye shows a
    /// plain trial label, and otherwise whole minutes are shown, for example 450 s becomes 7
    /// minutes.
    /// </summary>
    private void UpdateLicenseChip()
    {
        if (_memberLoggedIn) return; // üyede chip paket durumunu gösterir
        if (_lic is null) return;
        if (_lic.Tur == "LISANSLI")
        {
            lblLicenseIcon.Text = "✅";
            var until = _lic.BitisUtc?.ToLocalTime();
            lblLicense.Text = until is not null ? Loc.T("Licensed_Until", until.Value.ToString("dd.MM.yyyy")) : Loc.T("Licensed");
            return;
        }
        long dkKalan = Math.Max(0, _lic.KalanSaniye) / 60;
        lblLicenseIcon.Text = _lic.Aktif ? "🎫" : "⛔";
        lblLicense.Text = _lic.KalanSaniye < 0 ? Loc.T("Trial")
            : _lic.Aktif ? Loc.T("Trial_MinLeft", dkKalan) : Loc.T("Trial_Expired");
    }

    // ---------- Üye paket durumu / Kullanıcılarım ----------

    private async Task RefreshPackageStatusAsync()
    {
        // Needs a logged-in member with a token; otherwise the previous package status is left as
        // it is.
        if (!_memberLoggedIn || string.IsNullOrEmpty(_memberToken)) return;
        _pkgStatus = await _api.GetPackageStatusAsync(_memberToken);
        UpdatePackageChip();
    }

    /// <summary>
    /// Rounds the remaining days up, with a minimum of zero. For example, 2.1 days left shows 3,
    /// and a date already past gives 0, which shows the "expires today" text.
    /// </summary>
    private static string DaysLeftText(DateTime? expiresUtc)
    {
        if (expiresUtc is null) return "";
        int gun = Math.Max(0, (int)Math.Ceiling((expiresUtc.Value - DateTime.UtcNow).TotalDays));
        return gun != 0 ? Loc.T("Package_DaysLeft", gun) : Loc.T("Package_ExpiresToday");
    }

    private void UpdatePackageChip()
    {
        if (!_memberLoggedIn) return;

        if (_pkgStatus is { Active: true })
        {
            lblLicenseIcon.Text = "✅";
            var until = _pkgStatus.ExpiresUtc?.ToLocalTime();
            lblLicense.Text = Loc.T("Package_ActiveChip", _pkgStatus.Seats.GetValueOrDefault(), _pkgStatus.UsedSeats,
                until?.ToString("dd.MM.yyyy") ?? "-", DaysLeftText(_pkgStatus.ExpiresUtc));
        }
        else
        {
            lblLicenseIcon.Text = "⛔";
            lblLicense.Text = Loc.T("Package_NoneChip");
        }

        KullaniciMenusunuGuncelle();
    }

    /// <summary>
    /// The users menu appears only for an account owner, not a sub-user, with an active package of
    /// at least two seats.
    /// </summary>
    private void KullaniciMenusunuGuncelle()
    {
        bool gorunsun = _memberLoggedIn && !_isSubUser
                        && _pkgStatus is { Active: true } && _pkgStatus.Seats >= 2;
        usersMenu.Visibility = gorunsun ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnKullanicilarClick(object sender, MouseButtonEventArgs e)
    {
        // Repeats the visibility rule, since the click can come from a menu whose state is stale.
        if (!_memberLoggedIn || _isSubUser || _pkgStatus is not { Active: true, Seats: >= 2 }) return;
        if (string.IsNullOrEmpty(_memberToken)) return;
        new SubUsersWindow(_memberToken) { Owner = this }.ShowDialog();
        // Re-fetches the package so the used-seat count reflects changes made in the dialog.
        _ = RefreshPackageStatusAsync(); // pencere kapanınca kullanıcı sayısı/limit tazele
    }

    private void OnLicenseChipClick(object sender, MouseButtonEventArgs e)
    {
        // Members see the package wall and guests the trial licence wall.
        if (_memberLoggedIn) ShowPackageWall();
        else ShowLicenseWall(_lic);
    }

    private void ShowPackageWall()
    {
        // An active package only shows a short info toast; without a package the user is asked
        // whether to open the purchase page.
        if (_pkgStatus is { Active: true })
        {
            var until = _pkgStatus.ExpiresUtc?.ToLocalTime();
            var msg = Loc.T("Package_ActiveDetail", _pkgStatus.Seats.GetValueOrDefault(), _pkgStatus.UsedSeats,
                until?.ToString("dd.MM.yyyy") ?? "-", DaysLeftText(_pkgStatus.ExpiresUtc));
            Bildirim.Bilgi(this, msg, 3200);
            return;
        }
        if (Prompt.Onayla(this, Loc.T("Title_License"), Loc.T("Package_OpenPurchasePage"),
                Loc.T("Btn_OpenPurchasePage"), false, Loc.T("Package_NoneChip")))
        {
            try { Process.Start(new ProcessStartInfo("https://rentaza.example/satin-al/") { UseShellExecute = true }); } catch { }
        }
    }

    // ---------- Lisans duvarı ----------
    private void ShowLicenseWall(LicenseStatusResponse? st)
    {
        // Guards re-entry for the modal prompt; the finally clears the flag even if the prompt or
        // the browser launch throws.
        if (_licenseWallOpen) return;
        _licenseWallOpen = true;
        try
        {
            if (_memberLoggedIn)
            {
                if (Prompt.Onayla(this, Loc.T("Title_License"),
                        st?.Mesaj ?? Loc.T("Wall_DailyOver"),
                        Loc.T("Btn_OpenPurchasePage"), destructive: false,
                        cancelText: Loc.T("Package_NoneChip")))
                    try { Process.Start(new ProcessStartInfo("https://rentaza.example/satin-al/") { UseShellExecute = true }); } catch { }
                return;
            }
            // A guest with time left sees the remaining minutes as the cancel button text, for
            // example 125 s shows 2; otherwise it shows the used-up text.
            var sub = st is { Aktif: true, KalanSaniye: >= 0 }
                ? Loc.T("Wall_DailyLeft", Math.Max(0, (long)st.KalanSaniye) / 60)
                : Loc.T("Wall_DailyOver");
            if (Prompt.Onayla(this, Loc.T("Title_License"), Loc.T("Wall_MemberPitch"),
                    Loc.T("Login"), destructive: false, cancelText: sub))
                MemberButtonAction();
        }
        finally { _licenseWallOpen = false; }
    }

    /// <summary>Çalışan oturumlar deneme süresini aşınca: durumu tazele, hak bittiyse duvarı aç.</summary>
    public void NotifyTrialExpired()
    {
        // InvokeAsync lets sessions call this from any thread; the fresh status decides whether
        // the wall appears.
        Dispatcher.InvokeAsync(async () =>
        {
            var st = await _license.StatusAsync(DonanimKimlik.Getir(App.Config.DeviceId));
            _lic = st;
            UpdateLicenseChip();
            if (!st.Aktif) ShowLicenseWall(st);
        });
    }

    /// <summary>Bağlanmadan önce sunucudan taze lisans durumunu al — hak yoksa duvar aç ve false dön.</summary>
    private async Task<bool> EnsureCanConnectAsync()
    {
        // Asks the server for the current status instead of trusting _lic, so a trial that ran out
        // since the last heartbeat is caught before connecting.
        var st = await _license.StatusAsync(DonanimKimlik.Getir(App.Config.DeviceId));
        _lic = st;
        UpdateLicenseChip();
        if (st.Aktif) return true;
        ShowLicenseWall(st);
        return false;
    }

    // ---------- Açık oturum sayacı + lisans kalp atışı (60 sn, yalnızca gidenler) ----------
    private void GidenRozetiTazele()
    {
        // The badge is hidden at zero and shows the count otherwise.
        int n = _activeOutgoing;
        if (n <= 0) { aktifBaglantiRozet.Visibility = Visibility.Collapsed; return; }
        lblAktifBaglanti.Text = Loc.T("Outgoing_Count", n);
        aktifBaglantiRozet.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Only the first open window starts the meter. _lastBeatUtc is reset here, so the first beat
    /// covers exactly the time since that window opened.
    /// </summary>
    private void OnOutgoingOpened()
    {
        _activeOutgoing++;
        GidenRozetiTazele();
        if (_meterTimer is not null) return;
        _lastBeatUtc = DateTime.UtcNow;
        _meterTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        _meterTimer.Tick += async (_, _) => await BeatAsync(final: false);
        _meterTimer.Start();
    }

    /// <summary>
    /// async void because it is called from window Closed handlers. Math.Max keeps the count at
    /// zero even when a close arrives after EnforceLicenseStop has already reset it.
    /// </summary>
    private async void OnOutgoingClosed()
    {
        _activeOutgoing = Math.Max(0, _activeOutgoing - 1);
        GidenRozetiTazele();
        if (_activeOutgoing > 0) return;
        _meterTimer?.Stop(); _meterTimer = null;
        // Sends the last partial slice, so usage since the previous 60 s tick is not lost.
        await BeatAsync(final: true); // son dilimi bildir
    }

    private async Task BeatAsync(bool final)
    {
        var now = DateTime.UtcNow;
        // Rounds the elapsed time to whole seconds; for example, 60.4 s is sent as 60. A zero
        // slice is skipped on a tick, but a final beat is sent anyway.
        int sn = (int)Math.Round((now - _lastBeatUtc).TotalSeconds);
        _lastBeatUtc = now;
        if (sn <= 0 && !final) return;
        var st = await _license.HeartbeatAsync(DonanimKimlik.Getir(App.Config.DeviceId), Math.Max(0, sn));
        _lic = st;
        UpdateLicenseChip();
        MaybeWarnLowTime(st);
        // A heartbeat that reports no remaining time closes every outgoing session right away.
        if (!st.Aktif) EnforceLicenseStop(st);
    }

    /// <summary>Hak bitti: tüm giden oturumları kapat + duvar.</summary>
    private void EnforceLicenseStop(LicenseStatusResponse st)
    {
        // The meter and counter are cleared before windows close. File windows' Closed handlers
        // call OnOutgoingClosed, which then finds the count at zero.
        _meterTimer?.Stop(); _meterTimer = null;
        _activeOutgoing = 0; GidenRozetiTazele();
        foreach (var rw in _remotes.ToList())
        {
            try { rw.ZorlaKapat(); }
            catch { }
        }
        foreach (var win in _fileWindows.ToList())
        {
            try { win.Close(); } catch { }
        }
        ShowLicenseWall(st);
    }

    private void MaybeWarnLowTime(LicenseStatusResponse st)
    {
        // Applies only to an active DENEME status with a known remaining time. Above 300 s it
        // re-arms the warning; at or below it warns once. For example, 240 s shows 4 minutes, and
        // 30 s shows 1 because of Math.Max.
        if (st.Tur != "DENEME" || !st.Aktif || st.KalanSaniye < 0) return;
        if (st.KalanSaniye > 300) { _lowTimeWarned = false; return; }
        if (_lowTimeWarned) return;
        _lowTimeWarned = true;
        SureUyariToast.Goster(Loc.T("Wall_LowTime", Math.Max(1, (long)st.KalanSaniye / 60)));
    }

    private DispatcherTimer? _flashTimer;
    private bool _flashActive;
    private bool _pendingFromManualBox;
    // Sunucu rate-limit bildirdiğinde cihaz başına geri sayım; anahtar deviceId, kimliksizse "__manual__".
    private readonly Dictionary<string, long> _rateLimitedUntilByDevice = new(StringComparer.OrdinalIgnoreCase);
    private DispatcherTimer? _rateLimitTimer;
    /// <summary>
    /// The key whose countdown the manual box shows while it is empty. It is cleared when that
    /// entry expires or is removed.
    /// </summary>
    private string? _lastManualRateLimitedId;

    /// <summary>
    /// An empty message ends any flash and hands the status line back to the rate-limit label. Each
    /// call restarts the 3 s timer, so the newest message always gets the full time.
    /// </summary>
    private void Flash(string msg)
    {
        if (string.IsNullOrWhiteSpace(msg)) { _flashActive = false; UpdateManualRateLimitLabel(); return; }
        _flashActive = true;
        lblStatus.Text = msg;
        lblStatus.Visibility = Visibility.Visible;
        if (_flashTimer is null)
        {
            _flashTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _flashTimer.Tick += (_, _) =>
            {
                _flashTimer.Stop();
                _flashActive = false;
                UpdateManualRateLimitLabel();
            };
        }
        _flashTimer.Stop();
        _flashTimer.Start();
    }

    // ---------- Görünüm durumları ----------
    private void UpdateStates()
    {
        // TextChanged and CollectionChanged can fire before the named elements exist, during
        // InitializeComponent, so the method returns until they are set.
        if (groupsToolbar is null) return;
        bool uye = _memberLoggedIn;
        bool kilitli = ListeKilitli();
        bool grupVar = _groups.Count > 0;
        bool cihazVar = _myDevices.Count > 0;
        bool paylasimVar = _sharedGroups.Count > 0 || _sharedDevices.Count > 0;
        // Own groups and devices count as content only when the list is not locked; shared grants
        // always count.
        bool icerikVar = (!kilitli && (grupVar || cihazVar)) || paylasimVar;
        bool aramada = (txtSearchDevices?.Text ?? "").Trim().Length > 0;
        groupsToolbar.Visibility = uye ? Visibility.Visible : Visibility.Collapsed;
        connectBar.Visibility = kilitli ? Visibility.Collapsed : Visibility.Visible;
        btnAddGroup.Visibility = kilitli ? Visibility.Collapsed : Visibility.Visible;
        // The error panel replaces header, search and lists only after two failures in a row.
        bool hata = _connFailed && _sunucuFailSayisi >= 2;
        errorState.Visibility = hata ? Visibility.Visible : Visibility.Collapsed;
        if (headerStatusBar is not null) headerStatusBar.Visibility = hata ? Visibility.Collapsed : Visibility.Visible;
        searchBarBorder.Visibility = hata ? Visibility.Collapsed : Visibility.Visible;
        groupsScroll.Visibility = hata ? Visibility.Collapsed : Visibility.Visible;
        bool cihazEslesen = _myDevices.Any(d => d.IsFilterVisible);
        bool grupEslesen = _groups.Any(g => g.IsFilterVisible);
        bool paylasimEslesen = _sharedGroups.Any(g => g.IsFilterVisible) || _sharedDevices.Any(d => d.IsFilterVisible);
        bool sonEslesen = _recentConnections.Any(r => r.IsFilterVisible);
        myDevicesSection.Visibility = uye && !hata && cihazVar && !kilitli && (!aramada || cihazEslesen) ? Visibility.Visible : Visibility.Collapsed;
        groupsCardBorder.Visibility = uye && !hata && grupVar && !kilitli && (!aramada || grupEslesen) ? Visibility.Visible : Visibility.Collapsed;
        sharedSection.Visibility = uye && !hata && paylasimVar && (!aramada || paylasimEslesen) ? Visibility.Visible : Visibility.Collapsed;
        loginPromptState.Visibility = !uye && !hata && !aramada ? Visibility.Visible : Visibility.Collapsed;
        emptyState.Visibility = uye && !hata && !icerikVar && !aramada ? Visibility.Visible : Visibility.Collapsed;
        recentSection.Visibility = !hata && !kilitli && (!aramada || sonEslesen) ? Visibility.Visible : Visibility.Collapsed;
        lblRecentEmpty.Visibility = _recentConnections.Count == 0 && !aramada ? Visibility.Visible : Visibility.Collapsed;
        // Tells whether any visible section holds a search hit, using the same locking rules as
        // the sections; if none does, the "no results" panel is shown.
        bool eslesmeVar = (uye && !kilitli && (cihazEslesen || grupEslesen)) || (uye && paylasimEslesen) || (!kilitli && sonEslesen);
        searchEmptyState.Visibility = !hata && aramada && !eslesmeVar ? Visibility.Visible : Visibility.Collapsed;
        RefreshHeaderOnlineSummary();
    }

    // ---------- Arama ----------
    private void OnSearchDevicesTextChanged(object sender, TextChangedEventArgs e)
    {
        // Guards the event that can fire while the XAML is still loading.
        if (lblSearchPlaceholder is null || btnClearSearch is null) return;
        bool dolu = !string.IsNullOrEmpty(txtSearchDevices.Text);
        lblSearchPlaceholder.Visibility = dolu ? Visibility.Collapsed : Visibility.Visible;
        btnClearSearch.Visibility = dolu ? Visibility.Visible : Visibility.Collapsed;
        ApplySearchFilter();
    }
    private void OnSearchDevicesKeyDown(object sender, KeyEventArgs e)
    {
        // Escape clears a non-empty search and is marked handled; with an empty box the key passes
        // on.
        if (e.Key == Key.Escape && !string.IsNullOrEmpty(txtSearchDevices.Text))
        { txtSearchDevices.Text = ""; e.Handled = true; }
    }
    private void OnClearSearchClick(object sender, RoutedEventArgs e)
    { txtSearchDevices.Text = ""; txtSearchDevices.Focus(); }

    /// <summary>
    /// A row matches when its label or id contains the query, ignoring case, or when its id
    /// contains the query with grouping removed. For example, "123 456" matches the id "123456789"
    /// through the stripped form.
    /// </summary>
    private void ApplySearchFilter()
    {
        var q = (txtSearchDevices?.Text ?? "").Trim();
        var qDigits = StripGrouping(q);
        bool isSearching = q.Length > 0;
        bool MatchesConn(ConnVM o)
        {
            if (!isSearching) return true;
            if (!string.IsNullOrEmpty(o.Label) && o.Label.Contains(q, StringComparison.OrdinalIgnoreCase)) return true;
            if (!string.IsNullOrEmpty(o.DeviceId) && o.DeviceId.Contains(q, StringComparison.OrdinalIgnoreCase)) return true;
            if (qDigits.Length > 0 && !string.IsNullOrEmpty(o.DeviceId) && o.DeviceId.Contains(qDigits, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        foreach (var d in _myDevices) d.IsFilterVisible = MatchesConn(d);
        foreach (var g in _groups)
        {
            // When the group name matches, all of its items stay visible.
            bool adEslesti = isSearching && !string.IsNullOrEmpty(g.Name) && g.Name.Contains(q, StringComparison.OrdinalIgnoreCase);
            bool ogeEslesti = false;
            foreach (var c in g.Items)
            {
                bool gorunur = !isSearching || adEslesti || MatchesConn(c);
                c.IsFilterVisible = gorunur;
                if (gorunur) ogeEslesti = true;
            }
            g.IsFilterVisible = !isSearching || adEslesti || ogeEslesti;
            // Only own groups are forced open by a search; shared groups keep their own expanded
            // state.
            g.ForceExpandedBySearch = isSearching && (adEslesti || ogeEslesti);
        }
        foreach (var g in _sharedGroups)
        {
            bool adEslesti = isSearching && !string.IsNullOrEmpty(g.Name) && g.Name.Contains(q, StringComparison.OrdinalIgnoreCase);
            bool ogeEslesti = false;
            foreach (var c in g.Items)
            {
                bool gorunur = !isSearching || adEslesti || MatchesConn(c);
                c.IsFilterVisible = gorunur;
                if (gorunur) ogeEslesti = true;
            }
            g.IsFilterVisible = !isSearching || adEslesti || ogeEslesti;
        }
        foreach (var d in _sharedDevices) d.IsFilterVisible = MatchesConn(d);
        foreach (var r in _recentConnections) r.IsFilterVisible = MatchesConn(r);
        UpdateStates();
    }

    // ---------- Üyelik ----------
    private void OnMemberButtonClick(object sender, MouseButtonEventArgs e) => MemberButtonAction();
    private void OnLoginPromptClick(object sender, RoutedEventArgs e) => MemberButtonAction();

    /// <summary>
    /// The same button logs out after confirmation when logged in, and opens the login dialog
    /// otherwise.
    /// </summary>
    private void MemberButtonAction()
    {
        if (_memberLoggedIn)
        {
            var ad = !string.IsNullOrWhiteSpace(App.MemberName) ? App.MemberName : App.MemberEmail ?? "";
            if (Prompt.Onayla(this, Loc.T("Title_MemberLogin"), Loc.T("Msg_LogoutConfirm", ad), Loc.T("Logout"), destructive: false))
                DoLogout();
            return;
        }
        var win = new LoginWindow(_api) { Owner = this };
        if (win.ShowDialog() == true && win.Result is { Ok: true })
            EnterMember(win.Result, win.RememberChecked, win.Result.Token ?? "");
    }

    private void UpdateMemberButton()
    {
        if (_memberLoggedIn)
        {
            btnMemberArea.Background = new SolidColorBrush(Color.FromRgb(22, 163, 74));
            lblMemberBtnTitle.Text = !string.IsNullOrWhiteSpace(App.MemberName) ? App.MemberName : App.MemberEmail ?? "";
            lblMemberBtnSub.Text = Loc.T("ClickToLogout");
            lblMemberBtnSub.Foreground = new SolidColorBrush(Color.FromRgb(220, 252, 231));
            dotMember.Fill = Green();
            return;
        }
        btnMemberArea.Background = new SolidColorBrush(Color.FromRgb(42, 58, 82));
        lblMemberBtnTitle.Text = Loc.T("Title_MemberLogin");
        lblMemberBtnSub.Text = Loc.T("NotLoggedIn");
        lblMemberBtnSub.Foreground = (Brush)FindResource("OnDarkMuted");
        dotMember.Fill = new SolidColorBrush(Color.FromRgb(100, 116, 139));
    }

    /// <summary>
    /// Writes member details to App and to config. A sub-user without a list of its own locks
    /// editing through _kendiListesi. The package refresh runs in the background.
    /// </summary>
    private void UyeDurumunuUygula(AuthResponse r, bool remember, string token)
    {
        App.MemberEmail = r.Email;
        App.MemberName = (r.Ad + " " + r.Soyad).Trim();
        _isSubUser = r.IsSubUser;
        _kendiListesi = !r.IsSubUser || r.OwnList;
        _memberToken = token;
        App.MemberToken = token;
        App.Config.SetMember(r.Email, App.MemberName, token, remember);
        _memberLoggedIn = true;
        UpdateMemberButton();
        UpdateStates();
        _ = RefreshPackageStatusAsync();
    }

    /// <summary>
    /// Order: ask for a fresh device list, load groups, claim this device and load own devices when
    /// editing is allowed, refresh the package, load grants for sub-users, and finally prompt for
    /// email verification.
    /// </summary>
    private async Task UyeSonrasiYukle(AuthResponse? r)
    {
        if (_client is { IsConnected: true }) await _client.RequestDeviceListAsync();
        await LoadGroupsAsync();
        if (string.IsNullOrEmpty(_memberToken)) return;
        if (!ListeKilitli())
        {
            // Registers this machine with the account. The three package-related refusal codes
            // show the purchase notice; other failures are ignored here.
            var (ok, kod, mesaj) = await _api.ClaimDeviceAsync(_memberToken, App.Config.DeviceId, Environment.MachineName);
            if (!ok && (kod == "no_package" || kod == "seat_limit" || kod == "license-list"))
                ShowPackageRequiredNotice(mesaj ?? Loc.T("Package_Required"));
            await LoadMyDevicesAsync();
        }
        else _myDevices.Clear();
        await RefreshPackageStatusAsync();
        if (_isSubUser) await LoadMyGrantsAsync();
        if (r is not null && !r.EmailVerified) ShowEmailVerificationPrompt(r.Email, _memberToken);
    }

    /// <summary>
    /// async void wrapper for event-driven callers; the awaitable core is used where the caller
    /// must wait for the result.
    /// </summary>
    private async void EnterMember(AuthResponse r, bool remember, string token) => await EnterMemberCoreAsync(r, remember, token);

    private async Task EnterMemberCoreAsync(AuthResponse r, bool remember, string token)
    {
        UyeDurumunuUygula(r, remember, token);
        try
        {
            // The old client is dropped so the new connection carries the member token set just
            // above.
            if (_client is not null) { await _client.DisposeAsync(); _client = null; }
        }
        catch { }
        await AutoConnectAsync();
        await UyeSonrasiYukle(r);
    }

    private async Task LoadMyGrantsAsync()
    {
        if (string.IsNullOrEmpty(_memberToken)) return;
        // Rebuilds both shared collections from the server, marking each entry online from the
        // current _online set.
        var grants = await _api.GetMyGrantsAsync(_memberToken);
        _sharedGroups.Clear();
        foreach (var sg in grants.Groups)
        {
            var g = new GroupVM { Id = sg.Id, Name = sg.Name };
            foreach (var d in sg.Items)
                g.Items.Add(new ConnVM { DeviceId = d.DeviceId, Label = d.Label, Online = _online.Contains(d.DeviceId) });
            _sharedGroups.Add(g);
        }
        _sharedDevices.Clear();
        foreach (var d in grants.Devices)
            _sharedDevices.Add(new ConnVM { DeviceId = d.DeviceId, Label = d.Label, Online = _online.Contains(d.DeviceId) });
        sharedSection.Visibility = _sharedGroups.Count > 0 || _sharedDevices.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        RefreshRecentConnections();
        UpdateRateLimitUi();
        UpdateStates();
    }

    /// <summary>
    /// Repeats until the user cancels or the code is accepted. The server's error text, or a
    /// default, is passed into the next prompt.
    /// </summary>
    private async void ShowEmailVerificationPrompt(string email, string token)
    {
        string? hata = null;
        while (true)
        {
            var kod = Prompt.AskVerificationCode(this, email, () => _api.ResendVerificationAsync(token), hata);
            if (kod is null) return;
            var (ok, mesaj) = await _api.VerifyEmailAsync(token, kod);
            if (ok) { Bildirim.Bilgi(this, Loc.T("VerifyEmail_Success"), 3200); return; }
            hata = mesaj ?? Loc.T("VerifyEmail_WrongCode");
        }
    }

    private void ShowPackageRequiredNotice(string message)
    {
        if (Prompt.Onayla(this, Loc.T("Package_Required_Title"), Loc.T("Package_OpenPurchasePage"),
                Loc.T("Btn_OpenPurchasePage"), false, message))
            SatinAlAc();
    }

    private void ShowLisansSiniri(string govde)
    {
        // Shares the licence-wall guard, so channel-limit prompts and licence walls never stack.
        if (_licenseWallOpen) return;
        _licenseWallOpen = true;
        try
        {
            if (Prompt.Onayla(this, Loc.T("Title_License"), govde, Loc.T("Btn_OpenPurchasePage"), false, Loc.T("License_LimitHint")))
                SatinAlAc();
        }
        finally { _licenseWallOpen = false; }
    }

    private static void SatinAlAc()
    {
        try { Process.Start(new ProcessStartInfo("https://rentaza.example/satin-al/") { UseShellExecute = true }); } catch { }
    }

    private async Task LoadMyDevicesAsync()
    {
        // Without a token the list is cleared instead of fetched.
        if (string.IsNullOrEmpty(_memberToken))
        {
            _myDevices.Clear();
            RefreshRecentConnections();
            UpdateStates();
            return;
        }
        var list = await _api.MyDevicesAsync(_memberToken);
        // A null reply is treated as a failed fetch: the current list is kept and only the online
        // marks are refreshed.
        if (list is null) { RefreshOnline(); return; }
        _myDevices.Clear();
        foreach (var d in list)
        {
            // This machine's own id is left out of "my devices".
            if (string.Equals(d.DeviceId, App.Config.DeviceId, StringComparison.OrdinalIgnoreCase)) continue;
            _myDevices.Add(new ConnVM
            {
                DeviceId = d.DeviceId,
                Label = string.IsNullOrWhiteSpace(d.Ad) ? d.DeviceId : d.Ad,
                Online = _online.Contains(d.DeviceId) || d.Online,
            });
        }
        RefreshOnline();
        UpdateStates();
    }

    /// <summary>
    /// Resets every piece of member state and clears all four lists. The server connection stays
    /// up; only the licence chip is refreshed afterwards.
    /// </summary>
    private void DoLogout()
    {
        App.MemberEmail = null;
        App.MemberName = null;
        _memberToken = null;
        App.MemberToken = null;
        App.Config.ClearMember();
        _memberLoggedIn = false;
        _isSubUser = false;
        _kendiListesi = true;
        _pkgStatus = null;
        usersMenu.Visibility = Visibility.Collapsed;
        UpdateMemberButton();
        _groups.Clear();
        _myDevices.Clear();
        _sharedGroups.Clear();
        _sharedDevices.Clear();
        sharedSection.Visibility = Visibility.Collapsed;
        RefreshRecentConnections();
        UpdateStates();
        _ = RefreshLicenseAsync();
    }

    // ---------- Gruplar ----------
    private async Task LoadGroupsAsync()
    {
        // A missing token or a locked list clears the groups instead of fetching them.
        if (string.IsNullOrEmpty(_memberToken) || ListeKilitli())
        {
            _groups.Clear();
            RefreshRecentConnections();
            UpdateStates();
            return;
        }
        var data = await _api.GetConnectionsAsync(_memberToken);
        if (data is null) { RefreshOnline(); return; }
        _groups.Clear();
        bool birlesti = false; // aynı adlı gruplar / tekrarlı kayıtlar birleştirildiyse geri kaydedilir
        foreach (var grp in data.Groups)
        {
            var ad = (grp.Name ?? "").Trim();
            // Groups are merged by trimmed name, ignoring case. For example, server groups
            // "Office" and "office " become one group, and birlesti marks that the cleaned list
            // should be saved back.
            var g = _groups.FirstOrDefault(x => x.Name.Trim().Equals(ad, StringComparison.OrdinalIgnoreCase));
            if (g is null) { g = new GroupVM { Id = grp.Id, Name = ad }; _groups.Add(g); }
            else birlesti = true;
            foreach (var item in grp.Items)
            {
                // A device already present in the merged group is skipped and also counts as a
                // merge.
                if (g.Items.Any(x => x.DeviceId.Equals(item.DeviceId, StringComparison.OrdinalIgnoreCase))) birlesti = true;
                else g.Items.Add(new ConnVM { Id = item.Id, DeviceId = item.DeviceId, Label = item.Label, Online = _online.Contains(item.DeviceId) });
            }
        }
        RefreshOnline();
        UpdateStates();
        // After a refused save this load only shows the server's list; saving the merge again
        // would be refused again and reload without end.
        if (birlesti && !_lastGroupSaveHandledNotice) await SaveGroupsAsync();
    }

    private async Task<bool> SaveGroupsAsync()
    {
        // The flag is reset on every save, so only a refusal of this save can block re-saving.
        _lastGroupSaveHandledNotice = false;
        if (string.IsNullOrEmpty(_memberToken) || ListeKilitli()) return false;
        var data = new ConnectionsData
        {
            Groups = _groups.Select(g => new ConnGroup
            {
                Id = g.Id,
                Name = g.Name,
                Items = g.Items.Select(c => new ConnItem { Id = c.Id, DeviceId = c.DeviceId, Label = c.Label }).ToList(),
            }).ToList(),
        };
        var (ok, kod, mesaj) = await _api.SaveConnectionsAsync(_memberToken, data);
        // On a license-list refusal the notice is shown and the server's list is reloaded; the
        // flag set first stops that reload from saving again.
        if (!ok && kod == "license-list")
        {
            _lastGroupSaveHandledNotice = true;
            ShowPackageRequiredNotice(mesaj ?? Loc.T("Package_Required"));
            await LoadGroupsAsync();
            return false;
        }
        return ok;
    }

    private void RefreshOnline()
    {
        // Updates every row's online mark from _online, then sorts each list, then refreshes
        // recents, counts, header, banner and the identity panel.
        foreach (var g in _groups)
            foreach (var c in g.Items) c.Online = _online.Contains(c.DeviceId);
        foreach (var d in _myDevices) d.Online = _online.Contains(d.DeviceId);
        foreach (var g in _sharedGroups)
            foreach (var c in g.Items) c.Online = _online.Contains(c.DeviceId);
        foreach (var d in _sharedDevices) d.Online = _online.Contains(d.DeviceId);
        CevrimiciOneAl(_myDevices);
        CevrimiciOneAl(_sharedDevices);
        foreach (var g in _groups) CevrimiciOneAl(g.Items);
        foreach (var g in _sharedGroups) CevrimiciOneAl(g.Items);
        RefreshRecentConnections();
        // The count badge counts only own online devices; the header summary counts across all
        // lists.
        int n = _myDevices.Count(d => d.Online);
        lblOnlineCount.Text = Loc.T("Devices_OnlineCount", n);
        onlineCountBadge.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
        RefreshHeaderOnlineSummary();
        RefreshConnLiveBanner();
        BuBilgisayarDurumunuYenile();
    }

    /// <summary>
    /// Looks for a real label, one not blank and not equal to the id, in own groups, own devices,
    /// shared groups and shared devices, then in the given fallback, then in the recent-label
    /// store, then in the device list's DisplayName; otherwise it returns the id.
    /// </summary>
    private string ResolveDeviceLabel(string? deviceId, string? fallbackLabel = null)
    {
        if (string.IsNullOrWhiteSpace(deviceId)) return "";
        bool IyiAd(ConnVM c) => c.DeviceId.Equals(deviceId, StringComparison.OrdinalIgnoreCase)
                               && !string.IsNullOrWhiteSpace(c.Label)
                               && !c.Label.Equals(deviceId, StringComparison.OrdinalIgnoreCase);
        foreach (var g in _groups)
            foreach (var c in g.Items) if (IyiAd(c)) return c.Label;
        foreach (var d in _myDevices) if (IyiAd(d)) return d.Label;
        foreach (var g in _sharedGroups)
            foreach (var c in g.Items) if (IyiAd(c)) return c.Label;
        foreach (var d in _sharedDevices) if (IyiAd(d)) return d.Label;
        if (!string.IsNullOrWhiteSpace(fallbackLabel) && !fallbackLabel.Equals(deviceId, StringComparison.OrdinalIgnoreCase))
            return fallbackLabel.Trim();
        if (App.Config.RecentRemoteLabels.TryGetValue(deviceId, out var kayitli) && !string.IsNullOrWhiteSpace(kayitli)
            && !kayitli.Equals(deviceId, StringComparison.OrdinalIgnoreCase))
            return kayitli.Trim();
        if (_deviceInfo.TryGetValue(deviceId, out var info) && !string.IsNullOrWhiteSpace(info.DisplayName))
            return info.DisplayName.Trim();
        return deviceId;
    }

    private bool IsSavedInAnyList(string? deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId)) return false;
        if (_groups.Any(g => g.Items.Any(c => c.DeviceId.Equals(deviceId, StringComparison.OrdinalIgnoreCase)))) return true;
        if (_myDevices.Any(d => d.DeviceId.Equals(deviceId, StringComparison.OrdinalIgnoreCase))) return true;
        if (_sharedGroups.Any(g => g.Items.Any(c => c.DeviceId.Equals(deviceId, StringComparison.OrdinalIgnoreCase)))) return true;
        if (_sharedDevices.Any(d => d.DeviceId.Equals(deviceId, StringComparison.OrdinalIgnoreCase))) return true;
        return false;
    }

    /// <summary>
    /// The add-to-group button is offered only for a device not yet saved in any list, and never
    /// while the list is locked.
    /// </summary>
    private bool CanAddRecentToGroup(string? deviceId)
        => !string.IsNullOrWhiteSpace(deviceId) && !ListeKilitli() && !IsSavedInAnyList(deviceId);

    private void RefreshRecentConnections()
    {
        // Takes the first ten distinct ids from config, leaving out this device, then puts online
        // ones first. The ordering is stable, so the config order is kept inside each part.
        var ids = App.Config.RecentRemoteIds
            .Where(x => !string.IsNullOrWhiteSpace(x) && !x.Equals(App.Config.DeviceId, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(10)
            .OrderByDescending(id => _online.Contains(id))
            .ToList();
        // Edits the collection in place instead of rebuilding it, so existing ConnVM objects keep
        // their hover, transient and rate-limit state.
        for (int i = _recentConnections.Count - 1; i >= 0; i--)
            if (!ids.Contains(_recentConnections[i].DeviceId, StringComparer.OrdinalIgnoreCase))
                _recentConnections.RemoveAt(i);
        for (int i = 0; i < ids.Count; i++)
        {
            var id = ids[i];
            var label = ResolveDeviceLabel(id);
            bool online = _online.Contains(id);
            bool eklenebilir = CanAddRecentToGroup(id);
            var mevcut = _recentConnections.FirstOrDefault(x => x.DeviceId.Equals(id, StringComparison.OrdinalIgnoreCase));
            if (mevcut is null)
            {
                var vm = new ConnVM { DeviceId = id, Label = label, Online = online, CanAddToGroup = eklenebilir };
                // New rows are inserted at their target index; the Add branch covers an index past
                // the end.
                if (i <= _recentConnections.Count) _recentConnections.Insert(i, vm);
                else _recentConnections.Add(vm);
            }
            else
            {
                mevcut.Label = label;
                mevcut.Online = online;
                mevcut.CanAddToGroup = eklenebilir;
                int idx = _recentConnections.IndexOf(mevcut);
                // Existing rows are moved to their target index only when they are out of place.
                if (idx >= 0 && idx != i && i < _recentConnections.Count) _recentConnections.Move(idx, i);
            }
        }
        if (lblRecentCount is not null)
            lblRecentCount.Text = _recentConnections.Count > 0 ? $"({_recentConnections.Count})" : "";
        UpdateRateLimitUi();
        // Runs the filter again so new or moved rows follow the current search text.
        ApplySearchFilter();
    }

    private void OnRemoveRecentConnection(object sender, RoutedEventArgs e)
    {
        var c = TagOf<ConnVM>(sender);
        if (c is null) return;
        App.Config.RemoveRecentRemoteId(c.DeviceId);
        RefreshRecentConnections();
    }

    private async void OnAddRecentToGroup(object sender, RoutedEventArgs e)
    {
        // Marked handled so the click on the row's button does not also reach the row.
        e.Handled = true;
        var c = TagOf<ConnVM>(sender);
        if (c is null) return;
        await PromptAddDeviceToGroupAsync(c.DeviceId, c.Label);
    }

    private void OnRecentRowRightClick(object sender, MouseButtonEventArgs e)
    {
        if (TagOf<ConnVM>(sender) is not { } c || sender is not FrameworkElement fe) return;
        var menu = new ContextMenu();
        // Add-to-group is offered only when editing is allowed and no own group already holds the
        // device.
        if (!ListeKilitli() && FindGroupContainingDevice(c.DeviceId) is null)
        {
            var add = new MenuItem { Header = "＋  " + Loc.T("Menu_AddToGroup"), FontWeight = FontWeights.SemiBold };
            add.Click += async (_, _) => await PromptAddDeviceToGroupAsync(c.DeviceId, c.Label);
            menu.Items.Add(add);
            menu.Items.Add(new Separator());
        }
        // Connect and files are disabled for offline devices.
        var connect = new MenuItem { Header = Loc.T("Connect"), IsEnabled = c.Online };
        connect.Click += (_, _) => ConnectConn(c, ConnectIntent.Screen);
        menu.Items.Add(connect);
        var files = new MenuItem { Header = Loc.T("Files"), IsEnabled = c.Online };
        files.Click += (_, _) => ConnectConn(c, ConnectIntent.Files);
        menu.Items.Add(files);
        menu.Items.Add(new Separator());
        var remove = new MenuItem { Header = "✕  " + Loc.T("Tip_RemoveRecent") };
        remove.Click += (_, _) =>
        {
            App.Config.RemoveRecentRemoteId(c.DeviceId);
            RefreshRecentConnections();
        };
        menu.Items.Add(remove);
        menu.PlacementTarget = fe; menu.IsOpen = true;
        e.Handled = true;
    }

    private async Task PromptAddDeviceToGroupAsync(string deviceId, string? fallbackLabel)
    {
        if (string.IsNullOrWhiteSpace(deviceId)) return;
        // A guest is asked to log in first, and the code waits for the whole member load, so that
        // groups exist before the dialog opens.
        if (!_memberLoggedIn)
        {
            var login = new LoginWindow(_api) { Owner = this };
            if (login.ShowDialog() != true || login.Result is not { Ok: true } sonuc) return;
            await EnterMemberCoreAsync(sonuc, login.RememberChecked, sonuc.Token ?? "");
        }
        if (!_memberLoggedIn || ListeKilitli()) return;
        // When the device is already in a group, only the recents are refreshed and the group is
        // named.
        var mevcutGrup = FindGroupContainingDevice(deviceId);
        if (mevcutGrup is not null)
        {
            RefreshRecentConnections();
            Bildirim.Bilgi(this, Loc.T("Msg_AlreadyInGroup", mevcutGrup), 3200);
            return;
        }
        var label = ResolveDeviceLabel(deviceId, fallbackLabel);
        var win = new AddToGroupWindow(GroupNames, deviceId, label) { Owner = this };
        if (win.ShowDialog() != true) return;
        if (await AddConnectionToGroupAsync(win.GroupName, deviceId, string.IsNullOrWhiteSpace(win.ConnLabel) ? deviceId : win.ConnLabel))
        {
            // After a successful add, a password saved locally for the device is also sent to the
            // account.
            var kayitliSifre = App.Config.GetSavedConnPassword(deviceId);
            if (!string.IsNullOrEmpty(kayitliSifre) && !string.IsNullOrEmpty(_memberToken))
                _ = _api.SaveConnPasswordAsync(_memberToken, deviceId, kayitliSifre);
            Bildirim.Basari(this, Loc.T("Msg_AddedToGroup", win.GroupName), 3200);
        }
        else if (!_lastGroupSaveHandledNotice)
            Bildirim.Uyari(this, Loc.T("Msg_AddToGroupFailed"), 4400);
    }

    // Çevrimiçi olanlar öne, sonra ada göre
    private static void CevrimiciOneAl(ObservableCollection<ConnVM> liste)
    {
        // Sorts online first, then by label ignoring case, and applies the order with Move calls
        // instead of rebuilding. For example, [B offline, A online] becomes [A, B] with a single
        // move.
        var sirali = liste.OrderByDescending(c => c.Online).ThenBy(c => c.Label, StringComparer.CurrentCultureIgnoreCase).ToList();
        for (int i = 0; i < sirali.Count; i++)
        {
            int idx = liste.IndexOf(sirali[i]);
            if (idx >= 0 && idx != i) liste.Move(idx, i);
        }
    }

    private async void OnRemoveMyDevice(object sender, RoutedEventArgs e)
    {
        var c = TagOf<ConnVM>(sender);
        if (c is null || string.IsNullOrEmpty(_memberToken)) return;
        // Removed from the view first. If the server refuses, the list is reloaded, which brings
        // the device back.
        _myDevices.Remove(c);
        RefreshRecentConnections();
        UpdateStates();
        // A removal the server refused brings the device back into the list.
        if (!await _api.RemoveDeviceAsync(_memberToken, c.DeviceId)) await LoadMyDevicesAsync();
    }

    private async void OnWakeDevice(object sender, RoutedEventArgs e)
    {
        var c = TagOf<ConnVM>(sender);
        if (c is null || string.IsNullOrEmpty(_memberToken)) return;
        var btn = sender as FrameworkElement;
        // The button is disabled while the wake request runs, so it cannot be sent twice.
        if (btn is not null) btn.IsEnabled = false;
        var (ok, yardimci, hata) = await _api.WakeAsync(_memberToken, c.DeviceId);
        if (btn is not null) btn.IsEnabled = true;
        Flash(ok ? Loc.T("Wake_Sent", yardimci ?? "") : hata ?? Loc.T("Wake_Failed"));
    }

    /// <summary>
    /// Reads the data object a row or button carries in its Tag; returns null for a wrong type or a
    /// missing Tag.
    /// </summary>
    private static T? TagOf<T>(object sender) where T : class => (sender as FrameworkElement)?.Tag as T;

    // Alt kullanıcı kendi listesine sahip değilse grup/cihaz listesi düzenlenemez
    private bool ListeKilitli() => _memberLoggedIn && _isSubUser && !_kendiListesi;

    private async void OnAddGroup(object sender, RoutedEventArgs e)
    {
        if (ListeKilitli()) return;
        var name = Prompt.AskText(this, Loc.T("Title_AddGroup"), Loc.T("GroupNamePrompt"), "");
        if (name is null) return;
        name = name.Trim();
        if (name.Length == 0) return;
        // Rejects a name that matches an existing group after trimming, ignoring case.
        var mevcut = _groups.FirstOrDefault(x => x.Name.Trim().Equals(name, StringComparison.OrdinalIgnoreCase));
        if (mevcut is not null) { Bildirim.Bilgi(this, Loc.T("Msg_GroupExists", mevcut.Name), 3200); return; }
        _groups.Add(new GroupVM { Name = name });
        UpdateStates();
        await SaveGroupsAsync();
    }

    public bool MemberLoggedIn => _memberLoggedIn;
    /// <summary>
    /// Returns a copy, so callers iterating it are not affected by later changes to the groups.
    /// </summary>
    public IEnumerable<string> GroupNames => _groups.Select(g => g.Name).ToList();

    public string? FindGroupContainingDevice(string deviceId)
        => _groups.FirstOrDefault(g => g.Items.Any(c => c.DeviceId.Equals(deviceId, StringComparison.OrdinalIgnoreCase)))?.Name;

    /// <summary>
    /// Finds the group by exact name ignoring case, creating it if missing, then adds the device or
    /// updates its label. The result is the save result, and any exception returns false.
    /// </summary>
    public async Task<bool> AddConnectionToGroupAsync(string groupName, string deviceId, string label)
    {
        if (!_memberLoggedIn || ListeKilitli()) return false;
        try
        {
            var g = _groups.FirstOrDefault(x => x.Name.Equals(groupName, StringComparison.OrdinalIgnoreCase));
            if (g is null) { g = new GroupVM { Name = groupName }; _groups.Add(g); }
            var c = g.Items.FirstOrDefault(x => x.DeviceId.Equals(deviceId, StringComparison.OrdinalIgnoreCase));
            if (c is null) g.Items.Add(new ConnVM { DeviceId = deviceId, Label = label, Online = _online.Contains(deviceId) });
            else c.Label = label;
            RefreshRecentConnections();
            UpdateStates();
            return await SaveGroupsAsync();
        }
        catch { return false; }
    }

    private async void OnRefreshGroups(object sender, RoutedEventArgs e)
    {
        // Requests a device list first, so the online marks are fresh when the lists are reloaded.
        if (_client is { IsConnected: true }) await _client.RequestDeviceListAsync();
        await LoadGroupsAsync();
        await LoadMyDevicesAsync();
        if (_isSubUser) await LoadMyGrantsAsync();
    }

    private async void OnAddConnection(object sender, RoutedEventArgs e)
    {
        if (ListeKilitli()) return;
        var g = TagOf<GroupVM>(sender);
        if (g is null) return;
        var edit = Prompt.AskConnection(this, Loc.T("Title_AddConnection"), "", "", false);
        if (edit is null) return;
        g.Items.Add(new ConnVM
        {
            DeviceId = edit.DeviceId,
            Label = string.IsNullOrWhiteSpace(edit.Label) ? edit.DeviceId : edit.Label,
            Online = _online.Contains(edit.DeviceId),
        });
        RefreshRecentConnections();
        // A password given in the dialog is stored locally and, for a member, on the account.
        if (!string.IsNullOrEmpty(edit.NewPassword)) SaveConnPasswordEverywhere(edit.DeviceId, edit.NewPassword);
        await SaveGroupsAsync();
    }

    private void SaveConnPasswordEverywhere(string deviceId, string password)
    {
        App.Config.SetSavedConnPassword(deviceId, password);
        if (_memberLoggedIn && !string.IsNullOrEmpty(_memberToken))
            _ = _api.SaveConnPasswordAsync(_memberToken, deviceId, password);
    }

    private void OnToggleGroup(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { Tag: GroupVM g }) g.IsExpanded = !g.IsExpanded;
    }

    private void OnGroupMenu(object sender, RoutedEventArgs e)
    {
        if (TagOf<GroupVM>(sender) is null || sender is not FrameworkElement fe) return;
        var menu = new ContextMenu();
        var rename = new MenuItem { Header = "✎  " + Loc.T("Tip_RenameGroup") };
        // fe is passed as the sender, so the rename and delete handlers find the group through its
        // Tag.
        rename.Click += (_, _) => OnRenameGroup(fe, e);
        var delete = new MenuItem { Header = "🗑  " + Loc.T("Tip_DeleteGroup") };
        delete.Click += (_, _) => OnDeleteGroup(fe, e);
        menu.Items.Add(rename);
        menu.Items.Add(delete);
        menu.PlacementTarget = fe; menu.IsOpen = true;
    }

    private async void OnRenameGroup(object sender, RoutedEventArgs e)
    {
        var g = TagOf<GroupVM>(sender);
        if (g is null) return;
        var name = Prompt.AskText(this, Loc.T("Title_RenameGroup"), Loc.T("NewName"), g.Name);
        if (name is null) return;
        name = name.Trim();
        if (name.Length == 0) return;
        // The new name may not match another group after trimming; the group's own name does not
        // count.
        if (_groups.Any(x => !ReferenceEquals(x, g) && x.Name.Trim().Equals(name, StringComparison.OrdinalIgnoreCase)))
        { Bildirim.Bilgi(this, Loc.T("Msg_GroupExists", name), 3200); return; }
        g.Name = name;
        await SaveGroupsAsync();
    }

    private async void OnDeleteGroup(object sender, RoutedEventArgs e)
    {
        var g = TagOf<GroupVM>(sender);
        if (g is null) return;
        if (!Prompt.Onayla(this, Loc.T("Tip_DeleteGroup"), Loc.T("Confirm_DeleteGroup", g.Name, g.Items.Count),
                Loc.T("Btn_Delete"), destructive: true)) return;
        _groups.Remove(g);
        RefreshRecentConnections();
        UpdateStates();
        await SaveGroupsAsync();
    }

    private IEnumerable<ConnVM> AllConnVMs()
    {
        // A device can appear several times, in recents and in groups. Callers that count online
        // devices remove duplicates themselves.
        foreach (var c in _recentConnections) yield return c;
        foreach (var c in _myDevices) yield return c;
        foreach (var g in _groups)
            foreach (var c in g.Items) yield return c;
        foreach (var g in _sharedGroups)
            foreach (var c in g.Items) yield return c;
        foreach (var c in _sharedDevices) yield return c;
    }

    // ---------- Satır durumu / canlı şerit ----------
    private void OnConnRowMouseEnter(object sender, MouseEventArgs e)
    {
        if (TagOf<ConnVM>(sender) is not { } c) return;
        c.IsHovered = true;
        RefreshConnLiveBanner();
    }
    private void OnConnRowMouseLeave(object sender, MouseEventArgs e)
    {
        if (TagOf<ConnVM>(sender) is not { } c) return;
        c.IsHovered = false;
        RefreshConnLiveBanner();
    }
    private void OnConnRowMouseUp(object sender, MouseButtonEventArgs e)
    {
        // A click on an offline row shows its status and is marked handled so the row's other
        // actions do not run.
        if (TagOf<ConnVM>(sender) is { Online: false } c)
        {
            ShowOfflineStatus(c.DeviceId, c.Label);
            e.Handled = true;
        }
    }

    private void ShowOfflineStatus(string? deviceId, string? label)
    {
        SetDeviceLiveState(deviceId, label, ConnLiveState.OfflineClicked, autoHideMs: 3500);
        // The flash is shown only when there is no list row to carry the offline state, or when
        // the attempt came from the manual box.
        if (_pendingFromManualBox || string.IsNullOrWhiteSpace(deviceId) || !IsDeviceInAnyList(deviceId))
            Flash(Loc.T("Status_OfflineClicked"));
    }

    private void ResetConnectingStateOnTimeout()
    {
        _connectTimeoutTimer?.Stop();
        // Incrementing the counter makes any awaiting StartConnect or ConnectConn give up. A
        // result arriving later finds _userConnectPending false and is handled as stray.
        _connectAttemptSeq++;
        _userConnectPending = false;
        _pendingConn = null;
        _pendingAutoPw = false;
        _pendingUsedSrp = false;
        _pendingDeviceId = null;
        _pendingDeviceName = null;
        _pendingPassword = null;
        _client?.ResetPendingConnect();
        SetDeviceLiveState(null, null, ConnLiveState.None);
        Flash(Loc.T("Status_ConnectTimeout"));
    }

    private void SetDeviceLiveState(string? deviceId, string? label, ConnLiveState state, int autoHideMs = 0)
    {
        _liveStateTimer?.Stop();
        // Connecting restarts the 30 s timeout each time, and any other state stops it, so only an
        // attempt stuck in Connecting times out.
        if (state == ConnLiveState.Connecting)
        {
            if (_connectTimeoutTimer is null)
            {
                _connectTimeoutTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ConnectAttemptTimeoutMs) };
                _connectTimeoutTimer.Tick += (_, _) => ResetConnectingStateOnTimeout();
            }
            _connectTimeoutTimer.Stop();
            _connectTimeoutTimer.Interval = TimeSpan.FromMilliseconds(ConnectAttemptTimeoutMs);
            _connectTimeoutTimer.Start();
        }
        else _connectTimeoutTimer?.Stop();

        // Only rows with the given id get the new state; every other row's transient state is
        // cleared, so at most one device shows a state at a time.
        foreach (var c in AllConnVMs())
        {
            if (state != ConnLiveState.None && !string.IsNullOrWhiteSpace(deviceId) && c.DeviceId.Equals(deviceId, StringComparison.OrdinalIgnoreCase))
                c.TransientState = state;
            else if (c.TransientState != ConnLiveState.None)
                c.TransientState = ConnLiveState.None;
        }
        _bannerTransientState = state;
        _bannerDeviceLabel = label;
        RefreshConnLiveBanner();
        // For example, Connected with 2500 ms returns the banner and rows to None after 2.5 s; a
        // new call stops the running timer first.
        if (autoHideMs > 0 && state != ConnLiveState.None)
        {
            if (_liveStateTimer is null)
            {
                _liveStateTimer = new DispatcherTimer();
                _liveStateTimer.Tick += (_, _) =>
                {
                    _liveStateTimer.Stop();
                    SetDeviceLiveState(null, null, ConnLiveState.None);
                };
            }
            _liveStateTimer.Interval = TimeSpan.FromMilliseconds(autoHideMs);
            _liveStateTimer.Start();
        }
    }

    private void RefreshHeaderOnlineSummary()
    {
        if (headerOnlineBadge is null || lblHeaderOnline is null || headerOnlineDot is null) return;
        // Counts each id once, so a device that is both recent and grouped adds 1, not 2.
        var gorulen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int n = 0;
        foreach (var c in AllConnVMs())
            if (!string.IsNullOrWhiteSpace(c.DeviceId) && gorulen.Add(c.DeviceId) && c.Online) n++;
        lblHeaderOnline.Text = Loc.T("Devices_OnlineCount", n);
        if (n > 0)
        {
            headerOnlineBadge.Background = new SolidColorBrush(Color.FromRgb(240, 253, 244));
            headerOnlineBadge.BorderBrush = new SolidColorBrush(Color.FromRgb(187, 247, 208));
            lblHeaderOnline.Foreground = new SolidColorBrush(Color.FromRgb(22, 101, 52));
            headerOnlineDot.Fill = new SolidColorBrush(Color.FromRgb(34, 197, 94));
            return;
        }
        headerOnlineBadge.Background = new SolidColorBrush(Color.FromRgb(248, 250, 252));
        headerOnlineBadge.BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240));
        lblHeaderOnline.Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139));
        headerOnlineDot.Fill = new SolidColorBrush(Color.FromRgb(148, 163, 184));
    }

    private void RefreshConnLiveBanner()
    {
        if (connLiveBanner is null || lblConnLiveBanner is null) return;
        var state = _bannerTransientState;
        var label = _bannerDeviceLabel;
        // A transient state comes before hover. A hovered row makes the banner only when it is
        // online and not rate-limited.
        if (state == ConnLiveState.None)
        {
            var hovered = AllConnVMs().FirstOrDefault(x => x.IsHovered && x.Online && !x.IsRateLimited);
            if (hovered is not null) { state = ConnLiveState.Hovered; label = hovered.Label; }
        }
        if (state == ConnLiveState.None)
        {
            connLiveBanner.Visibility = Visibility.Collapsed;
            connLiveBanner.ToolTip = null;
            // The banner and the online-count badge share a spot, so one is always hidden while
            // the other shows.
            if (headerOnlineBadge is not null) headerOnlineBadge.Visibility = Visibility.Visible;
            return;
        }
        if (headerOnlineBadge is not null) headerOnlineBadge.Visibility = Visibility.Collapsed;
        var ek = !string.IsNullOrWhiteSpace(label) ? " · " + label : "";
        switch (state)
        {
            case ConnLiveState.Hovered:
                connLiveBanner.Background = new SolidColorBrush(Color.FromRgb(220, 252, 231));
                connLiveBanner.BorderBrush = new SolidColorBrush(Color.FromRgb(34, 197, 94));
                lblConnLiveBanner.Foreground = new SolidColorBrush(Color.FromRgb(22, 101, 52));
                lblConnLiveBanner.Text = Loc.T("Status_ReadyToConnect") + ek;
                break;
            case ConnLiveState.Connecting:
                connLiveBanner.Background = new SolidColorBrush(Color.FromRgb(219, 234, 254));
                connLiveBanner.BorderBrush = new SolidColorBrush(Color.FromRgb(59, 130, 246));
                lblConnLiveBanner.Foreground = new SolidColorBrush(Color.FromRgb(30, 64, 175));
                lblConnLiveBanner.Text = Loc.T("Status_ConnectingBadge") + ek;
                break;
            case ConnLiveState.Connected:
                connLiveBanner.Background = new SolidColorBrush(Color.FromRgb(220, 252, 231));
                connLiveBanner.BorderBrush = new SolidColorBrush(Color.FromRgb(34, 197, 94));
                lblConnLiveBanner.Foreground = new SolidColorBrush(Color.FromRgb(22, 101, 52));
                lblConnLiveBanner.Text = Loc.T("Status_ConnectedBadge") + ek;
                break;
            case ConnLiveState.OfflineClicked:
                connLiveBanner.Background = new SolidColorBrush(Color.FromRgb(254, 226, 226));
                connLiveBanner.BorderBrush = new SolidColorBrush(Color.FromRgb(239, 68, 68));
                lblConnLiveBanner.Foreground = new SolidColorBrush(Color.FromRgb(153, 27, 27));
                lblConnLiveBanner.Text = Loc.T("Status_OfflineClicked") + ek;
                break;
        }
        connLiveBanner.ToolTip = lblConnLiveBanner.Text;
        connLiveBanner.Visibility = Visibility.Visible;
    }

    private void OnConnConnect(object sender, RoutedEventArgs e) => ConnectConn(TagOf<ConnVM>(sender), ConnectIntent.Screen);
    private void OnConnFiles(object sender, RoutedEventArgs e) => ConnectConn(TagOf<ConnVM>(sender), ConnectIntent.Files);

    private async void ConnectConn(ConnVM? c, ConnectIntent intent)
    {
        if (c is null) return;
        if (!c.Online) { ShowOfflineStatus(c.DeviceId, c.Label); return; }
        // A running countdown for this device stops the attempt; the countdown text is already on
        // the row.
        if (!CheckRateLimitGate(c.DeviceId, fromManualBox: false)) return;
        // The value is captured before the account password is fetched, so a later attempt or
        // timeout can cancel this one.
        var seq = ++_connectAttemptSeq;
        _pendingFromManualBox = false;
        _pendingConn = c;
        SetDeviceLiveState(c.DeviceId, c.Label, ConnLiveState.Connecting);
        var pw = App.Config.GetSavedConnPassword(c.DeviceId);
        if (string.IsNullOrEmpty(pw) && !string.IsNullOrEmpty(_memberToken))
        {
            pw = await _api.GetConnPasswordAsync(_memberToken, c.DeviceId);
            // Gives up when the attempt was superseded while the password was being fetched.
            if (seq != _connectAttemptSeq) return;
        }
        if (!string.IsNullOrEmpty(pw))
        {
            _pendingAutoPw = true;
            StartConnect(c.DeviceId, c.Label, pw, intent);
            return;
        }
        // Clears the Connecting state while the modal password prompt is open, so the 30 s timeout
        // cannot fire meanwhile.
        SetDeviceLiveState(null, null, ConnLiveState.None);
        var entered = Prompt.AskPassword(this, c.Label);
        if (entered is null)
        {
            _pendingConn = null;
            SetDeviceLiveState(c.DeviceId, c.Label, ConnLiveState.None);
            return;
        }
        _pendingAutoPw = false;
        StartConnect(c.DeviceId, c.Label, entered, intent);
    }

    private bool IsDeviceInAnyList(string? deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId)) return false;
        foreach (var c in AllConnVMs())
            if (c.DeviceId.Equals(deviceId, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private void OnRemoteIdKeyDown(object sender, KeyEventArgs e)
    { if (e.Key == Key.Enter) { idPopup.IsOpen = false; OnConnectById(sender, e); } }
    private bool _suppressIdSuggest;
    private void OnRemoteIdTextChanged(object sender, TextChangedEventArgs e)
    { UpdateManualRateLimitLabel(); if (!_suppressIdSuggest) ShowIdSuggestions(StripGrouping(txtRemoteId.Text)); }
    private void OnRemoteIdMouseUp(object sender, MouseButtonEventArgs e) => ShowIdSuggestions(StripGrouping(txtRemoteId.Text));
    private void ShowIdSuggestions(string filter)
    {
        var matches = App.Config.RecentRemoteIds
            .Where(x => !x.Equals(App.Config.DeviceId, StringComparison.OrdinalIgnoreCase))
            .Where(x => filter.Length == 0 || x.Contains(filter, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // No popup when the only suggestion equals what is already typed.
        if (matches.Count == 1 && matches[0].Equals(filter, StringComparison.OrdinalIgnoreCase)) matches.Clear();
        lstIdSuggest.ItemsSource = matches;
        idPopup.IsOpen = matches.Count > 0;
    }
    private void OnRemoteIdNavKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Down && idPopup.IsOpen && lstIdSuggest.Items.Count > 0)
        {
            lstIdSuggest.SelectedIndex = 0;
            (lstIdSuggest.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem)?.Focus();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape) idPopup.IsOpen = false;
    }
    private void OnIdSuggestKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && lstIdSuggest.SelectedItem is string picked) { PickSuggestedId(picked); e.Handled = true; }
        else if (e.Key == Key.Escape) { idPopup.IsOpen = false; txtRemoteId.Focus(); e.Handled = true; }
    }
    private void OnIdSuggestItemClick(object sender, MouseButtonEventArgs e)
    { if (sender is ListBoxItem { DataContext: string picked }) { PickSuggestedId(picked); e.Handled = true; } }
    private void PickSuggestedId(string id)
    {
        // Suppressed so setting the text does not reopen the suggestion popup.
        _suppressIdSuggest = true;
        txtRemoteId.Text = id;
        txtRemoteId.CaretIndex = id.Length;
        _suppressIdSuggest = false;
        idPopup.IsOpen = false;
        txtRemotePassword.Focus();
    }

    private int GetRemainingRateLimitSeconds(string deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId)) return 0;
        if (!_rateLimitedUntilByDevice.TryGetValue(deviceId, out var until)) return 0;
        // The remaining time is rounded up to whole seconds, with a minimum of 1; for example,
        // 1500 ms left shows 2. An expired entry is removed on this read.
        var kalan = until - Environment.TickCount64;
        if (kalan <= 0)
        {
            _rateLimitedUntilByDevice.Remove(deviceId);
            if (string.Equals(_lastManualRateLimitedId, deviceId, StringComparison.OrdinalIgnoreCase)) _lastManualRateLimitedId = null;
            return 0;
        }
        return Math.Max(1, (int)Math.Ceiling(kalan / 1000.0));
    }

    private void ClearRateLimit(string? deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId)) return;
        if (!_rateLimitedUntilByDevice.Remove(deviceId)) return;
        if (string.Equals(_lastManualRateLimitedId, deviceId, StringComparison.OrdinalIgnoreCase)) _lastManualRateLimitedId = null;
        UpdateRateLimitUi();
    }

    // true dönerse bağlantı denenebilir; false dönerse geri sayım sürüyordur ve arayüzde gösterilir
    private bool CheckRateLimitGate(string deviceId, bool fromManualBox)
    {
        if (GetRemainingRateLimitSeconds(deviceId) <= 0) return true;
        // Only manual-box attempts move the empty-box label to this id.
        if (fromManualBox && !string.IsNullOrWhiteSpace(deviceId)) _lastManualRateLimitedId = deviceId;
        UpdateRateLimitUi();
        return false;
    }

    private void StartRateLimitCountdown(string? deviceId, int seconds, bool fromManualBox)
    {
        // With no id the manual box text is used, and with that empty too the shared key
        // "__manual__". A count under one is raised to one second.
        var key = string.IsNullOrWhiteSpace(deviceId) ? StripGrouping(txtRemoteId?.Text ?? "") : deviceId.Trim();
        if (string.IsNullOrWhiteSpace(key)) key = "__manual__";
        _rateLimitedUntilByDevice[key] = Environment.TickCount64 + Math.Max(1, seconds) * 1000L;
        // The manual label follows ids typed by hand or not found in any list, since no row exists
        // to show their countdown.
        if (fromManualBox || !IsDeviceInAnyList(key)) _lastManualRateLimitedId = key;
        UpdateRateLimitUi();
        if (_rateLimitTimer is null)
        {
            _rateLimitTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _rateLimitTimer.Tick += (_, _) => UpdateRateLimitUi();
        }
        _rateLimitTimer.Start();
    }

    private void UpdateRateLimitUi()
    {
        var now = Environment.TickCount64;
        // Removes expired entries first, then rewrites every row's countdown text, and stops the 1
        // s timer once no entry is left.
        foreach (var kv in _rateLimitedUntilByDevice.ToArray())
            if (kv.Value <= now)
            {
                _rateLimitedUntilByDevice.Remove(kv.Key);
                if (string.Equals(_lastManualRateLimitedId, kv.Key, StringComparison.OrdinalIgnoreCase)) _lastManualRateLimitedId = null;
            }
        foreach (var vm in AllConnVMs())
        {
            var sn = GetRemainingRateLimitSeconds(vm.DeviceId);
            vm.RateLimitText = sn > 0 ? "⏳ " + Loc.T("RateLimit_Wait", FormatMinSec(sn)) : "";
        }
        UpdateManualRateLimitLabel();
        RefreshConnLiveBanner();
        if (_rateLimitedUntilByDevice.Count == 0) _rateLimitTimer?.Stop();
    }

    /// <summary>Manuel kutunun durum satırında rate-limit geri sayımını gösterir; geçici bilgi mesajı
    /// (Flash) varken dokunmaz.</summary>
    private void UpdateManualRateLimitLabel()
    {
        // A running flash keeps the status line; the countdown comes back when the flash timer
        // ends.
        if (_flashActive || lblStatus is null) return;
        var key = StripGrouping(txtRemoteId?.Text ?? "");
        // With an id in the box only that id's countdown is shown, or none.
        if (!string.IsNullOrWhiteSpace(key))
        {
            var sn = GetRemainingRateLimitSeconds(key);
            if (sn > 0) { lblStatus.Text = Loc.T("RateLimit_Wait", FormatMinSec(sn)); lblStatus.Visibility = Visibility.Visible; return; }
            lblStatus.Visibility = Visibility.Collapsed;
            return;
        }
        // Kutu boşsa: listede olmayan bir kimliğin süren geri sayımı gösterilir.
        if (!string.IsNullOrWhiteSpace(_lastManualRateLimitedId) && !IsDeviceInAnyList(_lastManualRateLimitedId))
        {
            var sn = GetRemainingRateLimitSeconds(_lastManualRateLimitedId);
            if (sn > 0)
            {
                var prefix = _lastManualRateLimitedId == "__manual__" ? "" : _lastManualRateLimitedId + " · ";
                lblStatus.Text = prefix + Loc.T("RateLimit_Wait", FormatMinSec(sn));
                lblStatus.Visibility = Visibility.Visible;
                return;
            }
        }
        // Last resort: the first running countdown for an id with no row in any list.
        foreach (var kv in _rateLimitedUntilByDevice.ToArray())
        {
            if (!IsDeviceInAnyList(kv.Key))
            {
                var sn = GetRemainingRateLimitSeconds(kv.Key);
                if (sn > 0)
                {
                    var prefix = kv.Key == "__manual__" ? "" : kv.Key + " · ";
                    lblStatus.Text = prefix + Loc.T("RateLimit_Wait", FormatMinSec(sn));
                    lblStatus.Visibility = Visibility.Visible;
                    return;
                }
            }
        }
        lblStatus.Visibility = Visibility.Collapsed;
    }
    private static string FormatMinSec(int totalSeconds)
    {
        totalSeconds = Math.Max(0, totalSeconds);
        // Minutes and zero-padded seconds; for example, 150 becomes "2:30" and 59 becomes "0:59".
        return $"{totalSeconds / 60}:{totalSeconds % 60:00}";
    }

    private void OnConnectById(object sender, RoutedEventArgs e) => ConnectByIdCore(ConnectIntent.Screen);
    private void OnFilesById(object sender, RoutedEventArgs e) => ConnectByIdCore(ConnectIntent.Files);
    private void ConnectByIdCore(ConnectIntent intent)
    {
        if (ListeKilitli()) return;
        var id = StripGrouping(txtRemoteId.Text);
        var rawPw = txtRemotePassword.Password;
        var digits = StripGrouping(rawPw);
        // A password made only of digits after grouping is removed is sent as digits; anything
        // else is sent exactly as typed. For example, "123 456" is sent as "123456".
        var pw = (digits.Length > 0 && digits.All(char.IsDigit)) ? digits : rawPw;

        if (string.IsNullOrWhiteSpace(id)) { Bildirim.Bilgi(this, Loc.T("Msg_EnterRemoteId")); txtRemoteId.Focus(); return; }
        // Connecting to this device's own id is refused before any request goes out.
        if (string.Equals(id, App.Config.DeviceId, StringComparison.OrdinalIgnoreCase)) { Bildirim.Uyari(this, Loc.T("Msg_OwnId")); return; }
        if (!CheckRateLimitGate(id, fromManualBox: true)) return;
        if (string.IsNullOrEmpty(pw)) { Bildirim.Bilgi(this, Loc.T("Msg_EnterPasswordForId")); txtRemotePassword.Focus(); return; }
        _pendingFromManualBox = true;
        // A throwaway row stands in for the target, so a wrong-password retry can prompt again.
        _pendingConn = new ConnVM { DeviceId = id, Label = id, Online = true };
        _pendingAutoPw = false;
        StartConnect(id, id, pw, intent);
    }

    public void OtoriteBaglanIste(string? acilisId = null)
    {
        var istek = StripGrouping(acilisId ?? "");
        // With no launch id, a pending request is read through OtoriteKopru.
        if (string.IsNullOrEmpty(istek)) istek = StripGrouping(RentaZa.Agent.OtoriteKopru.IstekOku() ?? "");
        if (string.IsNullOrEmpty(istek)) return;
        // Cleared so the launch id is used only once.
        App.AcilisOtoriteId = null;
        _ = BaglanOtoriteAsync(istek);
    }

    private async Task BaglanOtoriteAsync(string deviceId)
    {
        if (_otoriteBaglaniyor) return;
        _otoriteBaglaniyor = true;
        try
        {
            if (string.Equals(deviceId, App.Config.DeviceId, StringComparison.OrdinalIgnoreCase))
            { Bildirim.Uyari(this, Loc.T("Msg_OwnId"), 4400); return; }
            var pw = RentaZa.Agent.OtoriteKopru.ElAl(deviceId);
            if (string.IsNullOrEmpty(pw)) { Bildirim.Uyari(this, Loc.T("Otorite_NoHandoff"), 4400); return; }
            // Waits up to 10 × 800 ms = 8 s for a connected client and then goes on anyway;
            // StartConnect then retries the server itself.
            for (int i = 0; i < 10 && (_client is null || !_client.IsConnected); i++) await Task.Delay(800);
            _pendingFromManualBox = false;
            _pendingConn = new ConnVM { DeviceId = deviceId, Label = deviceId, Online = true };
            _pendingAutoPw = false;
            StartConnect(deviceId, deviceId, pw, ConnectIntent.Screen);
        }
        finally { _otoriteBaglaniyor = false; }
    }

    private enum ConnectIntent { Screen, Files }

    private async void StartConnect(string deviceId, string deviceName, string password, ConnectIntent intent)
    {
        // The counter is incremented again here, so this method's own awaits can be superseded by
        // later attempts or by the timeout.
        var seq = ++_connectAttemptSeq;
        SetDeviceLiveState(deviceId, deviceName, ConnLiveState.Connecting);
        if (_pendingFromManualBox || !IsDeviceInAnyList(deviceId)) Flash(Loc.T("Status_ConnectingBadge"));
        if (_client is null || !_client.IsConnected)
        {
            // Waits for a reconnect already running instead of starting another, checking every
            // 200 ms whether this attempt was superseded.
            while (_serverReconnectBusy)
            {
                await Task.Delay(200);
                if (seq != _connectAttemptSeq) return;
            }
            if (_client is null || !_client.IsConnected) await SunucuyaYenidenDeneAsync();
            if (seq != _connectAttemptSeq) return;
        }
        if (_client is null || !_client.IsConnected)
        { SetDeviceLiveState(deviceId, deviceName, ConnLiveState.None); Bildirim.Bilgi(this, Loc.T("Msg_NotConnected")); return; }

        // Aynı cihazı izleyen bir pencere zaten açıksa kullanıcıya sor: mevcut pencereye geç / yeniden bağlan / iptal.
        if (intent == ConnectIntent.Screen)
        {
            // Looks for an open window on the same device. The user can switch to it, connect
            // again or cancel; connecting again takes a new sequence value.
            var hedef = _remotes.FirstOrDefault(w => CiftIzleme.Uyar(new[] { (w.DeviceId, w.IsAwaitingReconnect) }, deviceId));
            if (hedef is not null)
            {
                var ad = string.IsNullOrWhiteSpace(deviceName) ? deviceId : deviceName;
                SetDeviceLiveState(null, null, ConnLiveState.None);
                var karar = Prompt.CiftIzlemeSor(this, ad);
                if (karar == Prompt.CiftIzlemeKarari.Iptal)
                { SetDeviceLiveState(deviceId, deviceName, ConnLiveState.None); _pendingConn = null; _pendingAutoPw = false; return; }
                if (karar == Prompt.CiftIzlemeKarari.MevcutPencereyeGit)
                {
                    SetDeviceLiveState(deviceId, deviceName, ConnLiveState.None); _pendingConn = null; _pendingAutoPw = false;
                    hedef.OneCikar();
                    return;
                }
                seq = ++_connectAttemptSeq;
                SetDeviceLiveState(deviceId, deviceName, ConnLiveState.Connecting);
            }
        }

        // Lisans ön kontrolü: hak yoksa duvar hemen gösterilir (sunucu kuralının yerini tutmaz).
        if (!await EnsureCanConnectAsync())
        {
            // Resets the banner only if no newer attempt has taken it over.
            if (seq == _connectAttemptSeq) SetDeviceLiveState(deviceId, deviceName, ConnLiveState.None);
            return;
        }
        if (seq != _connectAttemptSeq) return;

        _pendingDeviceName = deviceName; _pendingDeviceId = deviceId; _pendingPassword = password; _pendingIntent = intent;
        var elleGirildi = !_pendingAutoPw;
        var srpDestekli = _deviceInfo.TryGetValue(deviceId, out var info) && info.SupportsSrp;
        // SRP is flagged only for a typed password to a device whose list entry reports SRP
        // support.
        _pendingUsedSrp = elleGirildi && srpDestekli;
        try
        {
            // Set before the await, so a result that comes back during the call is already treated
            // as this user's request.
            _userConnectPending = true;
            await _client.ConnectToDeviceAsync(deviceId, password, elleGirildi, srpDestekli, false);
        }
        catch (Exception ex)
        {
            if (seq != _connectAttemptSeq) return;
            SetDeviceLiveState(deviceId, deviceName, ConnLiveState.None);
            _userConnectPending = false; _pendingConn = null; _pendingAutoPw = false;
            Bildirim.Uyari(this, ex.Message);
            // Soket kopmuşsa arka planda yeniden bağlanmaya başla.
            if (_client is null || !_client.IsConnected)
                StartServerReconnect();
        }
    }

    private void OnConnMenu(object sender, RoutedEventArgs e)
    {
        if (TagOf<ConnVM>(sender) is not { } c || sender is not FrameworkElement fe) return;
        // Null for rows outside own groups; the move and delete handlers then only add or only
        // remove.
        var group = _groups.FirstOrDefault(g => g.Items.Contains(c));
        var menu = new ContextMenu();
        var moveTo = new MenuItem { Header = Loc.T("Menu_MoveToGroup") };
        foreach (var g in _groups.Where(g => !ReferenceEquals(g, group)))
        {
            var target = g;
            var sub = new MenuItem { Header = g.Name };
            sub.Click += async (_, _) =>
            {
                // Moves the same ConnVM object between groups and saves the whole list.
                group?.Items.Remove(c);
                target.Items.Add(c);
                await SaveGroupsAsync();
            };
            moveTo.Items.Add(sub);
        }
        if (moveTo.Items.Count == 0) moveTo.IsEnabled = false;
        menu.Items.Add(moveTo);

        var edit = new MenuItem { Header = Loc.T("Menu_Edit") };
        edit.Click += async (_, _) =>
        {
            var oldId = c.DeviceId;
            var hadSaved = !string.IsNullOrEmpty(App.Config.GetSavedConnPassword(oldId));
            var duzen = Prompt.AskConnection(this, Loc.T("Title_EditConnection"), c.DeviceId, c.Label, hadSaved);
            if (duzen is null) return;
            c.DeviceId = duzen.DeviceId;
            c.Label = string.IsNullOrWhiteSpace(duzen.Label) ? duzen.DeviceId : duzen.Label;
            c.Online = _online.Contains(c.DeviceId);
            // When the id changes, the saved password moves to the new id unless a new one was
            // typed or clearing was asked for.
            if (!string.Equals(oldId, c.DeviceId, StringComparison.OrdinalIgnoreCase))
            {
                var keptOld = App.Config.GetSavedConnPassword(oldId);
                App.Config.RemoveSavedConnPassword(oldId);
                if (!string.IsNullOrEmpty(keptOld) && string.IsNullOrEmpty(duzen.NewPassword) && !duzen.ClearPassword)
                    App.Config.SetSavedConnPassword(c.DeviceId, keptOld);
            }
            if (duzen.ClearPassword) App.Config.RemoveSavedConnPassword(c.DeviceId);
            else if (!string.IsNullOrEmpty(duzen.NewPassword)) SaveConnPasswordEverywhere(c.DeviceId, duzen.NewPassword);
            RefreshRecentConnections();
            await SaveGroupsAsync();
        };
        menu.Items.Add(edit);

        var creds = new MenuItem { Header = Loc.T("Menu_UpdateCredentials") };
        creds.Click += async (_, _) =>
        {
            var eskiId = c.DeviceId;
            var hadSaved = !string.IsNullOrEmpty(App.Config.GetSavedConnPassword(eskiId));
            var cred = Prompt.AskSavedCredentials(this, c.Label, eskiId, hadSaved);
            if (cred is null) return;
            var yeniId = cred.DeviceId;
            if (!string.Equals(eskiId, yeniId, StringComparison.OrdinalIgnoreCase))
            {
                c.DeviceId = yeniId; c.Online = _online.Contains(yeniId);
                var kept = App.Config.GetSavedConnPassword(eskiId);
                App.Config.RemoveSavedConnPassword(eskiId);
                if (!string.IsNullOrEmpty(kept) && string.IsNullOrEmpty(cred.NewPassword) && !cred.ClearPassword)
                    App.Config.SetSavedConnPassword(yeniId, kept);
            }
            if (cred.ClearPassword) App.Config.RemoveSavedConnPassword(yeniId);
            else if (!string.IsNullOrEmpty(cred.NewPassword)) SaveConnPasswordEverywhere(yeniId, cred.NewPassword);
            RefreshRecentConnections();
            await SaveGroupsAsync();

            // A new password from the dialog wins, otherwise the stored one. An open window for
            // the old or new id is pointed at the new target; otherwise a fresh connect starts.
            var pw = cred.NewPassword ?? App.Config.GetSavedConnPassword(yeniId) ?? "";
            var acikPencere = _remotes.FirstOrDefault(w => string.Equals(w.DeviceId, eskiId, StringComparison.OrdinalIgnoreCase) || string.Equals(w.DeviceId, yeniId, StringComparison.OrdinalIgnoreCase));
            if (acikPencere is not null)
            {
                acikPencere.YenidenHedefle(yeniId, pw, c.Label);
            }
            else
            {
                _pendingConn = c; _pendingAutoPw = true;
                StartConnect(yeniId, c.Label, pw, ConnectIntent.Screen);
            }
        };
        menu.Items.Add(creds);

        var del = new MenuItem { Header = Loc.T("Menu_Delete") };
        del.Click += async (_, _) =>
        {
            group?.Items.Remove(c);
            // The saved password is removed only when no other group still holds the same id.
            if (!_groups.SelectMany(g => g.Items).Any(x => string.Equals(x.DeviceId, c.DeviceId, StringComparison.OrdinalIgnoreCase)))
                App.Config.RemoveSavedConnPassword(c.DeviceId);
            RefreshRecentConnections();
            await SaveGroupsAsync();
        };
        menu.Items.Add(del);
        menu.PlacementTarget = fe; menu.IsOpen = true;
    }

    // ---------- Bağlantı olayları ----------
    private void WireEvents(ConsoleClient client)
    {
        client.DeviceListReceived += list => Dispatcher.Invoke(async () =>
        {
            // Replaces both sets with the full list, marks the server as healthy and asks waiting
            // windows whose peer is online to reconnect.
            _online.Clear();
            _deviceInfo.Clear();
            foreach (var d in list)
            { if (d.Online) _online.Add(d.DeviceId); _deviceInfo[d.DeviceId] = d; }
            _cihazListesiAlindi = true;
            _connFailed = false;
            _sunucuFailSayisi = 0;
            RefreshOnline();
            UpdateStates();
            // Çevrimiçi görünen cihazların bekleyen pencereleri yeniden bağlanmayı dener.
            foreach (var w in _remotes.ToList())
                if (_online.Contains(w.DeviceId)) w.OnPeerCameOnline();
            // Retries the member login once a server list arrives; a logged-in member with no
            // devices loaded yet reloads devices and groups.
            if (!_memberLoggedIn && App.Config.RememberMe && !string.IsNullOrEmpty(App.Config.GetMemberToken()))
            { await TryAutoLoginAsync(); if (_memberLoggedIn) await UyeSonrasiYukle(_acilisUye); }
            else if (_memberLoggedIn && _myDevices.Count == 0 && !ListeKilitli()) { await LoadMyDevicesAsync(); await LoadGroupsAsync(); }
        });
        client.PresenceChanged += p => Dispatcher.Invoke(() =>
        {
            // Updates one id and wakes any window waiting for that device.
            if (p.Online) _online.Add(p.DeviceId); else _online.Remove(p.DeviceId);
            RefreshOnline();
            if (p.Online)
                foreach (var w in _remotes.ToList())
                    if (AyniCihazKimligi(w.DeviceId, p.DeviceId)) w.OnPeerCameOnline();
        });
        client.ServerError += (kod, mesaj) => Dispatcher.BeginInvoke(() =>
        {
            // Yalnızca geçerli istemcinin mesajları işlenir.
            if (!ReferenceEquals(client, _client)) return;
            // On account-removed, every remote window is told the account was closed, then the
            // member is logged out.
            if (kod == "account-removed")
            {
                foreach (var w in _remotes.ToList()) w.HesapKapatildi();
                DoLogout();
                Bildirim.Uyari(this, Loc.T("Account_Removed"), 4400);
            }
            else if (kod == "license-login-replaced")
            {
                Bildirim.Uyari(this, string.IsNullOrWhiteSpace(mesaj)
                    ? Loc.T("License_LoginReplaced")
                    : mesaj, 4400);
            }
        });
        client.ConnectResult += r => Dispatcher.BeginInvoke(() =>
        {
            // Yalnızca geçerli istemcinin sonuçları işlenir.
            if (!ReferenceEquals(client, _client)) return;
            // Otomatik geri bağlanma bekleyen pencere sonucu kendisi üstlenir.
            var resultDeviceId = !string.IsNullOrEmpty(r.TargetDeviceId) ? r.TargetDeviceId : _client?.LastConnectDeviceId;
            // The result's id comes from the result itself, falling back to the client's last
            // connect target.
            var otoWin = _remotes.FirstOrDefault(w => w.IsAwaitingReconnect && AyniCihazKimligi(w.DeviceId, resultDeviceId));
            // Sonuç kullanıcının bekleyen isteğine aitse bekleyen pencere onu almaz.
            bool kullaniciIstegineAit = _userConnectPending && (string.IsNullOrEmpty(resultDeviceId) || AyniCihazKimligi(_pendingDeviceId, resultDeviceId));
            // Results for a window waiting to reconnect are handled by that window, including
            // rate-limit countdowns and trial ends; a default of 150 s applies when the server
            // gives no retry time.
            if (otoWin is not null && !kullaniciIstegineAit)
            {
                if (r.Ok && Guid.TryParse(r.SessionId, out var yeniOto)) otoWin.Rebind(yeniOto);
                // 429 rate-limit otomatik geri bağlanmaya da uygulanır
                else if (r.Reason == "rate-limited")
                    StartRateLimitCountdown(resultDeviceId, r.RetryAfterSeconds ?? 150, false);
                else if (r.Reason == "trial-expired")
                { foreach (var w in _remotes.Where(w => AyniCihazKimligi(w.DeviceId, resultDeviceId)).ToList()) w.CloseFromTrial(); NotifyTrialExpired(); }
                else if (r.Reason == "sleep-ended")
                    otoWin.UykuIleSonlandir();
                else if (r.Reason == "rejected")
                    otoWin.OnRejected();
                else otoWin.OnReconnectFailed();
                return;
            }
            if (!kullaniciIstegineAit)
            {
                // Kullanıcı isteği olmayan başarılı sonuç: pencere açılmaz, oturum kapatılır.
                if (r.Ok && Guid.TryParse(r.SessionId, out var sapmaBaglantiId))
                {
                    if (otoWin is not null) { otoWin.Rebind(sapmaBaglantiId); return; }
                    RemoteWindow.GpuLog($"[connect] sapmış/zaman aşımı sonrası ConnectResult (oturum {sapmaBaglantiId}, cihaz {resultDeviceId}) — kullanıcı isteği yok, pencere açılmadı, oturum kapatıldı");
                    _ = _client!.CloseSessionAsync(sapmaBaglantiId, "duplicate-reconnect");
                }
                return;
            }
            var userPending = _userConnectPending;
            var manualBox = _pendingFromManualBox;
            _userConnectPending = false;
            _pendingFromManualBox = false;
            // The counter is incremented so the Connecting timeout and any late await from this
            // attempt are ignored.
            _connectAttemptSeq++;
            var rDeviceId = _pendingDeviceId ?? resultDeviceId;
            var rName = _pendingDeviceName;
            if (r.Ok && Guid.TryParse(r.SessionId, out var id))
            {
                ClearRateLimit(rDeviceId);
                if (otoWin is not null)
                {
                    SetDeviceLiveState(otoWin.DeviceId, otoWin.DeviceName, ConnLiveState.Connected, autoHideMs: 2500);
                    otoWin.Rebind(id);
                    return;
                }
                if (!userPending)
                {
                    RemoteWindow.GpuLog($"[connect] sapmış/zaman aşımı sonrası ConnectResult (oturum {id}) — kullanıcı isteği yok, pencere açılmadı, oturum kapatıldı");
                    _ = _client!.CloseSessionAsync(id, "duplicate-reconnect");
                    if (_bannerTransientState == ConnLiveState.Connecting)
                        SetDeviceLiveState(null, null, ConnLiveState.None);
                    return;
                }
                // On success the label is resolved, the device is added to recents, and the
                // password is stored locally and, for members, on the account.
                if (!string.IsNullOrWhiteSpace(_pendingDeviceId))
                {
                    var properName = ResolveDeviceLabel(_pendingDeviceId, _pendingDeviceName);
                    _pendingDeviceName = properName;
                    rName = properName;
                    App.Config.AddRecentRemoteId(_pendingDeviceId, properName);
                    RefreshRecentConnections();
                    if (!string.IsNullOrEmpty(_pendingPassword))
                        App.Config.SetSavedConnPassword(_pendingDeviceId, _pendingPassword);
                    if (_memberLoggedIn && !string.IsNullOrEmpty(_memberToken) && !string.IsNullOrEmpty(_pendingPassword))
                        _ = _api.SaveConnPasswordAsync(_memberToken, _pendingDeviceId, _pendingPassword); // hesaba da kaydet
                }
                SetDeviceLiveState(rDeviceId, rName, ConnLiveState.Connected, autoHideMs: 2500);
                if (manualBox || string.IsNullOrWhiteSpace(rDeviceId) || !IsDeviceInAnyList(rDeviceId))
                    Flash(Loc.T("Status_ConnectedBadge"));
                _pendingConn = null;
                _pendingAutoPw = false;
                _pendingUsedSrp = false;
                // The intent saved by StartConnect picks a file window or a remote window. Both
                // count as outgoing, and their close handlers decrement the counter.
                if (_pendingIntent == ConnectIntent.Files)
                {
                    var files = new FileTransferWindow(_client!, id, _pendingDeviceName ?? "", true);
                    _fileWindows.Add(files);
                    OnOutgoingOpened();
                    files.Closed += (_, _) => { _fileWindows.Remove(files); OnOutgoingClosed(); };
                    files.Show();
                }
                else
                {
                    var remote = new RemoteWindow(_client!, id, _pendingDeviceId ?? "", _pendingPassword ?? "",
                                                   _pendingDeviceName ?? Loc.T("DefaultRemoteName")) { Panel = this };
                    _remotes.Add(remote);
                    OnOutgoingOpened();
                    remote.OturumKapandi += (_, _) => { _remotes.Remove(remote); OnOutgoingClosed(); };
                    remote.AcVeyaSekmeOlarakEkle();
                }
            }
            else
            {
                // A failure nobody asked for only clears a leftover Connecting banner.
                if (!userPending)
                {
                    if (_bannerTransientState == ConnLiveState.Connecting)
                        SetDeviceLiveState(null, null, ConnLiveState.None);
                    return;
                }
                if (r.Reason == "rate-limited")
                {
                    SetDeviceLiveState(rDeviceId, rName, ConnLiveState.None);
                    _pendingConn = null;
                    _pendingAutoPw = false;
                    // Without a retry time from the server the countdown is 150 s; for example, a
                    // reply with 60 starts a 1:00 countdown.
                    StartRateLimitCountdown(rDeviceId ?? "", r.RetryAfterSeconds ?? 150, manualBox);
                    return;
                }
                if (r.Reason == "trial-expired")
                { SetDeviceLiveState(rDeviceId, rName, ConnLiveState.None);
                  foreach (var w in _remotes.Where(w => w.DeviceId == _client!.LastConnectDeviceId).ToList()) w.CloseFromTrial();
                  _pendingConn = null; _pendingAutoPw = false;
                  NotifyTrialExpired(); return; }
                if (r.Reason == "trial-channel")
                {
                    SetDeviceLiveState(rDeviceId, rName, ConnLiveState.None);
                    _pendingConn = null;
                    _pendingAutoPw = false;
                    ShowLisansSiniri(Loc.T("License_TrialChannel"));
                    return;
                }
                if (r.Reason == "license-channel")
                {
                    SetDeviceLiveState(rDeviceId, rName, ConnLiveState.None);
                    _pendingConn = null;
                    _pendingAutoPw = false;
                    ShowLisansSiniri(Loc.T("License_PaidChannel"));
                    return;
                }
                // A waiting window still reached here gets the failure handed over instead of a
                // user message.
                if (otoWin is not null)
                {
                    if (r.Reason == "sleep-ended")
                        otoWin.UykuIleSonlandir();
                    else if (r.Reason == "rejected")
                        otoWin.OnRejected();
                    else otoWin.OnReconnectFailed();
                    return;
                }
                if (r.Reason == "wrong-password" && _pendingConn is { } retryConn)
                {
                    // A rejected auto password is deleted, so the next attempt prompts instead of
                    // sending it again.
                    if (_pendingAutoPw) App.Config.RemoveSavedConnPassword(retryConn.DeviceId);
                    SetDeviceLiveState(null, null, ConnLiveState.None);
                    var retry = Prompt.AskPassword(this, retryConn.Label);
                    if (retry is null) { SetDeviceLiveState(retryConn.DeviceId, retryConn.Label, ConnLiveState.None); _pendingConn = null; _pendingAutoPw = false; return; }
                    _pendingAutoPw = false;
                    StartConnect(retryConn.DeviceId, retryConn.Label, retry, _pendingIntent);
                    return;
                }
                if (r.Reason == "offline")
                {
                    ShowOfflineStatus(rDeviceId, rName);
                    _pendingConn = null; _pendingAutoPw = false;
                    return;
                }
                if (r.Reason == "timeout")
                {
                    SetDeviceLiveState(null, null, ConnLiveState.None);
                    _pendingConn = null; _pendingAutoPw = false;
                    Flash(Loc.T("Status_ConnectTimeout"));
                    return;
                }
                // Any other reason is shown as text through ReasonText.
                SetDeviceLiveState(rDeviceId, rName, ConnLiveState.None);
                _pendingConn = null; _pendingAutoPw = false;
                Bildirim.Uyari(this, ReasonText(r.Reason), 4400);
            }
        });
        client.Disconnected += msg => Dispatcher.Invoke(() =>
        {
            // Eski istemcinin geç gelen kopma olayı yok sayılır.
            if (!ReferenceEquals(client, _client)) return;
            _cihazListesiAlindi = false;
            _connFailed = true;
            _sunucuFailSayisi++;
            BuBilgisayarDurumunuYenile();
            UpdateStates();
            if (client.P2pKaliciOturumVar)
                RemoteWindow.GpuLog("[p2p] sunucu koptu — doğrudan hat yaşıyor, oturumlar bırakıldı.");
            StartServerReconnect();
        });
    }

    private void OnGucModu(object? sender, PowerModeChangedEventArgs e)
    {
        // Acts only on resume. Every remote and file window is closed, and the tick is stored so
        // AutoConnectAsync also ends sessions it would otherwise hand over.
        if (e.Mode != PowerModes.Resume) return;
        _ = Dispatcher.BeginInvoke(() =>
        {
            _uykuUyandiTick = Environment.TickCount64;
            RemoteWindow.GpuLog("[uyku] bu PC uyandı — açık uzak oturumlar kapatılıyor.");
            foreach (var win in _remotes.ToList())
            {
                try { win.UykuIleSonlandir(); }
                catch { }
            }
            foreach (var win in _fileWindows.ToList())
            {
                try { win.Close(); }
                catch { }
            }
        });
    }

    protected override async void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // Force-closes remote windows and cancels transfers before closing file windows, then
        // disposes the client last, once nothing uses it any more.
        foreach (var rw in _remotes.ToList())
        {
            try { rw.ZorlaKapat(); }
            catch { }
        }
        foreach (var win in _fileWindows.ToList())
        {
            try
            {
                (win as FileTransferWindow)?.TumAktarimlariIptalEtVeKapatmayaHazirla();
                win.Close();
            }
            catch { }
        }
        if (_client is not null) await _client.DisposeAsync();
    }

    /// <summary>
    /// Maps server reason codes to localised text; unknown codes are shown inside a generic message
    /// that includes the code.
    /// </summary>
    private static string ReasonText(string? reason) => reason switch
    {
        "offline"             => Loc.T("Reason_Offline"),
        "wrong-password"      => Loc.T("Reason_WrongPw"),
        "unattended-disabled" => Loc.T("Reason_Unattended"),
        "rejected"            => Loc.T("Reason_Rejected"),
        "timeout"             => Loc.T("Reason_Timeout"),
        "rate-limited"        => Loc.T("Reason_RateLimited"),
        "not-authorized"      => Loc.T("Reason_NotAuthorized"),
        "sleep-ended"         => Loc.T("Reason_SleepEnded"),
        "trial-channel"       => Loc.T("License_TrialChannel"),
        "license-channel"     => Loc.T("License_PaidChannel"),
        "license-list"        => Loc.T("Package_Required"),
        "license-login-replaced" => Loc.T("License_LoginReplaced"),
        _                     => Loc.T("Reason_Generic", reason ?? ""),
    };

    // Cihaz kimliği karşılaştırıcısı: boşluklar atılır, büyük/küçük harf gözetilmez.
    private sealed class CihazIdKarsilastirici : IEqualityComparer<string>
    {
        /// <summary>
        /// Shared instance used by the lookup sets, dictionaries and AyniCihazKimligi.
        /// </summary>
        public static readonly CihazIdKarsilastirici Ornek = new();

        /// <summary>
        /// Removes all spaces; null or whitespace becomes an empty string. For example, "123 456
        /// 789" becomes "123456789", so both spellings compare equal.
        /// </summary>
        private static string Norm(string? s)
            => string.IsNullOrWhiteSpace(s) ? "" : s.Replace(" ", "").Trim();

        public bool Equals(string? x, string? y)
            => string.Equals(Norm(x), Norm(y), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Hashes the same normalised form that Equals compares, so equal ids always land in the
        /// same hash bucket.
        /// </summary>
        public int GetHashCode(string obj)
            => StringComparer.OrdinalIgnoreCase.GetHashCode(Norm(obj));
    }
}
