/*
 * Runs the Avalonia member sign-in and registration window, including a second step for a
 * two-factor or e-mail verification code. OnGiris drives the flow. The first submit calls login or
 * register. The response may set _challenge or _bekleyenToken and reveal the code panel, so the
 * next submit takes the matching second-step branch. Successful results pass through KaydetAc and
 * BitirAc, which either close the window with a UyeGirisSonuc in modal mode or open AnaPencere.
 * Outside modal mode, Loaded also runs the update check and token auto-login.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using RentaZa.Core.Protocol;

namespace RentaZa.Mac;

/// <summary>Üye girişi / kaydı penceresi.</summary>
public partial class GirisPencere : Window
{
    /// <summary>
    /// Fixed in the constructor. When true, the window hands its result back through Close instead
    /// of opening the console, and Loaded skips the update check and auto-login.
    /// </summary>
    private readonly bool _modalMod;
    private bool _kayit;
    /// <summary>
    /// Set from a two-factor response. While it is non-empty and the code panel is visible, OnGiris
    /// submits the code instead of the credentials.
    /// </summary>
    private string? _challenge;
    /// <summary>
    /// Token from a login or register response whose e-mail is not yet verified. It is used for the
    /// verification call and the profile fetch.
    /// </summary>
    private string? _bekleyenToken;

    /// <summary>
    /// The parameterless constructor opens the window in non-modal mode.
    /// </summary>
    public GirisPencere() : this(false) { }

    public GirisPencere(bool modalMod, string? altBilgi = null)
    {
        _modalMod = modalMod;
        InitializeComponent();
        if (!string.IsNullOrWhiteSpace(altBilgi))
        {
            lblFormAlt.Text = altBilgi;
            lblFormAlt.Foreground = new SolidColorBrush(Avalonia.Media.Color.Parse("#38BDF8"));
        }
        if (_modalMod)
        {
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            btnMisafir.Content = "← Konsola Dön (Vazgeç)";
        }
        else if (RentaZa.Client.PaketDogrulama.OnizlemeModu)
        {
            Title = "RentaZa — macOS Konsol Önizleme";
            WindowStartupLocation = WindowStartupLocation.Manual;
            Position = new Avalonia.PixelPoint(70, 90);
            Topmost = true;
        }
        lblSurum.Text = "v1.19.86  ·  ID: " + AnaPencere.GrupRakam(App.Ayar.DeviceId);

        btnGiris.Click += OnGiris;
        btnKayit.Click += OnKayitMod;
        btnMisafir.Click += (_, _) =>
        {
            if (_modalMod) Close(null);
            else AcAna(null, null, null);   // üyeliksiz aç
        };
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && btnGiris.IsEnabled) OnGiris(this, new RoutedEventArgs());
            else if (e.Key == Key.Escape && _modalMod) Close(null);
        };

        Loaded += async (_, _) =>
        {
            if (!_modalMod && RentaZa.Client.PaketDogrulama.OnizlemeModu)
            {
                Activate();
                // Posting at Background priority defers clearing Topmost until after Activate and
                // the pending layout work.
                Avalonia.Threading.Dispatcher.UIThread.Post(() => Topmost = false,
                    Avalonia.Threading.DispatcherPriority.Background);
            }
            // This sets the label again on load. OnGuncelleDurum later overwrites it with update
            // status text.
            lblSurum.Text = "v1.19.86  ·  ID: " + AnaPencere.GrupRakam(App.Ayar.DeviceId);
            txtEmail.Focus();
            // A modal window only collects credentials and starts none of the automatic flows
            // below.
            if (_modalMod) return;   // modal konsoldan açıldı — otomatik akışlar yok
            // ── Otomatik sürüm denetimi: yeni sürüm varsa indir/çalıştır, çık
            RentaZa.Client.MacGuncelleme.Durum += OnGuncelleDurum;
            var hatali = RentaZa.Client.MacGuncelleme.HataAl();
            if (!string.IsNullOrEmpty(hatali))
                HataYaz(hatali);
            // A true result closes the window before auto-login. Any exception is swallowed, so
            // sign-in continues without the update.
            try { if (await RentaZa.Client.MacGuncelleme.KontrolIndirUygulaAsync()) { Close(); return; } } catch { }
            // Kayıtlı hesap token'ı varsa otomatik giriş
            if (string.IsNullOrEmpty(App.Ayar.MemberToken)) return;
            // Auto-login uses the stored token. If the check fails, the window stays open for
            // manual entry.
            var (me, ok) = await App.Uye.MeAsync(App.Ayar.MemberToken);
            if (ok && me.Ok) AcAna(me.Email, (me.Ad + " " + me.Soyad).Trim(), App.Ayar.MemberToken);
        };
        Closing += (_, _) => RentaZa.Client.MacGuncelleme.Durum -= OnGuncelleDurum;
    }

    private void HataYaz(string? m) { lblHata.Text = m ?? ""; lblHata.IsVisible = !string.IsNullOrWhiteSpace(m); }

    private void OnKayitMod(object? s, RoutedEventArgs e)
    {
        // Switches between login and register. The mode decides which request OnGiris sends and
        // whether the name fields show.
        _kayit = !_kayit;
        grdAdSoyad.IsVisible = _kayit;
        lblFormBaslik.Text = _kayit ? "Yeni RentaZa Hesabı Oluştur" : "RentaZa Hesabına Giriş";
        btnGiris.Content = _kayit ? "Kaydı Tamamla" : "Giriş Yap";
        btnKayit.Content = _kayit ? "Zaten hesabım var · Girişe Dön" : "Hesabınız yok mu? Ücretsiz Üye Olun";
        HataYaz(null);
    }

    private async void OnGiris(object? s, RoutedEventArgs e)
    {
        HataYaz(null);
        // Disabling the button also blocks the Enter handler. The finally block re-enables it on
        // every return path.
        btnGiris.IsEnabled = false;
        try
        {
            // İkinci adım: 2FA veya e-posta doğrulama kodu
            if (pnlKod.IsVisible && !string.IsNullOrEmpty(_challenge))
            {
                var ikiAdim = await App.Uye.TwoFactorLoginAsync(new TwoFactorLoginRequest
                { Challenge = _challenge, Code = txtKod.Text?.Trim() ?? "" });
                if (!ikiAdim.Ok) { HataYaz(ikiAdim.Error ?? "Doğrulama kodu hatalı."); return; }
                KaydetAc(ikiAdim);
                return;
            }
            if (pnlKod.IsVisible && !string.IsNullOrEmpty(_bekleyenToken))
            {
                var (ok, hata) = await App.Uye.VerifyEmailAsync(_bekleyenToken, txtKod.Text?.Trim() ?? "");
                if (!ok) { HataYaz(hata ?? "Doğrulama kodu hatalı."); return; }
                // adı/soyadı çekmek için profili al
                var (me, meOk) = await App.Uye.MeAsync(_bekleyenToken);
                if (meOk && me.Ok) { KaydetAc(me); return; }
                BitirAc(txtEmail.Text?.Trim(), null, _bekleyenToken);
                return;
            }

            AuthResponse r;
            if (_kayit)
                r = await App.Uye.RegisterAsync(new RegisterRequest
                {
                    Email = txtEmail.Text?.Trim() ?? "", Ad = txtAd.Text?.Trim() ?? "",
                    Soyad = txtSoyad.Text?.Trim() ?? "", Password = txtSifre.Text ?? ""
                });
            else
                r = await App.Uye.LoginAsync(new LoginRequest
                {
                    Email = txtEmail.Text?.Trim() ?? "", Password = txtSifre.Text ?? ""
                });

            // This runs before the Ok check, so a challenge response opens the code panel whatever
            // Ok says.
            if (r.RequiresTwoFactor && !string.IsNullOrEmpty(r.Challenge))
            {
                _challenge = r.Challenge;
                pnlKod.IsVisible = true;
                txtKod.Focus();
                HataYaz("İki adımlı doğrulama kodunu girin.");
                return;
            }
            if (!r.Ok) { HataYaz(r.Error ?? "Giriş başarısız."); return; }
            // An unverified e-mail with a token defers completion until the 6-digit code is
            // verified.
            if (!r.EmailVerified && !string.IsNullOrEmpty(r.Token))
            {
                _bekleyenToken = r.Token;
                pnlKod.IsVisible = true;
                txtKod.Focus();
                HataYaz("E-posta adresinize gönderilen 6 haneli doğrulama kodunu girin.");
                return;
            }
            KaydetAc(r);
        }
        catch (Exception ex) { HataYaz(ex.Message); }
        finally { btnGiris.IsEnabled = true; }
    }

    private void KaydetAc(AuthResponse r)
    {
        // An empty surname gives just the first name, because the trailing space is trimmed.
        var ad = (r.Ad + " " + r.Soyad).Trim();
        // The credentials are stored in the settings for later auto-login. The license client gets
        // the same token.
        App.Ayar.UyeYaz(r.Email, ad, r.Token);
        App.Lisans.UyeToken = r.Token;
        BitirAc(r.Email, ad, r.Token);
    }

    /// <summary>Güncelleme denetimi durum metni — sürüm satırında gösterilir.</summary>
    private void OnGuncelleDurum(string s)
        => Avalonia.Threading.Dispatcher.UIThread.Post(() => lblSurum.Text = s);

    /// <summary>Modal: sonucu çağırana ver. Normal: ana pencereyi aç.</summary>
    private void BitirAc(string? email, string? ad, string? token)
    {
        // Modal callers receive a UyeGirisSonuc as the dialog result. Cancelling closes with null.
        if (_modalMod) { Close(new UyeGirisSonuc(email, ad, token)); return; }
        AcAna(email, ad, token);
    }

    /// <summary>Konsolu verilen hesapla açar.</summary>
    private void AcAna(string? email, string? ad, string? token)
    {
        // The console is shown before this window closes.
        new AnaPencere(email, ad, token).Show();
        Close();
    }
}
