using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using OtpNet;
using RentaZa.Client;
using Xunit;
using static RentaZa.Tests.Ortak.TestOrtami;
using static RentaZa.Mac.Tests.Arac;

namespace RentaZa.Mac.Tests;

/// <summary>The Mac app's jobs, driven through its own windows against the stand-in.</summary>
public class MacUygulamaTests
{
    [AvaloniaFact]
    public void SelfTest_Mac_yerel_Skia_denetimiyle_SELF_TEST_OK_yazar()
    {
        // The self-test moves RENTAZA_CONFIG_DIR to its own temp folder; put it back for the rest.
        var eskiKlasor = Environment.GetEnvironmentVariable("RENTAZA_CONFIG_DIR");
        var eskiCikti = Console.Out;
        var cikti = new StringWriter();
        Console.SetOut(cikti);
        try { Assert.Equal(0, typeof(App).Assembly.EntryPoint!.Invoke(null, [new[] { "--self-test" }])); }
        finally
        {
            Console.SetOut(eskiCikti);
            Environment.SetEnvironmentVariable("RENTAZA_CONFIG_DIR", eskiKlasor);
        }
        Assert.Matches(@"^SELF_TEST_OK platform=Mac .* native=SkiaOK\(\d+B/\d+B\) crypto=OK motor=OK", cikti.ToString());
    }

    [AvaloniaFact]
    public void Giris_kayit_ve_eposta_kodu_ile_ana_pencereyi_acar_ve_uyeyi_kaydeder()
    {
        using var _ = Baslat();
        var g = new GirisPencere();
        g.Show();
        var email = YeniEposta();
        Tikla(g, "btnKayit");
        Yaz(g, "txtAd", "Ayşe");
        Yaz(g, "txtSoyad", "Yılmaz");
        Yaz(g, "txtEmail", email);
        Yaz(g, "txtSifre", Sifre);
        Tikla(g, "btnGiris");
        Bekle(() => g.FindControl<StackPanel>("pnlKod")!.IsVisible);
        Assert.Null(YerelAyar.Yukle().MemberToken);

        Yaz(g, "txtKod", TestAppBuilder.Depo.Uyeler[email].DogrulamaKodu!);
        Tikla(g, "btnGiris");
        var ana = PencereyiBekle<AnaPencere>();
        Assert.DoesNotContain(g, Acik);
        Assert.Equal("Ayşe Yılmaz", Metin(ana, "lblBaslik"));
        Assert.Equal(email, YerelAyar.Yukle().MemberEmail);
        Assert.Equal(YerelAyar.Yukle().MemberToken, App.Lisans.UyeToken);
    }

    [AvaloniaFact]
    public void Giris_iki_adimli_hesap_kodla_girer()
    {
        using var _ = Baslat();
        var email = YeniEposta();
        var token = UyeOl(email, kaydet: false);
        var sir = IkiAdimAc(token);
        var g = new GirisPencere();
        g.Show();
        Yaz(g, "txtEmail", email);
        Yaz(g, "txtSifre", Sifre);
        Tikla(g, "btnGiris");
        Bekle(() => g.FindControl<StackPanel>("pnlKod")!.IsVisible);

        Yaz(g, "txtKod", new Totp(Base32Encoding.ToBytes(sir)).ComputeTotp());
        Tikla(g, "btnGiris");
        Assert.Equal("Ayşe Yılmaz", Metin(PencereyiBekle<AnaPencere>(), "lblBaslik"));
        Assert.Equal(email, YerelAyar.Yukle().MemberEmail);
    }

    [AvaloniaFact]
    public void Ana_pencere_kimligi_ve_sifreyi_gosterir_yeniler_ve_ajan_cevrimici_olur()
    {
        using var _ = Baslat();
        var ana = AnaAc();
        var eski = App.Ayar.AccessPassword;
        Assert.Equal(AnaPencere.GrupRakam(App.Ayar.DeviceId), Metin(ana, "lblBuId"));
        Assert.Equal(AnaPencere.GrupRakam(eski), Metin(ana, "lblBuSifre"));

        Tikla(ana, "btnSifre");
        var yeni = YerelAyar.Yukle().AccessPassword;
        Assert.NotEqual(eski, yeni);
        Assert.Equal(AnaPencere.GrupRakam(yeni), Metin(ana, "lblBuSifre"));

        Bekle(() => Metin(ana, "lblAjan") == "Çevrimiçi · Bağlantıya Hazır");
        Assert.Equal(Color.Parse("#22C55E"), ((ISolidColorBrush)ana.FindControl<Border>("dotAjan")!.Background!).Color);
    }

