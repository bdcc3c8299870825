/*
 * Loads the persisted settings into the window's controls and writes the General, Recording and
 * Performance choices back only when Save is pressed. Language, permanent password, license,
 * account and unattended-service actions take effect at once from their own handlers. A navigation
 * list shows one of six panels at a time. The window reads and changes the static App.Config and
 * App.Member* state it shares with the rest of the app. The license and two-factor cards are
 * filled by fire-and-forget tasks and fetched again after actions that change them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using RentaZa.Core.Protocol;
using RentaZa.Agent.Service;
using RentaZa.Agent;

namespace RentaZa.Panel;

/// <summary>Ayarlar penceresi — Ayarlar / Hesabım sekmeleriyle.</summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// Cached server state that decides whether the toggle button disables two-factor or opens
    /// setup; it is flipped locally after a successful disable or setup, so no new fetch is needed.
    /// </summary>
    bool _twoFactorEnabled;          // hesabın güncel iki adımlı doğrulama durumu
    readonly LicenseClient _license = new();   // lisans & deneme sistemi istemcisi
    /// <summary>
    /// Shared by the two-factor and account-deletion calls; OnChangeMemberPassword builds its own
    /// MembershipClient instead.
    /// </summary>
    readonly MembershipClient _membershipApi = new(); // ÜYELİK + KÖPRÜ uçları (iki-adım, hesap silme)

    public SettingsWindow()
    {
        // Must run first: every named control is null until the XAML has been loaded.
        InitializeComponent();
        FlowDirection = Loc.Flow;

        chkAutoStart.IsChecked = App.Config.AutoStart;
        chkMergeTabs.IsChecked = App.Config.MergeConnectionsInTabs;
        chkHideWallpaper.IsChecked = App.Config.HideWallpaperOnConnect;
        chkDisableHwEncode.IsChecked = App.Config.DisableHardwareEncoding;
        chkRecordSessions.IsChecked = App.Config.RecordIncomingSessions;
        // Stored day count mapped to combo index, the inverse of the mapping in OnSave; an
        // unlisted value such as 14 shows as index 1, so saving without touching the combo
        // rewrites it as 30.
        cmbRetention.SelectedIndex = App.Config.RecordingRetentionDays switch
        {
            7 => 0,
            30 => 1,
            90 => 2,
            0 => 3,   // 0 = sınırsız
            _ => 1
        };
        RefreshPermanentPwUi();
        RefreshUnattendedStatus();
        lblAboutVersion.Text = "RentaZa " + AppBuild.Version;

        foreach (var name in Loc.Names)
            cmbLang.Items.Add(name);
        // Set after the items are filled; because it equals Loc.CurrentIndex, OnLanguageChanged
        // returns early if it fires here.
        cmbLang.SelectedIndex = Loc.CurrentIndex;

        // The member card and the two-factor fetch need both a token and an email; otherwise the
        // section keeps its XAML visibility.
        if (!string.IsNullOrEmpty(App.MemberToken) && !string.IsNullOrEmpty(App.MemberEmail))
        {
            memberSection.Visibility = Visibility.Visible;
            lblMemberName.Text = string.IsNullOrWhiteSpace(App.MemberName) ? Loc.T("RentaZaMember") : App.MemberName;
            lblMemberEmail.Text = App.MemberEmail;
            // Discarded task: the constructor does not wait, and the label updates when the server
            // answers.
            _ = RefreshTwoFactorStatusAsync();
        }

        _ = RefreshLicenseAsync();
        // Selects the first navigation item so that its panel is the one shown on open.
        navList.SelectedIndex = 0;
    }

    void OnNavChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire while the XAML is still loading, before the panels exist,
        // hence the null check on panelGeneral.
        if (panelGeneral == null || navList.SelectedItem is not System.Windows.Controls.ListBoxItem item) return;
        var tag = item.Tag as string;
        // Exactly one panel is visible, the one whose tag matches; an unknown tag collapses them
        // all.
        panelGeneral.Visibility    = tag == "general"     ? Visibility.Visible : Visibility.Collapsed;
        panelAccount.Visibility    = tag == "account"     ? Visibility.Visible : Visibility.Collapsed;
        panelUnattended.Visibility = tag == "unattended"  ? Visibility.Visible : Visibility.Collapsed;
        panelRecording.Visibility  = tag == "recording"   ? Visibility.Visible : Visibility.Collapsed;
        panelPerformance.Visibility = tag == "performance" ? Visibility.Visible : Visibility.Collapsed;
        panelAbout.Visibility      = tag == "about"       ? Visibility.Visible : Visibility.Collapsed;
        scrollMain.ScrollToTop();
    }

    void OnLanguageChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // A negative index means nothing is selected; an equal index means no real change, which
        // also absorbs the constructor's initial assignment.
        if (cmbLang.SelectedIndex < 0 || cmbLang.SelectedIndex == Loc.CurrentIndex) return;
        Loc.SetLanguageIndex(cmbLang.SelectedIndex);
        App.Config.Language = Loc.CurrentCode;
        // Saved immediately, independent of the Save button.
        App.Config.Save();
        FlowDirection = Loc.Flow;
        // Texts built in code from Loc.T are re-applied so they appear in the new language; the
        // two-factor labels are not refreshed here.
        RefreshPermanentPwUi();
        RefreshUnattendedStatus();
        _ = RefreshLicenseAsync(); // Lisans kartı dil değişimine tepki versin.
    }

    // Lisans kartı — durum çekilip metin ayarlanır.
    async Task RefreshLicenseAsync()
    {
        // The status request is keyed by the hardware ID that DonanimKimlik.Getir derives from the
        // stored DeviceId.
        var s = await _license.StatusAsync(DonanimKimlik.Getir(App.Config.DeviceId));
        if (s.Tur == "LISANSLI")
        {
            lblLicStatus.Text = s.BitisUtc.HasValue
                ? Loc.T("Licensed_Until", s.BitisUtc.Value.ToLocalTime().ToString("dd.MM.yyyy"))
                : Loc.T("Licensed");
        }
        else if (s.Aktif)
        {
            // Remaining seconds become whole minutes by integer division, for example 359 s gives
            // 5.
            var kala = Math.Max(0, s.KalanSaniye) / 60;   // dakika hassasiyeti
            // A negative remaining time shows the plain trial label without a minute count.
            lblLicStatus.Text = s.KalanSaniye < 0
                ? Loc.T("Trial")
                : Loc.T("Trial_MinLeft", kala);
        }
        else
        {
            lblLicStatus.Text = Loc.T("Trial_Expired");
        }
    }

    async void OnEnterLicenseKey(object sender, RoutedEventArgs e)
    {
        var s = await _license.StatusAsync(DonanimKimlik.Getir(App.Config.DeviceId));
        // The current status is handed to the prompt; an empty or blank answer cancels.
        var key = Prompt.AskLicenseKey(this, s);
        if (string.IsNullOrWhiteSpace(key)) return;
        // ActivateAsync receives the raw DeviceId and the trimmed key, whereas StatusAsync
        // received the derived hardware ID.
        var sonuc = await _license.ActivateAsync(App.Config.DeviceId, key.Trim());
        if (sonuc.Ok) Bildirim.Basari(this, sonuc.Mesaj ?? Loc.T("Msg_LicenseActivated"), 3200);
        else Bildirim.Uyari(this, sonuc.Mesaj ?? Loc.T("Msg_KeyInvalid"), 4400);
        // The card is refreshed whatever the activation result was.
        await RefreshLicenseAsync();
    }

    // Hesap şifresi değiştir — eski şifre + yeni şifre iste, API'ye gönder (giriş oturumu gerekir).
    async void OnChangeMemberPassword(object sender, RoutedEventArgs e)
    {
        var token = App.MemberToken;
        if (string.IsNullOrEmpty(token)) return;
        var pair = Prompt.AskChangePassword(this);
        // A null pair means the prompt was cancelled.
        if (pair is null) return;
        var (eski, yeni) = pair.Value;
        var sonuc = await new MembershipClient().ChangePasswordAsync(token, new ChangePasswordRequest { OldPassword = eski, NewPassword = yeni });
        if (sonuc.Ok) Bildirim.Basari(this, Loc.T("Msg_PwChanged"), 3200);
        else Bildirim.Uyari(this, sonuc.Error ?? Loc.T("Msg_PwChangeFailed"), 4400);
    }

    async Task RefreshTwoFactorStatusAsync()
    {
        var token = App.MemberToken;
        // Without a session there is nothing to ask, and the cached flag stays false.
        if (string.IsNullOrEmpty(token)) return;
        var status = await _membershipApi.TwoFactorStatusAsync(token);
        _twoFactorEnabled = status.Enabled;
        UpdateTwoFactorUi();
    }

    void UpdateTwoFactorUi()
    {
        if (_twoFactorEnabled)
        {
            lblTwoFactorStatus.Text = Loc.T("TwoFactor_StatusOn");
            btnTwoFactor.Content = Loc.T("TwoFactor_Disable");
        }
        else
        {
            lblTwoFactorStatus.Text = Loc.T("TwoFactor_StatusOff");
            btnTwoFactor.Content = Loc.T("TwoFactor_Enable");
        }
    }

    async void OnDeleteAccount(object sender, RoutedEventArgs e)
    {
        var token = App.MemberToken;
        if (string.IsNullOrEmpty(token)) return;

        // The fifth element of the preview tuple is discarded; if the preview fails, no
        // confirmation prompt is shown at all.
        var (onizOk, eposta, altKullaniciAdet, cihazAdet, _, ikiAdimli) = await _membershipApi.HesapSilmeOnizlemeAsync(token);
        if (!onizOk)
        {
            Bildirim.Hata(this, Loc.T("Err_ServerUnreachable"), 5200);
            return;
        }

        // The prompt receives the email, sub-user count, device count and two-factor flag; it
        // returns null on cancel, or the password and TOTP to send.
        var sonuc = Prompt.AskDeleteAccount(this, eposta, altKullaniciAdet, cihazAdet, ikiAdimli);
        if (sonuc is null) return;

        // Disabled while the request runs so a second click cannot submit it twice.
        btnDeleteAccount.IsEnabled = false;
        var (ok, err) = await _membershipApi.HesabiSilAsync(token, sonuc.Value.password, sonuc.Value.totp);
        btnDeleteAccount.IsEnabled = true;

        if (!ok)
        {
            Bildirim.Hata(this, err ?? Loc.T("Account_DeleteFailed"), 5200);
            return;
        }

        // Yerel üyelik bilgisini temizle.
        App.MemberEmail = null;
        App.MemberName = null;
        App.MemberToken = null;
        // Besides the in-memory fields, the stored member data in the config is cleared, so the
        // session does not come back from the config.
        App.Config.ClearMember();

        Bildirim.Basari(this, Loc.T("Account_Deleted"), 5000);

        // Kısa bir an sonra ayarlar penceresini kapat.
        var dt = new System.Windows.Threading.DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(1400) };
        dt.Tick += (_, _) =>
        {
            // Stopped at once so the tick runs only once; any exception from Close is swallowed.
            dt.Stop();
            try { Close(); } catch { }
        };
        dt.Start();
    }

    async void OnToggleTwoFactor(object sender, RoutedEventArgs e)
    {
        var token = App.MemberToken;
        if (string.IsNullOrEmpty(token)) return;

        if (_twoFactorEnabled)
        {
            var password = Prompt.AskPasswordConfirm(this, Loc.T("TwoFactor_Disable"), Loc.T("TwoFactor_DisableConfirm"));
            // Null means cancelled; any other string, even empty, is sent to the server.
            if (password == null) return;

            var (ok, err) = await _membershipApi.TwoFactorDisableAsync(token, password);
            if (ok)
            {
                _twoFactorEnabled = false;
                UpdateTwoFactorUi();
                Bildirim.Basari(this, Loc.T("TwoFactor_Disabled"), 3200);
            }
            else
            {
                Bildirim.Uyari(this, err ?? Loc.T("TwoFactor_DisableFailed"), 4400);
            }
        }
        else
        {
            // The setup dialog reuses this client and token; its Enabled result is read only after
            // the modal dialog returns, and a cancelled setup leaves the state unchanged.
            var setup = new TwoFactorSetupWindow(_membershipApi, token) { Owner = this };
            setup.ShowDialog();
            if (setup.Enabled)
            {
                _twoFactorEnabled = true;
                UpdateTwoFactorUi();
            }
        }
    }

    // ------------------------------------------------------------------ Kalıcı şifre
    /// <summary>Hesap sekmesindeki kartı yazılı şifre durumuna göre gösterir.</summary>
    void RefreshPermanentPwUi()
    {
        // XAML yüklenmeden çağrılırsa kontroller henüz yoktur.
        if (lblPermPwMasked is null) return;
        if (App.Config.HasPermanentPassword)
        {
            // A fixed-length mask, so the card does not show the password's length.
            lblPermPwMasked.Text = "••••••••••••";
            lblPermPwMasked.FontSize = 15;
            lblPermPwMasked.FontFamily = new FontFamily("Consolas");
            lblPermPwMasked.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x0F, 0x17, 0x2A));
        }
        else
        {
            lblPermPwMasked.Text = Loc.T("PermPw_NotSet");
            lblPermPwMasked.FontSize = 12.5;
            lblPermPwMasked.FontFamily = new FontFamily("Segoe UI");
            lblPermPwMasked.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x94, 0xA3, 0xB8));
        }
    }

    void OnEditPermanentPwClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true; // olay üst öğeye taşınmasın.
        // Null is passed as the current value; a null result means the user cancelled.
        var yeni = Prompt.AskPermanentPassword(this, null);
        if (yeni is null) return;

        // Stored and saved at once; both the password card and the unattended hint depend on it,
        // so both are refreshed.
        App.Config.SetPermanentPassword(yeni);
        App.Config.Save();
        RefreshPermanentPwUi();
        RefreshUnattendedStatus();
        Bildirim.Basari(this, Loc.T("PermPw_SavedSuccess"), 3200);
    }

    void OnSave(object sender, RoutedEventArgs e)
    {
        // Compared before the assignment below, which would erase the difference.
        var tabsChanged = App.Config.MergeConnectionsInTabs != (chkMergeTabs.IsChecked ?? false);
        App.Config.MergeConnectionsInTabs = chkMergeTabs.IsChecked ?? false;
        App.Config.AutoStart = chkAutoStart.IsChecked ?? false;
        // The startup registration is applied now, not only stored.
        StartupManager.SetEnabled(App.Config.AutoStart);
        App.Config.HideWallpaperOnConnect = chkHideWallpaper.IsChecked ?? false;
        App.Config.DisableHardwareEncoding = chkDisableHwEncode.IsChecked ?? false;
        // Turning hardware encoding back on clears the safe-mode state: GpuSafeMode, the
        // unclean-shutdown counter and the black-duplication flag.
        if (!App.Config.DisableHardwareEncoding)
        {
            App.Config.GpuSafeMode = false;            // kullanici donanimli kodlamayi tekrar acti
            App.Config.UncleanShutdownCount = 0;
            App.Config.DesktopDuplicationBlack = false;
        }
        // Hardware encoding is off if the user asked for it or safe mode is on. Example: unchecked
        // box → GpuSafeMode was just cleared → both statics below become false (the second only
        // because DesktopDuplicationBlack was also cleared); checked box → GpuSafeMode keeps its
        // old value.
        Media.VideoEncoderFactory.DisableHardware = App.Config.DisableHardwareEncoding || App.Config.GpuSafeMode;
        Agent.Desktop.LocalDesktopChannel.DisableDesktopDuplication =
            App.Config.GpuSafeMode || App.Config.DesktopDuplicationBlack;
        App.Config.RecordIncomingSessions = chkRecordSessions.IsChecked ?? false;
        // Inverse of the constructor's mapping; index 3 stores 0, the unlimited value.
        App.Config.RecordingRetentionDays = cmbRetention.SelectedIndex switch
        {
            0 => 7, 1 => 30, 2 => 90, 3 => 0, _ => 30
        };
        App.Config.Save();
        // Remote windows are told only when the tab-merge setting actually changed.
        if (tabsChanged)
            RemoteWindow.SekmeBirlestirmeAyariDegisti(null);
        // WPF allows DialogResult only on a window opened with ShowDialog, where setting it also
        // closes the window.
        DialogResult = true;
        Close();
    }

    void ShowError(string msg)
    {
        lblError.Text = msg;
        lblError.Visibility = Visibility.Visible;
    }

    /// <summary>Kullanıcı destek istediyse true; pencere kapandıktan sonra çağıran okur.</summary>
    public bool SupportRequested { get; private set; }

    void OnSupport(object sender, RoutedEventArgs e)
    {
        // Set before Close so the caller can read it once the window has closed.
        SupportRequested = true;
        Close();
    }

    async void OnCheckUpdate(object sender, RoutedEventArgs e)
    {
        btnCheckUpdate.IsEnabled = false;
        lblUpdateStatus.Text = Loc.T("Upd_Checking");
        try
        {
            // The callback writes each progress message into the status label; finally re-enables
            // the button even if the check throws.
            await App.CheckForUpdatesManuallyAsync(msg => lblUpdateStatus.Text = msg);
        }
        finally
        {
            btnCheckUpdate.IsEnabled = true;
        }
    }

    void RefreshUnattendedStatus()
    {
        var installed = ServiceControl.IsInstalled();
        // The running state is queried only when the service is installed.
        var running = installed && ServiceControl.IsRunning();

        if (!installed)
        {
            lblUnattStatus.Text = Loc.T("Unatt_StatusNotInstalled");
            dotUnatt.Fill = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x94, 0xA3, 0xB8));
            btnUninstallService.Visibility = Visibility.Collapsed;
            btnInstallService.IsEnabled = true;
            btnInstallService.ToolTip = null;
        }
        else
        {
            // The label text and dot colour distinguish running from stopped.
            lblUnattStatus.Text = running ? Loc.T("Unatt_StatusRunning") : Loc.T("Unatt_StatusStopped");
            dotUnatt.Fill = new System.Windows.Media.SolidColorBrush(running
                ? System.Windows.Media.Color.FromRgb(0x22, 0xC5, 0x5E)
                : System.Windows.Media.Color.FromRgb(0xF5, 0x9E, 0x0B));
            btnUninstallService.Visibility = Visibility.Visible;

            // Kurulu iken "Hizmeti Kur" dugmesi kapali olmali — kazara tekrar tiklanmasin.
            btnInstallService.IsEnabled = false;
            btnInstallService.ToolTip = Loc.T("Unatt_AlreadyInstalled");
        }

        // The hint tracks the permanent password, which OnInstallService requires before
        // installing.
        var pwSet = App.Config.HasPermanentPassword;
        lblUnattPwIcon.Text = pwSet ? "🔑" : "⚠";
        lblUnattPwHint.Text = pwSet ? Loc.T("Unatt_PwHintSet") : Loc.T("Unatt_PwHintMissing");
    }

    async void OnInstallService(object sender, RoutedEventArgs e)
    {
        // Checks the live service state rather than trusting the button's state.
        if (ServiceControl.IsInstalled())
        {
            // Cift basmayi engelle.
            Bildirim.Uyari(this, Loc.T("Unatt_AlreadyInstalled"), 4400);
            RefreshUnattendedStatus();
            return;
        }

        lblError.Visibility = Visibility.Collapsed;
        if (!App.Config.HasPermanentPassword)
        {
            // Inline madde yerine Hesap sekmesine yonlendir.
            GoToAccountPw(Loc.T("Unatt_NeedPermPw"));
            return;
        }

        // Persisted before elevation and not reset if the install fails or UAC is refused.
        App.Config.UnattendedAllowed = true;
        App.Config.Save();

        btnInstallService.IsEnabled = false;

        // Yukseltmeden once bagli oturumlara hizmet kurulumu bildirilir; hata yok sayilir.
        try
        {
            var ajan = App.Agent;
            if (ajan is not null)
            {
                // Connected sessions are told about the elevation and the restart, then the code
                // waits 1.5 s before the elevated launch.
                await ajan.BildirTumOturumlaraAsync("elevation", Loc.T("Elev_InstallingServiceNotice"));
                await ajan.BildirTumOturumlaraAsync("elevation-restart", "");
                await Task.Delay(1500);
            }
        }
        catch { }

        // Awaits until the agent process exits; button re-enabled regardless of the result.
        var ok = await RunAgentElevatedAsync("--install");
        btnInstallService.IsEnabled = true;

        if (ok)
        {
            // Hizmet kendi agent surecini calistirir — surec icindeki agent durdurulur.
            App.StopInProcessAgent();

            // Acik uzak masaustu veya dosya transferi penceresi varsa yeniden baslatilmaz;
            // yoksa bildirim gorundukten sonra uygulama yeniden baslatilir.
            var uzakAcik = System.Windows.Application.Current.Windows.OfType<RemoteWindow>().Any()
                || System.Windows.Application.Current.Windows.OfType<FileTransferWindow>().Any();
            if (uzakAcik)
            {
                Bildirim.Basari(this, Loc.T("Unatt_InstalledInfo"), 6000);
            }
            else
            {
                // The restart waits as long as the notice is shown; return skips the status
                // refresh because the app is restarting.
                Bildirim.Basari(this, Loc.T("Unatt_InstalledRestarting"), 2500);
                await Task.Delay(2500);
                App.KendiniYenidenBaslat();
                return;
            }
        }

        // Reached after a failed install or when remote or file-transfer windows kept the app
        // running.
        RefreshUnattendedStatus();
    }

    /// <summary>Kalıcı şifre eksikliğinde Hesap sekmesine geçip şifre düzenlemeyi açar.</summary>
    void GoToAccountPw(string msg)
    {
        Bildirim.Uyari(this, msg, 4400);
        // Index 1 is taken as the Account tab; changing the selection swaps panels through
        // OnNavChanged before the password prompt opens.
        navList.SelectedIndex = 1; // Hesap sekmesi
        OnEditPermanentPwClick(this, new RoutedEventArgs());
    }

    async void OnUninstallService(object sender, RoutedEventArgs e)
    {
        // Refusing the confirmation leaves the service untouched.
        if (!Prompt.Onayla(this, Loc.T("Sec_Unattended"), Loc.T("Unatt_UninstallConfirm"),
                Loc.T("Btn_UninstallService"), true, Loc.T("Unatt_UninstallConfirmBody"), null))
            return;

        btnUninstallService.IsEnabled = false;
        var ok = await RunAgentElevatedAsync("--uninstall");
        btnUninstallService.IsEnabled = true;

        // On failure there is no extra message here beyond what RunAgentElevatedAsync shows; the
        // card is refreshed either way.
        if (ok)
            Bildirim.Basari(this, Loc.T("Unatt_UninstalledInfo"), 5000);
        RefreshUnattendedStatus();
    }

    /// <summary>RentaZaAgent.exe'yi verilen argumanla UAC yukseltmesiyle calistirir; cikis kodu 0 ise true doner.
    /// UAC reddedilirse (NativeErrorCode 1223) kullaniciya uyari gosterilir ve false doner.</summary>
    async Task<bool> RunAgentElevatedAsync(string args)
    {
        // The agent executable is expected in the application's base directory.
        var exe = Path.Combine(AppContext.BaseDirectory, "RentaZaAgent.exe");
        if (!File.Exists(exe))
        {
            Bildirim.Uyari(this, Loc.T("Unatt_AgentMissing"), 4400);
            return false;
        }

        // Verb "runas" takes effect only with UseShellExecute = true, which is why shell execution
        // is used.
        var psi = new ProcessStartInfo
        {
            FileName = exe,
            Arguments = args,
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden
        };
        try
        {
            // Waiting happens on a pool thread so WaitForExit does not freeze the UI; a null
            // process or a non-zero exit code gives false.
            return await Task.Run(() =>
            {
                using var proc = Process.Start(psi);
                if (proc is null) return false;
                proc.WaitForExit();
                return proc.ExitCode == 0;
            });
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            Bildirim.Uyari(this, Loc.T("Unatt_UacDenied"), 4400);
            return false;
        }
    }

    void OnClose(object sender, RoutedEventArgs e)
    {
        Close();
    }

    void OnTerms(object sender, RoutedEventArgs e)
    {
        // Shown modally, so this window waits until the terms window is closed.
        new TermsWindow { Owner = this }.ShowDialog();
    }

    void OnMyRecordings(object sender, RoutedEventArgs e)
    {
        // Shown modelessly, owned by this window so it closes along with it.
        new RecordingsWindow { Owner = this }.Show();
    }

    void OnChildPreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        // The wheel is forwarded to the outer scroll viewer; marking it handled stops the child
        // from scrolling itself.
        if (e.Handled) return;
        e.Handled = true;
        // Delta is positive when the wheel turns away from the user, so subtracting scrolls up,
        // for example offset 300 with Delta 120 gives 180.
        scrollMain.ScrollToVerticalOffset(scrollMain.VerticalOffset - e.Delta);
    }
}
