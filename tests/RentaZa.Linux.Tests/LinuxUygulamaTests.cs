using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using OtpNet;
using RentaZa.Client;
using Xunit;
using static RentaZa.Tests.Ortak.TestOrtami;

namespace RentaZa.Linux.Tests;

/// <summary>The Linux app's jobs, driven through GirisPencere and AnaPencere against the stand-in.</summary>
public class LinuxUygulamaTests
{
    const string Sifre = "gizli-123";
    [AvaloniaFact]
    public void Start_shows_version_and_this_devices_id()
    {
        var g = Baslat();
        Assert.Matches("^[0-9]{9}$", App.Ayar.DeviceId);
        Assert.Equal("v1.19.81  ·  " + App.Ayar.DeviceId, g.FindControl<TextBlock>("lblSurum")!.Text);
    }

    [AvaloniaFact]
    public void Register_holds_the_unverified_token_in_memory_until_the_email_code_then_saves()
    {
        var g = Baslat();
        var email = YeniEposta();
        Tikla(g, "btnKayit");
        Yaz(g, "txtAd", "Ayşe");
        Yaz(g, "txtSoyad", "Yılmaz");
        Yaz(g, "txtEmail", email);
        Yaz(g, "txtSifre", Sifre);
        Tikla(g, "btnGiris");
        Bekle(() => g.FindControl<TextBox>("txtKod")!.IsVisible);
        Assert.Equal("E-postadaki 6 haneli kodu girin.", Metin(g, "lblHata"));
        Assert.Null(YerelAyar.Yukle().MemberToken);

        Yaz(g, "txtKod", TestAppBuilder.Depo.Uyeler[email].DogrulamaKodu!);
        Tikla(g, "btnGiris");
        var ana = AnaPencereyiBekle();
        Assert.Equal("Ayşe Yılmaz  ·  " + email, Metin(ana, "lblUye"));
        var kayitli = YerelAyar.Yukle();
        Assert.Equal(email, kayitli.MemberEmail);
        Assert.NotNull(kayitli.MemberToken);
        Assert.Equal(kayitli.MemberToken, App.Lisans.UyeToken);
    }

    [AvaloniaFact]
    public void Sign_in_is_saved_and_the_next_start_opens_the_main_window_at_once()
    {
        var email = YeniEposta();
        HesapAc(email, dogrula: true);
        var klasor = Directory.CreateTempSubdirectory("rentaza-linux-").FullName;
        var g = Baslat(klasor);
        Yaz(g, "txtEmail", email);
        Yaz(g, "txtSifre", Sifre);
        Tikla(g, "btnGiris");
        AnaPencereyiBekle();

        Baslat(klasor);
        Assert.NotNull(App.Lisans.UyeToken);
        Assert.Equal("Ayşe Yılmaz  ·  " + email, Metin(AnaPencereyiBekle(), "lblUye"));
    }

    [AvaloniaFact]
    public void Wrong_password_shows_the_servers_error_and_the_button_works_again()
    {
        var email = YeniEposta();
        HesapAc(email, dogrula: true);
        var g = Baslat();
        Yaz(g, "txtEmail", email);
        Yaz(g, "txtSifre", "yanlis-sifre");
        Tikla(g, "btnGiris");
        Bekle(() => Metin(g, "lblHata") != "");
        Assert.Equal("E-posta veya şifre hatalı.", Metin(g, "lblHata"));
        Assert.True(g.FindControl<Button>("btnGiris")!.IsEnabled);
        Assert.Empty(Acik.OfType<AnaPencere>());
    }

    [AvaloniaFact]
    public void Register_with_an_empty_email_shows_the_servers_refusal()
    {
        var g = Baslat();
        Tikla(g, "btnKayit");
        Yaz(g, "txtSifre", Sifre);
        Tikla(g, "btnGiris");
        Bekle(() => Metin(g, "lblHata") != "");
        Assert.Equal("Geçerli bir e-posta adresi girin.", Metin(g, "lblHata"));
        Assert.False(g.FindControl<TextBox>("txtKod")!.IsVisible);
    }