    [AvaloniaFact]
    public void Uye_karti_ile_giris_ve_onayli_cikis()
    {
        using var _ = Baslat();
        var email = YeniEposta();
        UyeOl(email, kaydet: false);
        var ana = AnaAc();
        Bas(ana, ana.FindControl<Border>("bdrUyeKart")!);
        var g = PencereyiBekle<GirisPencere>();
        Yaz(g, "txtEmail", email);
        Yaz(g, "txtSifre", Sifre);
        Tikla(g, "btnGiris");
        Bekle(() => Metin(ana, "lblBaslik") == "Ayşe Yılmaz");
        Assert.Equal(email, YerelAyar.Yukle().MemberEmail);

        Bas(ana, ana.FindControl<Border>("bdrUyeKart")!);
        Tikla(Dugme(PencereyiBekle<Window>(w => MetinVar(w, "Hesaptan çıkış yapılsın mı?")), "Evet"));
        Bekle(() => Metin(ana, "lblBaslik") == "Üye Girişi Yap");
        Assert.Null(YerelAyar.Yukle().MemberToken);
        Assert.Null(App.Lisans.UyeToken);
    }

    static Window AyarlariAc(AnaPencere ana)
    {
        Tikla(ana, "btnMenu");
        return PencereyiBekle<AyarlarPencere>();
    }

    [AvaloniaFact]
    public void Ayarlar_her_ayari_kaydeder()
    {
        using var _ = Baslat();
        var ana = AnaAc();
        var a = AyarlariAc(ana);
        var once = YerelAyar.Yukle();
        Kutucuk(a, "Sistem açılışında RentaZa konsolunu otomatik başlat").IsChecked = !once.AutoStart;
        Kutucuk(a, "Uygulama her açıldığında 6 haneli geçici erişim şifresini yenile").IsChecked = !once.RenewPinOnStartup;
        Kutucuk(a, "Çoklu uzak masaüstü bağlantılarını tek pencerede sekmelerde birleştir").IsChecked = !once.MergeConnectionsInTabs;
        Kutucuk(a, "Donanım H.264 video hızlandırmayı devre dışı bırak (Yalnızca uyumluluk sorunu yaşarsanız işaretleyin)").IsChecked = !once.DisableHwEncode;
        Alt<ComboBox>(a).Single(c => c.ItemCount == 5).SelectedIndex = 3;

        var sonra = YerelAyar.Yukle();
        Assert.Equal(!once.AutoStart, sonra.AutoStart);
        Assert.Equal(!once.RenewPinOnStartup, sonra.RenewPinOnStartup);
        Assert.Equal(!once.MergeConnectionsInTabs, sonra.MergeConnectionsInTabs);
        Assert.Equal(!once.DisableHwEncode, sonra.DisableHwEncode);
        Assert.Equal(3, sonra.DefaultQualityLevel);
        a.Close();
        // The main window's own tab checkbox follows the saved setting.
        Bekle(() => ana.FindControl<CheckBox>("chkSekme")!.IsChecked == sonra.MergeConnectionsInTabs);
    }

    [AvaloniaFact]
    public void Ayarlar_sabit_sifreyi_kaydeder_ve_kaldirir()
    {
        using var _ = Baslat();
        var ana = AnaAc();
        var a = AyarlariAc(ana);
        Kutu(a, "Yeni sabit şifre (en az 6 karakter)").Text = "sabit-parola";
        Kutu(a, "Yeni sabit şifre (tekrar)").Text = "sabit-parola";
        Tikla(Dugme(a, "🔑 Sabit Şifreyi Kaydet"));
        Assert.True(YerelAyar.Yukle().SifreDogru("sabit-parola"));

        Tikla(Dugme(a, "Sabit Şifreyi Kaldır"));
        Assert.False(YerelAyar.Yukle().SabitSifreVar);
        Assert.False(YerelAyar.Yukle().SifreDogru("sabit-parola"));
    }

    [AvaloniaTheory]
    [InlineData("kisa1", "kisa1", "Sabit erişim şifresi güvenlik için en az 6 karakter olmalıdır.")]
    [InlineData("sabit-parola", "sabit-parolA", "Girilen iki şifre birbiriyle eşleşmiyor.")]
    public void Ayarlar_kisa_ya_da_esit_olmayan_sabit_sifreyi_reddeder(string bir, string iki, string hata)
    {
        using var _ = Baslat();
        var a = AyarlariAc(AnaAc());
        Kutu(a, "Yeni sabit şifre (en az 6 karakter)").Text = bir;
        Kutu(a, "Yeni sabit şifre (tekrar)").Text = iki;
        Tikla(Dugme(a, "🔑 Sabit Şifreyi Kaydet"));
        Assert.True(MetinVar(a, hata));
        Assert.False(YerelAyar.Yukle().SabitSifreVar);
    }

    [AvaloniaFact]
    public void Ayarlar_gecmisi_temizler_ve_servisin_macOS_disinda_desteklenmedigini_soyler()
    {
        using var _ = Baslat();
        App.Ayar.GecmisEkle("111222333");
        var ana = AnaAc();
        var liste = ana.FindControl<ListBox>("lstCihaz")!;
        Bekle(() => liste.ItemCount == 1);
        var a = AyarlariAc(ana);
        Tikla(Dugme(a, "🖥  Servis & Gözetimsiz"));
        Assert.True(MetinVar(a, "macOS dışında desteklenmiyor."));
        Tikla(Dugme(a, "Son Bağlanılan Kimlik Geçmişini Temizle"));
        Assert.Empty(YerelAyar.Yukle().RecentDeviceIds);
        Assert.True(MetinVar(a, "Kayıtlı geçmiş bağlantı kimliği bulunmuyor."));
        // The main window's list drops the cleared rows once the settings close.
        a.Close();
        Bekle(() => liste.ItemCount == 0);
    }

