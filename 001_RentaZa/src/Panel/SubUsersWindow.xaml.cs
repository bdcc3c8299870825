/*
 * Lets a main account manage its sub-users. It loads the seat count and the sub-user list,
 * rebuilds the rows in code, and sends each row button to an async action that calls the
 * membership client and then reloads. All actions share the _mesgul flag so they never overlap;
 * each one clears the error label, returns early through Oturum when the session dropped, and
 * turns server codes into text with HataMetni. The access panel works on one selected sub-user in
 * _accessId. It draws group and device checkboxes from the connection tree and the current grants,
 * and on save compares them to the grant snapshot, writing group changes first and device changes
 * second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;

namespace RentaZa.Panel;

/// <summary>
/// Alt kullanıcı yönetimi. Üst şerit (koltuk sayacı + "Koltuk Satın Al"),
/// liste (ad · kullanıcı adı · aktif/pasif + Erişim · Şifre sıfırla ·
/// Pasifleştir/Aktifleştir · Sil), tek seferlik şifre gösterim kartı,
/// oluşturma formu ve grup/cihaz bazlı erişim paneli.
/// </summary>
public partial class SubUsersWindow : Window
{
    /// <summary>
    /// One client instance serves every call; the token is passed to each request rather than
    /// stored in the client.
    /// </summary>
    private readonly MembershipClient _api = new();
    private readonly string _token;
    /// <summary>
    /// Replaced as a whole by each YukleAsync; the row drawing and the seat math both read from it.
    /// </summary>
    private List<MembershipClient.SubUserInfo> _users = new();
    /// <summary>
    /// Stays 0 unless the package status reports Active, so an inactive or missing package counts
    /// as no seats.
    /// </summary>
    private int _seats = 0;
    /// <summary>
    /// Busy flag held for the length of each server-writing action; any other action that starts
    /// while it is set returns at once, so clicks during an await are dropped, not queued.
    /// </summary>
    private bool _mesgul = false;

    // Erişim paneli: seçili alt kullanıcının grup/cihaz yetkileri.
    private string _accessAd = "";
    /// <summary>
    /// Null means no sub-user is selected; the own-list handler and the save handler do nothing
    /// while it is null.
    /// </summary>
    private Guid? _accessId;
    /// <summary>
    /// Grants as last read for _accessId; saving compares the checkboxes against this snapshot, so
    /// it is reloaded after every save.
    /// </summary>
    private List<MembershipClient.AccessGrantInfo> _grants = new List<MembershipClient.AccessGrantInfo>();
    private bool _ownListeYukleniyor;

    public SubUsersWindow(string token)
    {
        InitializeComponent();
        FlowDirection = Loc.Flow;
        _token = token;
        // Data loads only once the window has loaded, so YukleAsync can close a window that has
        // just appeared.
        Loaded += async (_, _) => await YukleAsync();
    }

    /// <summary>
    /// A null or empty text hides the label instead of showing an empty box.
    /// </summary>
    private void Hata(string? metin)
    {
        lblError.Text = metin ?? "";
        lblError.Visibility = string.IsNullOrEmpty(metin) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// A null or empty password hides the one-time card and wipes its text, so an earlier password
    /// does not stay on screen.
    /// </summary>
    private void SifreGoster(string? pw)
    {
        if (string.IsNullOrEmpty(pw))
        {
            boxPassword.Visibility = Visibility.Collapsed;
            txtGenerated.Text = "";
            return;
        }
        txtGenerated.Text = Loc.T("Su_Generated", pw);
        boxPassword.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Returns true and shows the session message only when dustu is set; every caller stops on
    /// true.
    /// </summary>
    private bool Oturum(bool dustu)
    {
        if (!dustu) return false;
        Hata(Loc.T("Su_Session"));
        return true;
    }

    /// <summary>
    /// Unknown or null codes fall through to the generic message.
    /// </summary>
    private static string HataMetni(string? kod) => kod switch
    {
        "no_package" => Loc.T("Su_ErrNoPackage"),
        "seat_limit" or "seat_limit_or_not_found" => Loc.T("Su_ErrSeat"),
        "username_taken" => Loc.T("Su_ErrUser"),
        "invalid_input" => Loc.T("Su_ErrInput"),
        "not_main_account" => Loc.T("Su_ErrMain"),
        _ => Loc.T("Su_ErrGeneric"),
    };

    // ---- Yükle / çiz ------------------------------------------------------

    private async Task YukleAsync()
    {
        Hata(null);

        var durum = await _api.GetPackageStatusAsync(_token);
        // A missing Seats value also counts as 0.
        _seats = durum is { Active: true } ? durum.Seats ?? 0 : 0;

        var (dustu, liste) = await _api.ListSubUsersAsync(_token);
        // On a dropped session the old list and the old rows stay as they were and the window
        // stays open.
        if (Oturum(dustu)) return;
        _users = liste;

        // Çoklu koltuk yoksa bu pencerenin gösterecek bir şeyi yok — sessizce kapat.
        if (_seats < 2) { Close(); return; }

        // Reached only with at least two seats and a freshly loaded list.
        CizListe();
    }

    private void CizListe()
    {
        // Rows are rebuilt from scratch, and each new button captures the SubUserInfo value
        // current at this draw.
        listHost.Children.Clear();

        var dolu = _users.Count(u => u.Aktif); // aktif alt kullanıcı sayısı
        // The main account takes one seat when any seats exist, capped at the seat total. Example:
        // 5 seats and 2 active gives min(5, 3) = 3; 3 seats and 3 active gives min(3, 4) = 3.
        var toplamKullanim = Math.Min(_seats, dolu + (_seats > 0 ? 1 : 0));
        lblSeats.Text = Loc.T("Su_Seats", _seats, dolu, toplamKullanim);

        lblEmpty.Visibility = _users.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // Yeni alt kullanıcı için en az bir boş koltuk şart: aktif alt kullanıcı
        // sayısı + 1 (yönetici hesabı) >= koltuk ise "Oluştur" kapalı.
        bool koltuk_dolu = _seats < 2 || dolu >= _seats - 1;
        // Example: with 4 seats and 3 active sub-users, 3 >= 3 marks the seats full and disables
        // Create; with 2 active it stays enabled.
        btnCreate.IsEnabled = !koltuk_dolu;
        lblFull.Visibility = koltuk_dolu ? Visibility.Visible : Visibility.Collapsed;

        foreach (var u in _users)
        {
            var satir = new Grid { Margin = new Thickness(0, 8, 0, 8) };
            satir.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            satir.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var sol = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            sol.Children.Add(new TextBlock
            {
                Text = u.Ad, FontWeight = FontWeights.SemiBold, FontSize = 14,
                Foreground = (System.Windows.Media.Brush)FindResource("TextPrimary"),
            });
            var altSatir = new TextBlock
            {
                FontSize = 12, Foreground = (System.Windows.Media.Brush)FindResource("TextMuted"),
                Margin = new Thickness(0, 2, 0, 0),
            };
            altSatir.Inlines.Add(new Run(u.KullaniciAdi) { FontFamily = new System.Windows.Media.FontFamily("Consolas") });
            // The second line shows the username, the active state, and the own-list badge when
            // KendiListesi is set.
            altSatir.Inlines.Add(new Run("   ·   " + (u.Aktif ? Loc.T("Su_Active") : Loc.T("Su_Inactive"))
                + (u.KendiListesi ? "   ·   " + Loc.T("Su_OwnListOn") : "")));
            sol.Children.Add(altSatir);
            Grid.SetColumn(sol, 0); satir.Children.Add(sol);

            var butonlar = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
            // The lambdas capture u at draw time, so the toggle always sends the opposite of the
            // state shown; `_ =` starts each task without awaiting it.
            butonlar.Children.Add(Dugme(Loc.T("Su_Access"), () => _ = ErisimAcAsync(u.Id, u.Ad)));
            butonlar.Children.Add(Dugme(Loc.T("Su_ResetPw"), () => _ = SifreSifirlaAsync(u.Id)));
            butonlar.Children.Add(Dugme(u.Aktif ? Loc.T("Su_Deactivate") : Loc.T("Su_Activate"),
                () => _ = AktifDegistirAsync(u.Id, !u.Aktif)));
            butonlar.Children.Add(Dugme(Loc.T("Su_Delete"), () => _ = SilAsync(u)));
            Grid.SetColumn(butonlar, 1); satir.Children.Add(butonlar);

            listHost.Children.Add(satir);
            // Dividers go between rows, with none after the final entry.
            if (u != _users[^1])
                listHost.Children.Add(new Border { Height = 1, Background = (System.Windows.Media.Brush)FindResource("BorderSoft"), Margin = new Thickness(0, 2, 0, 2) });
        }
    }

    /// <summary>
    /// Builds a ghost-styled button whose click runs the given action and ignores the event
    /// arguments.
    /// </summary>
    private Button Dugme(string yazi, Action tik)
    {
        var b = new Button
        {
            Content = yazi,
            Style = (Style)FindResource("GhostButton"),
            Height = 32, Margin = new Thickness(6, 2, 0, 2),
            Padding = new Thickness(10, 0, 10, 0), FontSize = 12.5,
        };
        b.Click += (_, _) => tik();
        return b;
    }

    // ---- Oluştur ----------------------------------------------------------

    private async void OnCreate(object sender, RoutedEventArgs e)
    {
        // The busy check comes before validation, so a click during another action does nothing at
        // all.
        if (_mesgul) return;
        Hata(null);
        SifreGoster(null);

        var ad = txtAd.Text.Trim();
        var user = txtUser.Text.Trim();
        // Name is required and the username needs at least 3 characters after trimming, e.g. " ab
        // " fails.
        if (ad.Length == 0 || user.Length < 3) { Hata(Loc.T("Su_ErrInput")); return; }

        var pw = txtPw.Password;
        // The password is optional. A blank or whitespace-only value is sent as null so the server
        // generates one; anything else needs at least 6 characters.
        if (!string.IsNullOrWhiteSpace(pw) && pw.Length < 6) { Hata(Loc.T("Su_ErrInput")); return; }

        _mesgul = true;
        try
        {
            var rapor = await _api.CreateSubUserAsync(_token, ad, user,
                string.IsNullOrWhiteSpace(pw) ? null : pw);
            if (Oturum(rapor.OturumDustu)) return;
            if (!rapor.Ok) { Hata(HataMetni(rapor.Error)); return; }

            // The form is cleared only after a successful create, so a failed attempt keeps the
            // input.
            txtAd.Text = "";
            txtUser.Text = "";
            txtPw.Password = "";
            // YukleAsync does not touch the password card, so the generated password stays visible
            // after the reload.
            SifreGoster(rapor.GeneratedPassword);
            // The reload runs while still busy; if the seats fell below two, it closes the window.
            await YukleAsync();
        }
        finally { _mesgul = false; }
    }

    // ---- Satır eylemleri --------------------------------------------------

    private async Task SifreSifirlaAsync(Guid id)
    {
        if (_mesgul) return;
        _mesgul = true;
        Hata(null);
        // The old card is hidden before the request, so a failed reset never leaves an earlier
        // password visible.
        SifreGoster(null);
        try
        {
            var rapor = await _api.ResetSubUserPasswordAsync(_token, id);
            if (Oturum(rapor.OturumDustu)) return;
            if (!rapor.Ok) { Hata(HataMetni(rapor.Error)); return; }
            // No reload follows, since the list shows no passwords.
            SifreGoster(rapor.GeneratedPassword);
        }
        finally { _mesgul = false; }
    }

    private async Task AktifDegistirAsync(Guid id, bool aktif)
    {
        if (_mesgul) return;
        _mesgul = true;
        Hata(null);
        try
        {
            var rapor = await _api.SetSubUserActiveAsync(_token, id, aktif);
            if (Oturum(rapor.OturumDustu)) return;
            // rapor.Error is not read here: a failed activation always shows the seat message and
            // a failed deactivation the generic one.
            if (!rapor.Ok) { Hata(aktif ? Loc.T("Su_ErrSeat") : Loc.T("Su_ErrGeneric")); return; }
            await YukleAsync();
        }
        finally { _mesgul = false; }
    }

    private async Task SilAsync(MembershipClient.SubUserInfo u)
    {
        if (_mesgul) return;
        // The confirmation runs before the busy flag is set, so declining leaves every state
        // untouched.
        if (!Prompt.Onayla(this, Loc.T("Su_Title"), Loc.T("Su_ConfirmDelete", u.Ad), Loc.T("Su_Delete"), true))
            return;

        _mesgul = true;
        Hata(null);
        try
        {
            var rapor = await _api.DeleteSubUserAsync(_token, u.Id);
            if (Oturum(rapor.OturumDustu)) return;
            if (!rapor.Ok) { Hata(HataMetni(rapor.Error)); return; }

            // If the access panel shows the deleted user, it is closed so a later save cannot
            // target that id.
            if (_accessId == u.Id) ErisimiKapat();
            await YukleAsync();
        }
        finally { _mesgul = false; }
    }

    // ---- Erişim paneli (checkbox listesi) ---------------------------------

    private async Task ErisimAcAsync(Guid id, string ad)
    {
        if (_mesgul) return;
        _mesgul = true;
        Hata(null);
        try
        {
            // The selection is set before the refresh. If the refresh fails, the panel is not
            // shown by this method, but _accessId keeps the new id.
            _accessId = id;
            _accessAd = ad;
            // Set through OwnListKutusu so this programmatic change is not written back; an id
            // missing from _users gives an unchecked box.
            OwnListKutusu(_users.Find(x => x.Id == id)?.KendiListesi == true);
            if (!await ErisimYenileAsync()) return;
            accessPanel.Visibility = Visibility.Visible;
            accessPanel.BringIntoView();
        }
        finally { _mesgul = false; }
    }

    // Kutuyu programatik olarak ayarlarken OnOwnListChanged'in sunucuya
    // yazmasını _ownListeYukleniyor kapısıyla engeller.
    private void OwnListKutusu(bool acik)
    {
        _ownListeYukleniyor = true;
        chkOwnList.IsChecked = acik;
        _ownListeYukleniyor = false;
    }

    private async void OnOwnListChanged(object sender, RoutedEventArgs e)
    {
        // Skips changes made behind the gate and changes made while no sub-user is selected.
        if (_ownListeYukleniyor || _accessId is not { } id) return;
        bool acik = chkOwnList.IsChecked == true;
        var rapor = await _api.SetSubUserOwnListAsync(_token, id, acik);
        if (Oturum(rapor.OturumDustu)) return;
        if (!rapor.Ok)
        {
            Hata(HataMetni(rapor.Error));
            // The box is reverted through the gate, so the revert itself is not sent to the
            // server.
            OwnListKutusu(!acik);
            return;
        }
        int i = _users.FindIndex(x => x.Id == id);
        // The entry is replaced with a `with` copy carrying the new flag, so the badge updates on
        // redraw without a reload.
        if (i >= 0) _users[i] = _users[i] with { KendiListesi = acik };
        CizListe(); // "· Kendi Listesi" rozeti üste de yansısın
    }

    /// <summary>Ağaç ve yetkileri yeniden okuyup erişim panelini çizer. Seçili
    /// alt kullanıcı yoksa ya da oturum düştüyse false döner.</summary>
    private async Task<bool> ErisimYenileAsync()
    {
        if (_accessId is not { } id) return false;
        // Both requests start before any await, so they run at the same time.
        var agacGorev = _api.GetConnectionsAsync(_token);
        var yetkiGorev = _api.ListAccessGrantsAsync(_token, id);
        await Task.WhenAll(agacGorev, yetkiGorev);
        // Both tasks have finished after WhenAll, so Result returns without blocking.
        var (dustu, grantlar) = yetkiGorev.Result;
        if (Oturum(dustu)) return false;
        // _grants changes only after the session check passes.
        _grants = grantlar;
        // Ağaç gelmezse boş ağaç çizilir.
        CizErisim(agacGorev.Result ?? new RentaZa.Core.Protocol.ConnectionsData());
        accessPanel.Visibility = Visibility.Visible;
        return true;
    }

    /// <summary>
    /// Row models built by CizErisim and read by OnAccessSave; cleared on every redraw and on
    /// close.
    /// </summary>
    private readonly List<GrupSatir> _gruplar = new();

    private void CizErisim(RentaZa.Core.Protocol.ConnectionsData agac)
    {
        lblAccessTitle.Text = Loc.T("Su_AccessTitle", _accessAd);
        accessHost.Children.Clear();
        _gruplar.Clear();
        int gosterilenGrup = 0;
        foreach (var g in agac.Groups)
        {
            if (g.Items.Count == 0) continue; // cihazsız grup gösterilmez
            gosterilenGrup++;
            // A group counts as granted when a GRUP grant with its id exists.
            var grantGrup = _grants.Find(x => x.Tur == "GRUP" && x.GrupId == g.Id);
            var grupKutusu = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            var grupBox = new CheckBox
            {
                Content = g.Name + " (" + g.Items.Count + ")",
                IsChecked = grantGrup != null,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 6),
            };
            grupKutusu.Children.Add(grupBox);
            var satir = new GrupSatir { Box = grupBox, GrupId = g.Id };
            foreach (var it in g.Items)
            {
                // HARIC grants are matched on both group and device, while CIHAZ grants are
                // matched on the device alone, in any group.
                bool haric = _grants.Exists(x => x.Tur == "HARIC" && x.GrupId == g.Id && x.CihazId == it.DeviceId);
                bool direkt = _grants.Exists(x => x.Tur == "CIHAZ" && x.CihazId == it.DeviceId);
                // Example: a granted group with a HARIC entry for a device draws that device
                // unchecked; an ungranted group draws a device checked only when it has a direct
                // CIHAZ grant.
                bool grupAcik = grupBox.IsChecked == true;
                // Başlangıç: grup+haric → kapalı; grup+!haric → açık; !grup+direkt → açık
                var cbPc = new CheckBox
                {
                    Content = string.IsNullOrWhiteSpace(it.Label) ? it.DeviceId : it.Label,
                    IsChecked = grupAcik ? !haric : direkt,
                    Margin = new Thickness(22, 2, 0, 2),
                };
                grupKutusu.Children.Add(cbPc);
                satir.Pcler.Add(new PcSatir { Box = cbPc, GrupId = g.Id, DeviceId = it.DeviceId });
            }
            // The handlers are attached after the initial IsChecked values are set, so drawing
            // does not cascade. Later toggles of the group box set every device box in that group
            // to match.
            grupBox.Checked += (_, _) =>
            {
                foreach (var pc in satir.Pcler) pc.Box.IsChecked = true;
            };
            grupBox.Unchecked += (_, _) =>
            {
                foreach (var pc in satir.Pcler) pc.Box.IsChecked = false;
            };
            accessHost.Children.Add(grupKutusu);
            _gruplar.Add(satir);
        }
        lblNoGroups.Visibility = gosterilenGrup == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Save stays disabled when no group has devices.
        btnAccessSave.IsEnabled = gosterilenGrup > 0;
    }

    private async void OnAccessSave(object sender, RoutedEventArgs e)
    {
        if (_mesgul || _accessId is not { } id) return;
        _mesgul = true;
        // Disabled during the save; the finally block turns it back on.
        btnAccessSave.IsEnabled = false;
        Hata(null);
        try
        {
            // Önce grup yetkileri: işaretli ve yetkisi yoksa ver, işaretsiz ve
            // yetkisi varsa geri al.
            foreach (var g in _gruplar)
            {
                // First pass: compare each group box with the snapshot and grant or revoke the
                // group grant.
                var vardi = _grants.Find(x => x.Tur == "GRUP" && x.GrupId == g.GrupId);
                bool acik = g.Box.IsChecked == true;
                if (acik && vardi == null)
                {
                    var rapor = await _api.GrantGroupAsync(_token, id, g.GrupId);
                    if (Oturum(rapor.OturumDustu)) return;
                    if (!rapor.Ok)
                    {
                        Hata(HataMetni(rapor.Error));
                        // After a failure the panel is redrawn from the server, so the boxes show
                        // the real state; writes that already succeeded in this save are kept.
                        await ErisimYenileAsync();
                        return;
                    }
                }
                if (!acik && vardi != null)
                {
                    var rapor = await _api.RevokeGrantAsync(_token, id, vardi.Id);
                    if (Oturum(rapor.OturumDustu)) return;
                    if (!rapor.Ok)
                    {
                        Hata(HataMetni(rapor.Error));
                        await ErisimYenileAsync();
                        return;
                    }
                }
            }
            // Sonra cihazlar: açık grupta istisna, kapalı grupta doğrudan yetki.
            foreach (var g in _gruplar)
            {
                // Second pass, still against the pre-save snapshot. Example: group checked, device
                // unchecked, no HARIC entry leads to ExcludeDevice; group unchecked, device
                // checked, no CIHAZ entry leads to GrantDevice; matching states are skipped.
                bool acik = g.Box.IsChecked == true;
                foreach (var pc in g.Pcler)
                {
                    var haric = _grants.Find(x => x.Tur == "HARIC" && x.GrupId == pc.GrupId && x.CihazId == pc.DeviceId);
                    var direkt = _grants.Find(x => x.Tur == "CIHAZ" && x.CihazId == pc.DeviceId);
                    bool acikPc = pc.Box.IsChecked == true;
                    MembershipClient.SubUserWriteResult rapor;
                    if (acik)
                    {
                        if (acikPc && haric != null) rapor = await _api.RevokeGrantAsync(_token, id, haric.Id);
                        else if (!acikPc && haric == null) rapor = await _api.ExcludeDeviceAsync(_token, id, pc.GrupId, pc.DeviceId);
                        else continue;
                    }
                    else
                    {
                        if (acikPc && direkt == null) rapor = await _api.GrantDeviceAsync(_token, id, pc.DeviceId);
                        else if (!acikPc && direkt != null) rapor = await _api.RevokeGrantAsync(_token, id, direkt.Id);
                        else continue;
                    }
                    if (Oturum(rapor.OturumDustu)) return;
                    if (!rapor.Ok)
                    {
                        Hata(HataMetni(rapor.Error));
                        await ErisimYenileAsync();
                        return;
                    }
                }
            }
            // The final refresh reloads _grants and redraws, so the next save compares against
            // current server state.
            await ErisimYenileAsync();
        }
        finally
        {
            _mesgul = false;
            // Re-enabled only while group rows remain.
            btnAccessSave.IsEnabled = _gruplar.Count > 0;
        }
    }

    // A save in flight still walks the lists that closing clears, so the panel stays until it ends.
    private void OnAccessClose(object sender, RoutedEventArgs e)
    {
        if (!_mesgul) ErisimiKapat();
    }

    private void ErisimiKapat()
    {
        // Clearing the selection and both lists makes later saves and own-list changes return
        // early.
        accessPanel.Visibility = Visibility.Collapsed;
        _accessId = null;
        _grants.Clear();
        _gruplar.Clear();
    }

    // ---- Koltuk satın al --------------------------------------------------

    private void OnBuySeats(object sender, RoutedEventArgs e)
    {
        try
        {
            // Opens the purchase page through the shell so the default browser handles it; any
            // exception is swallowed.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://shop.example/satin-al/") { UseShellExecute = true });
        }
        catch { /* tarayıcı açılamazsa sessiz geç */ }
    }

    /// <summary>
    /// One device checkbox together with the group and device ids that the save needs to address
    /// grants.
    /// </summary>
    private sealed class PcSatir
    {
        public CheckBox Box = null!;
        public string GrupId = "";
        public string DeviceId = "";
    }

    /// <summary>
    /// One group checkbox and its device rows, in drawing order.
    /// </summary>
    private sealed class GrupSatir
    {
        public CheckBox Box = null!;
        public string GrupId = "";
        public List<PcSatir> Pcler = new List<PcSatir>();
    }
}