    /// <summary>
    /// The account's e-mail is not verified, so this also shows that the two-factor step comes
    /// before the e-mail code: the code asked for is the authenticator's, and it is enough.
    /// </summary>
    [AvaloniaFact]
    public void Two_factor_account_is_asked_for_its_code_and_gets_in()
    {
        var email = YeniEposta();
        var token = HesapAc(email, dogrula: false);
        var sir = IkiAdimAc(token);
        var g = Baslat();
        Yaz(g, "txtEmail", email);
        Yaz(g, "txtSifre", Sifre);
        Tikla(g, "btnGiris");
        Bekle(() => g.FindControl<TextBox>("txtKod")!.IsVisible);
        Assert.Equal("İki adımlı doğrulama kodunu girin.", Metin(g, "lblHata"));

        Yaz(g, "txtKod", new Totp(Base32Encoding.ToBytes(sir)).ComputeTotp());
        Tikla(g, "btnGiris");
        Assert.Equal("Ayşe Yılmaz  ·  " + email, Metin(AnaPencereyiBekle(), "lblUye"));
        Assert.Equal(email, YerelAyar.Yukle().MemberEmail);
    }

    [AvaloniaFact]
    public void Guest_opens_the_main_window_with_this_devices_id_and_access_password()
    {
        var g = Baslat();
        Tikla(g, "btnMisafir");
        var ana = AnaPencereyiBekle();
        Assert.DoesNotContain(g, Acik);
        Assert.Equal("Misafir", Metin(ana, "lblUye"));
        Assert.Equal(App.Ayar.DeviceId, Metin(ana, "lblKimlik"));
        Assert.Matches("^[0-9]{6}$", Metin(ana, "lblSifre"));
        Assert.Equal(App.Ayar.AccessPassword, Metin(ana, "lblSifre"));
    }

    [AvaloniaFact]
    public void Main_window_lists_the_members_devices()
    {
        Baslat();
        var email = YeniEposta();
        var token = HesapAc(email, dogrula: true);
        Assert.True(TestAppBuilder.Depo.PaketVer(email));
        var (ok, _, _) = Calistir(() => App.Uye.ClaimDeviceAsync(token, App.Ayar.DeviceId, "Ofis"));
        Assert.True(ok);

        var ana = new AnaPencere(email, "Ayşe Yılmaz", token);
        ana.Show();
        var liste = ana.FindControl<ListBox>("lstCihazlar")!;
        Bekle(() => liste.ItemCount > 0);
        Assert.Equal("○ Ofis  ·  " + App.Ayar.DeviceId, Assert.Single(liste.Items)!.ToString());
        Assert.Equal("Ayşe Yılmaz  ·  " + email, Metin(ana, "lblUye"));
    }

    /// <summary>
    /// Starts the app as Program does, with a fresh settings folder unless one is given: App loads
    /// the settings, then the sign-in window (the desktop lifetime's main window) is shown.
    /// </summary>
    static GirisPencere Baslat(string? klasor = null)
    {
        foreach (var w in Acik.ToList()) w.Close();
        Environment.SetEnvironmentVariable("RENTAZA_CONFIG_DIR", klasor ?? Directory.CreateTempSubdirectory("rentaza-linux-").FullName);
        Application.Current!.OnFrameworkInitializationCompleted();
        var g = new GirisPencere();
        g.Show();
        return g;
    }

    static string HesapAc(string email, bool dogrula)
    {
        var r = Calistir(() => App.Uye.RegisterAsync(new() { Email = email, Ad = "Ayşe", Soyad = "Yılmaz", Password = Sifre }));
        Assert.True(r.Ok, r.Error);
        if (dogrula) Assert.True(Calistir(() => App.Uye.VerifyEmailAsync(r.Token!, TestAppBuilder.Depo.Uyeler[email].DogrulamaKodu!)).ok);
        return r.Token!;
    }

    static AnaPencere AnaPencereyiBekle()
    {
        AnaPencere? ana = null;
        Bekle(() => (ana = Acik.OfType<AnaPencere>().FirstOrDefault()) != null);
        return ana!;
    }


    static string Metin(Window w, string ad) => w.FindControl<TextBlock>(ad)!.Text ?? "";
    static void Yaz(Window w, string ad, string metin) => w.FindControl<TextBox>(ad)!.Text = metin;
    static void Tikla(Window w, string ad) => w.FindControl<Button>(ad)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
}