    /// <summary>
    /// A newer Mac package is served: ↻ Güncelle downloads and stages it, and off a .app bundle
    /// the window says why it could not be applied and stays open.
    /// </summary>
    [AvaloniaFact]
    public void Guncelleme_uygulanamazsa_nedeni_gosterilir_ve_pencere_acik_kalir()
    {
        using var _ = Baslat();
        var klasor = Directory.CreateDirectory(Path.Combine(Guncellemeler, "mac")).FullName;
        var zip = Path.Combine(klasor, "RentaZa-Mac.zip");
        File.Delete(zip);
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
            using (var w = new StreamWriter(z.CreateEntry("RentaZa.app/Contents/MacOS/RentaZa").Open()))
                w.Write("#!/bin/sh");
        var paket = new { url = "https://updates.example/Indir/RentaZa/mac/RentaZa-Mac.zip", sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(zip))) };
        File.WriteAllText(Path.Combine(klasor, "manifest.json"), JsonSerializer.Serialize(new { version = "9.0.0", arm64 = paket, x64 = paket }));

        var ana = AnaAc();
        var dugme = ana.FindControl<Button>("btnGuncelle")!;
        Bekle(() => dugme.IsVisible);
        Tikla(dugme);
        Bekle(() => Metin(ana, "lblDurum") == "Güncelleme uygulanamadı: Kurulu .app bulunamadı.");
        Assert.True(ana.IsVisible && dugme.IsEnabled);
    }

    /// <summary>
    /// The --apply-update helper cannot back up the installed bundle (a file in it cannot be
    /// read): the installed bundle stays as it was and the reason is left for the next start.
    /// </summary>
    [Fact]
    public void Guncelleme_yedegi_alinamazsa_kurulu_uygulama_oldugu_gibi_kalir()
    {
        var hazir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Library", "Application Support", "RentaZa", "guncelleme", "hazir", "s_test", "RentaZa.app", "Contents", "MacOS");
        Directory.CreateDirectory(hazir);
        File.WriteAllText(Path.Combine(hazir, "RentaZa"), "yeni");
        var kurulu = Path.Combine(Directory.CreateTempSubdirectory("rentaza-kurulu-").FullName, "RentaZa.app");
        Directory.CreateDirectory(Path.Combine(kurulu, "Contents", "MacOS"));
        File.WriteAllText(Path.Combine(kurulu, "Contents", "MacOS", "RentaZa"), "eski");
        File.CreateSymbolicLink(Path.Combine(kurulu, "Contents", "Info.plist"), "/yok/Info.plist");

        MacGuncelleme.Uygula(kurulu, int.MaxValue, "");

        Assert.Equal("eski", File.ReadAllText(Path.Combine(kurulu, "Contents", "MacOS", "RentaZa")));
        Assert.StartsWith("Güncelleme uygulanamadı: ", MacGuncelleme.HataAl());
    }

    [AvaloniaFact]
    public void Destek_talebi_olusturulur_listelenir_kodla_acilir_ve_yanitlanir()
    {
        using var _ = Baslat();
        UyeOl(YeniEposta());
        var ana = AnaAc();
        Tikla(ana, "btnTalep");
        var t = PencereyiBekle<TalepPencere>();
        Kutu(t, "Konu Başlığı *").Text = "Ekran donuyor";
        Kutu(t, "Talebinizi veya yaşadığınız teknik sorunu detaylı olarak yazın…").Text = "Bağlantıda ekran donuyor.";
        Tikla(Dugme(t, "Talebi Oluştur →"));
        string? kod = null;
        Bekle(() => (kod = TestAppBuilder.Depo.Talepler.LastOrDefault(x => x.Ozet.DeviceId == App.Ayar.DeviceId)?.Kod) != null
            && Alt<TextBlock>(t).Any(b => b.Text?.Contains("Talep Kodunuz: " + kod) == true));

        Tikla(Dugme(t, "📋 Taleplerim"));
        Bekle(() => Alt<TextBlock>(t).Any(b => b.IsEffectivelyVisible && b.Text?.StartsWith(kod!) == true));

        Kutu(t, "Talep Kodu ile sorgula (Örn: TLP-482910)").Text = "#" + kod;
        Tikla(Dugme(t, "Sorgula"));
        Bekle(() => Alt<TextBlock>(t).Any(b => b.IsEffectivelyVisible && b.Text == "Bağlantıda ekran donuyor."));

        Kutu(t, "Yanıtınızı yazın…").Text = "Hâlâ donuyor.";
        Tikla(Dugme(t, "Yanıt Gönder"));
        Bekle(() => Alt<TextBlock>(t).Any(b => b.Text == "Hâlâ donuyor."));
        Assert.Equal("Hâlâ donuyor.", TestAppBuilder.Depo.Talepler.Single(x => x.Kod == kod).Mesajlar.Last().Metin);
    }
}
