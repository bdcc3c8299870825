/*
 * Login window for sign-in, registration and code confirmation against the shared member client.
 * One submit button leads to one of three steps, chosen by which fields the last reply filled in:
 * a pending two-factor challenge, a token waiting for email verification, or a new login or
 * registration. On success KaydetAc saves the member locally, hands the token to the license
 * client and opens the main window. The guest button opens the main window with no identity.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using RentaZa.Core.Protocol;

namespace RentaZa.Linux;

public partial class GirisPencere : Window
{
    private bool _kayit;
    private string? _challenge, _bekleyenToken;

    public GirisPencere()
    {
        InitializeComponent();
        lblSurum.Text = "v1.19.81  ·  " + App.Ayar.DeviceId;
        btnGiris.Click += OnGiris;
        btnKayit.Click += OnKayitMod;
        btnMisafir.Click += (_, _) => AcAna(null, null, null);
        // When a saved token exists and MeAsync accepts it, the form is skipped and the main
        // window opens at once.
        Loaded += async (_, _) =>
        {
            lblSurum.Text = "v1.19.81  ·  " + App.Ayar.DeviceId;
            if (string.IsNullOrEmpty(App.Ayar.MemberToken)) return;
            var (me, ok) = await App.Uye.MeAsync(App.Ayar.MemberToken);
            if (ok && me.Ok) AcAna(me.Email, (me.Ad + " " + me.Soyad).Trim(), App.Ayar.MemberToken);
        };
    }

    private void OnKayitMod(object? s, RoutedEventArgs e)
    {
        // Each click flips between login and registration, and the name fields show only while
        // registering.
        _kayit = !_kayit;
        txtAd.IsVisible = txtSoyad.IsVisible = _kayit;
        btnGiris.Content = _kayit ? "Kaydı tamamla" : "Giriş yap";
        btnKayit.Content = _kayit ? "Girişe dön" : "Üye ol";
    }

    private async void OnGiris(object? s, RoutedEventArgs e)
    {
        lblHata.Text = "";
        // The button is disabled while a request is awaited and re-enabled in finally, even after
        // an exception.
        btnGiris.IsEnabled = false;
        try
        {
            // The two-factor challenge is checked before the pending email token, so a stored
            // challenge decides the step.
            if (txtKod.IsVisible && !string.IsNullOrEmpty(_challenge))
            {
                var r = await App.Uye.TwoFactorLoginAsync(new() { Challenge = _challenge!, Code = txtKod.Text?.Trim() ?? "" });
                if (!r.Ok) { lblHata.Text = r.Error ?? "Kod hatalı."; return; }
                KaydetAc(r); return;
            }
            if (txtKod.IsVisible && !string.IsNullOrEmpty(_bekleyenToken))
            {
                var (ok, hata) = await App.Uye.VerifyEmailAsync(_bekleyenToken!, txtKod.Text?.Trim() ?? "");
                if (!ok) { lblHata.Text = hata ?? "Kod hatalı."; return; }
                var (me, meOk) = await App.Uye.MeAsync(_bekleyenToken!);
                if (meOk && me.Ok) KaydetAc(me);
                else AcAna(txtEmail.Text, null, _bekleyenToken);
                return;
            }

            AuthResponse yanit = _kayit
                ? await App.Uye.RegisterAsync(new() { Email = txtEmail.Text?.Trim() ?? "", Ad = txtAd.Text?.Trim() ?? "", Soyad = txtSoyad.Text?.Trim() ?? "", Password = txtSifre.Text ?? "" })
                : await App.Uye.LoginAsync(new() { Email = txtEmail.Text?.Trim() ?? "", Password = txtSifre.Text ?? "" });

            // The two-factor check comes before the Ok check, and the next click takes the
            // challenge branch.
            if (yanit.RequiresTwoFactor && !string.IsNullOrEmpty(yanit.Challenge))
            { _challenge = yanit.Challenge; txtKod.IsVisible = true; lblHata.Text = "İki adımlı doğrulama kodunu girin."; return; }
            if (!yanit.Ok) { lblHata.Text = yanit.Error ?? "Giriş başarısız."; return; }
            // The token is kept only in memory until the emailed code is confirmed.
            if (!yanit.EmailVerified && !string.IsNullOrEmpty(yanit.Token))
            { _bekleyenToken = yanit.Token; txtKod.IsVisible = true; lblHata.Text = "E-postadaki 6 haneli kodu girin."; return; }
            KaydetAc(yanit);
        }
        catch (Exception ex) { lblHata.Text = ex.Message; }
        finally { btnGiris.IsEnabled = true; }
    }

    private void KaydetAc(AuthResponse r)
    {
        // Trimming means a missing surname leaves just the first name, for example "Ali" + " " +
        // "" gives "Ali".
        var ad = (r.Ad + " " + r.Soyad).Trim();
        App.Ayar.UyeYaz(r.Email, ad, r.Token);
        App.Lisans.UyeToken = r.Token;
        AcAna(r.Email, ad, r.Token);
    }

    private void AcAna(string? email, string? ad, string? token)
    {
        // The new window is shown before this one closes, so one window stays open at every
        // moment.
        new AnaPencere(email, ad, token).Show();
        Close();
    }
}
