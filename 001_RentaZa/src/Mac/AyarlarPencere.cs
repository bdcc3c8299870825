/*
 * Builds a settings window with five tab buttons in a left column and five pages in a scrollable
 * right area. All five pages sit in one grid cell, and only the selected page is visible. Each
 * control writes straight to the shared YerelAyar object, calls Kaydet at once and sets
 * DegisiklikYapildi, so the caller can tell after closing that something changed; the support
 * button sets DestekIstendi the same way. Fixed-password and service labels are refreshed together
 * by SabitVeServisGorunumunuGuncelle at construction, after each related action and whenever tab 1
 * or 2 is shown. Static factory helpers build pages, cards, headings and buttons from the
 * file-local brush palette.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using RentaZa.Client;

namespace RentaZa.Mac;

/// <summary>
/// Karanlık tema renk paleti.
/// </summary>
file static class FL
{
    /// <summary>
    /// Each brush is created once and the same instance is shared by every control that uses it;
    /// the class is file-scoped, so only this window reads it.
    /// </summary>
    public static readonly IBrush Zemin = new SolidColorBrush(Color.Parse("#070B12"));      // Pencere arka plan
    public static readonly IBrush Yan   = new SolidColorBrush(Color.Parse("#0D1422"));      // Sol sekme alanı
    public static readonly IBrush Kart  = new SolidColorBrush(Color.Parse("#131E33"));      // Bilgi kartları
    public static readonly IBrush Sinir = new SolidColorBrush(Color.Parse("#22324F"));      // Kenarlıklar
    public static readonly IBrush AktifSekme = new SolidColorBrush(Color.Parse("#1E3A8A")); // Aktif sekme arka planı
    public static readonly IBrush AktifKenar = new SolidColorBrush(Color.Parse("#3B82F6")); // Aktif sekme kenarı
    public static readonly IBrush Metin     = new SolidColorBrush(Color.Parse("#F8FAFC")); // Ana metin
    public static readonly IBrush Soluk     = new SolidColorBrush(Color.Parse("#94A3B8")); // İpucu / açıklama
    public static readonly IBrush Yesil     = new SolidColorBrush(Color.Parse("#34D399")); // Olumlu / Aktif
    public static readonly IBrush Sari      = new SolidColorBrush(Color.Parse("#FBBF24")); // Uyarı
    public static readonly IBrush Kirmizi   = new SolidColorBrush(Color.Parse("#F87171")); // Hata
    public static readonly IBrush MaviDugme = new SolidColorBrush(Color.Parse("#2563EB")); // Birincil (Mavi) Buton
    public static readonly IBrush IkincilDugme = new SolidColorBrush(Color.Parse("#1A2740")); // İkincil Buton
}

/// <summary>
/// RentaZa konsolunun Ayarlar ve Sistem Menüsü
/// (sol dikey menü sekmeleri, sağ içerik alanı).
/// </summary>
public sealed class AyarlarPencere : Window
{
    /// <summary>
    /// Settings object shared with the caller; every handler changes it in place and calls Kaydet
    /// right away, so nothing is held back until the window closes.
    /// </summary>
    private readonly YerelAyar _ayar;
    /// <summary>
    /// Runs after the window has already been closed by the login/logout button.
    /// </summary>
    private readonly Func<Task> _girisCikisAksiyon;
    /// <summary>
    /// Its result string is shown as-is in the update label; an exception from it is caught and
    /// shown instead.
    /// </summary>
    private readonly Func<Task<string>> _guncelleDenetleAksiyon;
    /// <summary>
    /// Parallel to _sayfalar: button i selects page i, and SekmeSec walks both arrays with the
    /// length of _sayfalar.
    /// </summary>
    private readonly Button[] _sekmeDugmeleri;
    private readonly Control[] _sayfalar;

    // Sabit şifre sekmesi bileşenleri
    private readonly TextBlock _lblSabitDurum;
    private readonly TextBox _txtSabit1;
    private readonly TextBox _txtSabit2;
    private readonly TextBlock _lblSabitSonuc;
    /// <summary>
    /// Enabled only while a fixed password exists, as set in SabitVeServisGorunumunuGuncelle.
    /// </summary>
    private readonly Button _btnSabitKaldir;

    // Servis sekmesi bileşenleri
    private readonly Border _dotServis;
    /// <summary>
    /// Status text comes straight from ArkaPlanServis.DurumSorgula on each refresh.
    /// </summary>
    private readonly TextBlock _lblServisDurum;
    private readonly TextBlock _lblServisSabitIpucu;
    private readonly TextBlock _lblServisSonuc;
    private readonly Button _btnServisKur;
    private readonly Button _btnServisKaldir;

    /// <summary>
    /// Filled by GecmisBilgiGuncelle, both at build time and after the history is cleared.
    /// </summary>
    private readonly TextBlock _lblGecmisBilgi;
    private readonly TextBlock _lblGuncelleBilgi;

    /// <summary>
    /// Set only by the support button just before Close; the caller reads it after the window is
    /// gone.
    /// </summary>
    public bool DestekIstendi { get; private set; }
    /// <summary>
    /// Set by every handler that changes settings, the fixed password or the service; nothing in
    /// the window sets it back to false.
    /// </summary>
    public bool DegisiklikYapildi { get; private set; }

    /// <summary>
    /// baslangicSekmesi picks the tab shown first and is clamped into 0..4 at the end.
    /// </summary>
    public AyarlarPencere(YerelAyar ayar, string uyeAd, string uyeEmail, string lisansMetni,
        Func<Task> girisCikisAksiyon, Func<Task<string>> guncelleDenetleAksiyon, int baslangicSekmesi = 0)
    {
        _ayar = ayar;
        _girisCikisAksiyon = girisCikisAksiyon;
        _guncelleDenetleAksiyon = guncelleDenetleAksiyon;
        // Size 5 must match the five tab captions and the five page slots filled below; an
        // unfilled slot would stay null and SekmeSec would throw on it.
        _sekmeDugmeleri = new Button[5];
        _sayfalar = new Control[5];

        // These controls are created before the layout because handlers and the refresh methods
        // reach them through fields.
        _lblSabitDurum = new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold };
        _txtSabit1 = new TextBox { PasswordChar = '•', Watermark = "Yeni sabit şifre (en az 6 karakter)", Background = new SolidColorBrush(Color.Parse("#090E17")), Foreground = Brushes.White };
        _txtSabit2 = new TextBox { PasswordChar = '•', Watermark = "Yeni sabit şifre (tekrar)", Background = new SolidColorBrush(Color.Parse("#090E17")), Foreground = Brushes.White };
        _lblSabitSonuc = new TextBlock { FontSize = 12, IsVisible = false, TextWrapping = Avalonia.Media.TextWrapping.Wrap };

        _dotServis = new Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(5), VerticalAlignment = VerticalAlignment.Center };
        _lblServisDurum = new TextBlock { FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = FL.Metin, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        _lblServisSabitIpucu = new TextBlock { FontSize = 11.5, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        _lblServisSonuc = new TextBlock { FontSize = 12, IsVisible = false, TextWrapping = Avalonia.Media.TextWrapping.Wrap };

        _lblGecmisBilgi = new TextBlock { FontSize = 12, Foreground = FL.Soluk };
        _lblGuncelleBilgi = new TextBlock { FontSize = 12, Foreground = FL.Soluk, TextWrapping = Avalonia.Media.TextWrapping.Wrap };

        Title = "RentaZa — Ayarlar ve Sistem Menüsü";
        Width = 690;
        Height = 540;
        MinWidth = 620;
        MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = FL.Zemin;

        // Left column is fixed at 204 pixels; the content column takes the rest of the width.
        var kok = new Grid { ColumnDefinitions = new ColumnDefinitions("204,*") };

        // ---------------- Sol Sekme Paneli ----------------
        var solAlan = new Border { Background = FL.Yan, BorderBrush = FL.Sinir, BorderThickness = new Thickness(0, 0, 1, 0), Padding = new Thickness(12, 16) };
        // Rows are logo, tab list and close button; the middle star row pins the close button to
        // the bottom.
        var solGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };

        var logoPanel = new StackPanel { Spacing = 2, Margin = new Thickness(6, 0, 6, 14) };
        logoPanel.Children.Add(new TextBlock { Text = "☰  RentaZa Menü", FontSize = 15.5, FontWeight = FontWeight.Bold, Foreground = FL.Metin });
        // The device id goes through AnaPencere.GrupRakam, the same formatter used for the history
        // entries.
        logoPanel.Children.Add(new TextBlock { Text = $"ID: {AnaPencere.GrupRakam(_ayar.DeviceId)}", FontSize = 11, Foreground = FL.Soluk, FontFamily = "monospace" });
        solGrid.Children.Add(logoPanel);

        var sekmeListesi = new StackPanel { Spacing = 5 };
        string[] sekmeMetinleri = { "⚙  Genel Ayarlar", "🔑  Hesap & Sabit Şifre", "🖥  Servis & Gözetimsiz", "⚡  Görüntü & Performans", "ℹ  Hakkında & Destek" };
        for (var i = 0; i < sekmeMetinleri.Length; i++)
        {
            // The loop variable is copied because a for-loop variable is shared across iterations.
            // Without the copy, every handler would see the final value 5, and SekmeSec(5) would
            // hide all pages and highlight no tab.
            var idx = i;
            var btn = new Button
            {
                Content = sekmeMetinleri[i],
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Height = 38,
                Padding = new Thickness(12, 0),
                FontSize = 12.5,
                FontWeight = FontWeight.SemiBold,
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
            };
            // Button i is stored at index i so SekmeSec can restyle it.
            btn.Click += (_, _) => SekmeSec(idx);
            _sekmeDugmeleri[i] = btn;
            sekmeListesi.Children.Add(btn);
        }
        Grid.SetRow(sekmeListesi, 1);
        solGrid.Children.Add(sekmeListesi);

        var kapatBtn = new Button { Content = "Kapat", HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center, Height = 34, Background = FL.IkincilDugme, BorderBrush = FL.Sinir, BorderThickness = new Thickness(1), Foreground = FL.Metin, FontSize = 12.5 };
        // Closing leaves DestekIstendi false.
        kapatBtn.Click += (_, _) => Close();
        Grid.SetRow(kapatBtn, 2);
        solGrid.Children.Add(kapatBtn);

        solAlan.Child = solGrid;
        kok.Children.Add(solAlan);

        // ---------------- Sağ İçerik Paneli ----------------
        var sagScroll = new ScrollViewer { Padding = new Thickness(22, 18), VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
        // No rows or columns, so all five pages overlap in one cell and visibility decides which
        // one shows.
        var sagGrid = new Grid();

        // 1. Sayfa: GENEL AYARLAR
        var sayfaGenel = SayfaOlustur("Genel Ayarlar", "Başlangıç davranışı, pencere sekmeleri ve bağlantı geçmişi.");
        // IsChecked is set in the initializer before the handler is attached, so the starting
        // value does not trigger a save.
        var chkOtoBaslat = new CheckBox { Content = "Sistem açılışında RentaZa konsolunu otomatik başlat", IsChecked = _ayar.AutoStart, Foreground = FL.Metin, FontSize = 13 };
        chkOtoBaslat.IsCheckedChanged += (_, _) =>
        {
            // A null (indeterminate) state counts as unchecked.
            _ayar.AutoStart = chkOtoBaslat.IsChecked ?? false;
            _ayar.Kaydet();
            // Besides saving the flag, this applies auto-start at the system level through
            // ArkaPlanServis.
            ArkaPlanServis.OtomatikBaslatAyarla(_ayar.AutoStart);
            DegisiklikYapildi = true;
        };
        var chkPinYenile = new CheckBox { Content = "Uygulama her açıldığında 6 haneli geçici erişim şifresini yenile", IsChecked = _ayar.RenewPinOnStartup, Foreground = FL.Metin, FontSize = 13 };
        chkPinYenile.IsCheckedChanged += (_, _) =>
        {
            _ayar.RenewPinOnStartup = chkPinYenile.IsChecked ?? false;
            _ayar.Kaydet();
            DegisiklikYapildi = true;
        };
        var chkSekme = new CheckBox { Content = "Çoklu uzak masaüstü bağlantılarını tek pencerede sekmelerde birleştir", IsChecked = _ayar.MergeConnectionsInTabs, Foreground = FL.Metin, FontSize = 13 };
        chkSekme.IsCheckedChanged += (_, _) =>
        {
            _ayar.MergeConnectionsInTabs = chkSekme.IsChecked ?? false;
            _ayar.Kaydet();
            DegisiklikYapildi = true;
        };
        sayfaGenel.Children.Add(KartOlustur(chkOtoBaslat, chkPinYenile, chkSekme));

        // Fills the history label before it is placed in its card.
        GecmisBilgiGuncelle();
        var gecmisTemizleBtn = IkincilDugme("Son Bağlanılan Kimlik Geçmişini Temizle");
        gecmisTemizleBtn.Click += (_, _) =>
        {
            // Clears the stored list, then rebuilds the label text so it shows the empty message.
            _ayar.GecmisTemizle();
            GecmisBilgiGuncelle();
            DegisiklikYapildi = true;
        };
        sayfaGenel.Children.Add(KartOlustur(BolumBaslik("Bağlantı Geçmişi"), _lblGecmisBilgi, gecmisTemizleBtn));
        _sayfalar[0] = sayfaGenel;

        // 2. Sayfa: HESAP & SABİT ŞİFRE
        var sayfaSifre = SayfaOlustur("Hesap ve Sabit Erişim Şifresi", "Üyelik durumu ve katılımsız (gözetimsiz) erişim için sabit şifre yönetimi.");
        // Membership is judged only by a non-blank MemberToken; uyeAd and uyeEmail only affect the
        // text.
        var uyeVar = !string.IsNullOrWhiteSpace(_ayar.MemberToken);
        // A blank name shows just the email; otherwise the text is "name (email)".
        var lblUyeDurum = new TextBlock
        {
            Text = uyeVar ? $"● Bağlı Hesap: {(string.IsNullOrWhiteSpace(uyeAd) ? uyeEmail : $"{uyeAd} ({uyeEmail})")}" : "○ Henüz üye girişi yapılmadı",
            Foreground = uyeVar ? FL.Yesil : FL.Soluk,
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        };
        var lblLisans = new TextBlock { Text = $"Lisans / Paket: {lisansMetni}", Foreground = FL.Soluk, FontSize = 12, TextWrapping = Avalonia.Media.TextWrapping.Wrap };

        var hesapBtnlar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 4, 0, 0) };
        var girisCikisBtn = MaviDugme(uyeVar ? "Hesaptan Çıkış Yap" : "Üye Girişi Yap / Kayıt Ol");
        girisCikisBtn.Click += async (_, _) =>
        {
            // The window closes first, then the action runs; ConfigureAwait(true) keeps the
            // continuation on the UI thread.
            Close();
            await _girisCikisAksiyon().ConfigureAwait(true);
        };
        var webHesapBtn = IkincilDugme("Hesap & 2FA Yönetimi ↗");
        // Opens the page in the default browser through UrlAc, which swallows failures.
        webHesapBtn.Click += (_, _) => UrlAc("https://rentaza.com/satin-al/");
        hesapBtnlar.Children.Add(girisCikisBtn);
        hesapBtnlar.Children.Add(webHesapBtn);
        sayfaSifre.Children.Add(KartOlustur(BolumBaslik("RentaZa Üye Hesabı"), lblUyeDurum, lblLisans, hesapBtnlar));

        var sifreIpucu = new TextBlock { Text = "Sabit şifre tanımladığınızda, 6 haneli geçici şifre yenilense veya bilgisayar yeniden başlasa bile kendi sabit şifrenizle bu bilgisayara her zaman bağlanabilirsiniz (SRP-6a sıfır-bilgi korumalı).", Foreground = FL.Soluk, FontSize = 12, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        // Two equal-width password boxes with a 10-pixel spacer column; the first box stays in the
        // default column 0.
        var sifreInputRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,10,*") };
        sifreInputRow.Children.Add(_txtSabit1);
        Grid.SetColumn(_txtSabit2, 2);
        sifreInputRow.Children.Add(_txtSabit2);

        var sifreBtnlar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var kaydetSifreBtn = MaviDugme("🔑 Sabit Şifreyi Kaydet");
        _btnSabitKaldir = IkincilDugme("Sabit Şifreyi Kaldır");
        kaydetSifreBtn.Click += (_, _) => SabitSifreKaydet();
        _btnSabitKaldir.Click += (_, _) =>
        {
            // Passing null removes the fixed password.
            _ayar.SabitSifreAyarla(null);
            // The typed text is cleared too, so no password stays in the boxes.
            _txtSabit1.Text = "";
            _txtSabit2.Text = "";
            DegisiklikYapildi = true;
            // The refresh disables this button, flips the status text and updates the service-page
            // hint.
            SabitVeServisGorunumunuGuncelle();
            SonucYaz(_lblSabitSonuc, "Sabit erişim şifresi kaldırıldı. Yalnızca 6 haneli geçici şifre geçerli.", basarili: true);
        };
        sifreBtnlar.Children.Add(kaydetSifreBtn);
        sifreBtnlar.Children.Add(_btnSabitKaldir);
        sayfaSifre.Children.Add(KartOlustur(BolumBaslik("Sabit Erişim Şifresi (Katılımsız Bağlantı)"), _lblSabitDurum, sifreIpucu, sifreInputRow, sifreBtnlar, _lblSabitSonuc));
        _sayfalar[1] = sayfaSifre;

        // 3. Sayfa: SERVİS (GÖZETİMSİZ ERİŞİM)
        var sayfaServis = SayfaOlustur("Servis Olarak Kurulum (Gözetimsiz Erişim)", "RentaZa arka plan ajanını macOS launchd servisi olarak kurarak pencere kapalıyken de kesintisiz erişim sağlayın.");
        var servisDurumRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        servisDurumRow.Children.Add(_dotServis);
        servisDurumRow.Children.Add(_lblServisDurum);

        var sifreGitBtn = IkincilDugme("🔑 Sabit Şifre Belirle →");
        // Jumps to the password tab, which also refreshes its labels.
        sifreGitBtn.Click += (_, _) => SekmeSec(1);

        var servisButonlar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 4, 0, 0) };
        _btnServisKur = MaviDugme("⚙ Servis Olarak Kur ve Başlat");
        _btnServisKaldir = IkincilDugme("Servisi Kaldır");
        _btnServisKur.Click += (_, _) =>
        {
            // ServisKur returns a success flag and a message, and the message is shown whether or
            // not it worked.
            var (ok, msg) = ArkaPlanServis.ServisKur();
            DegisiklikYapildi = true;
            // The refresh runs before the result is written, so the install button already reads
            // as repair once the service is installed.
            SabitVeServisGorunumunuGuncelle();
            SonucYaz(_lblServisSonuc, msg, ok);
        };
        _btnServisKaldir.Click += (_, _) =>
        {
            // Same flow as install; after a successful removal the refresh disables this button.
            var (ok, msg) = ArkaPlanServis.ServisKaldir();
            DegisiklikYapildi = true;
            SabitVeServisGorunumunuGuncelle();
            SonucYaz(_lblServisSonuc, msg, ok);
        };
        servisButonlar.Children.Add(_btnServisKur);
        servisButonlar.Children.Add(_btnServisKaldir);
        servisButonlar.Children.Add(sifreGitBtn);
        sayfaServis.Children.Add(KartOlustur(BolumBaslik("Arka Plan Servis Durumu (launchd)"), servisDurumRow, _lblServisSabitIpucu, servisButonlar, _lblServisSonuc));

        // Short-circuits off macOS, so MacGiris.ErisilebilirlikVar is read only on macOS.
        var izinOk = OperatingSystem.IsMacOS() && MacGiris.ErisilebilirlikVar;
        // Three cases: on macOS with permission granted, on macOS without it, and any other OS,
        // which gets a general hint.
        var lblIzinDurum = new TextBlock
        {
            Text = OperatingSystem.IsMacOS()
                ? (izinOk ? "● Erişilebilirlik (Uzaktan Fare/Klavye Kontrolü) izni verilmiş." : "⚠ Uzaktan fare/klavye kontrolü ve ekran yakalama için macOS Gizlilik & Güvenlik izinlerini onaylayın.")
                : "ℹ Gerçek macOS cihazda çalışırken Sistem Ayarları > Gizlilik ve Güvenlik > Ekran Kaydı ve Erişilebilirlik pencerelerini doğrudan açar.",
            Foreground = izinOk ? FL.Yesil : FL.Soluk,
            FontSize = 12,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        };
        var izinBtnlar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var erisimBtn = IkincilDugme("Erişilebilirlik İzinlerini Aç");
        var kayitBtn  = IkincilDugme("Ekran Kaydı İzinlerini Aç");
        // MacSistemAyarAc does nothing off macOS, so these buttons are inert elsewhere.
        erisimBtn.Click += (_, _) => MacSistemAyarAc("x-apple.systempreferences:com.apple.preference.security?Privacy_Accessibility");
        kayitBtn.Click += (_, _) => MacSistemAyarAc("x-apple.systempreferences:com.apple.preference.security?Privacy_ScreenCapture");
        izinBtnlar.Children.Add(erisimBtn);
        izinBtnlar.Children.Add(kayitBtn);
        sayfaServis.Children.Add(KartOlustur(BolumBaslik("macOS Sistem İzinleri"), lblIzinDurum, izinBtnlar));
        _sayfalar[2] = sayfaServis;

        // 4. Sayfa: GÖRÜNTÜ & PERFORMANS
        var sayfaPerformans = SayfaOlustur("Görüntü Kalitesi ve Performans", "Video çözücü hızlandırması ve yeni bağlantılar için varsayılan çözünürlük tavanı.");
        var chkHwDevreDisi = new CheckBox { Content = "Donanım H.264 video hızlandırmayı devre dışı bırak (Yalnızca uyumluluk sorunu yaşarsanız işaretleyin)", IsChecked = _ayar.DisableHwEncode, Foreground = FL.Metin, FontSize = 12.5 };
        chkHwDevreDisi.IsCheckedChanged += (_, _) =>
        {
            _ayar.DisableHwEncode = chkHwDevreDisi.IsChecked ?? false;
            _ayar.Kaydet();
            DegisiklikYapildi = true;
        };
        // The five entries map to stored levels 0..4 by position.
        var cmbKalite = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsSource = new[]
            {
                "Otomatik (Bağlantı hızına göre uyarlanır — Önerilen)",
                "Düşük (960p — Düşük veri kullanımı)",
                "Orta (1280p — Dengeli)",
                "Yüksek (1600p — Net görüntü)",
                "Maksimum (1920p — Tam keskinlik)"
            },
            SelectedIndex = Math.Clamp(_ayar.DefaultQualityLevel, 0, 4)
        };
        cmbKalite.SelectionChanged += (_, _) =>
        {
            // SelectedIndex is -1 when nothing is selected; clamping stores 0 (automatic) in that
            // case.
            _ayar.DefaultQualityLevel = Math.Clamp(cmbKalite.SelectedIndex, 0, 4);
            _ayar.Kaydet();
            DegisiklikYapildi = true;
        };
        sayfaPerformans.Children.Add(KartOlustur(
            BolumBaslik("Donanım Hızlandırma"), chkHwDevreDisi));
        sayfaPerformans.Children.Add(KartOlustur(
            BolumBaslik("Varsayılan Görüntü Kalitesi"),
            new TextBlock { Text = "Uzak oturum açıldığında başlangıç görüntü kalitesini belirler (oturum içindeki ⋯ Araçlar menüsünden anlık olarak da değiştirilebilir).", Foreground = FL.Soluk, FontSize = 12, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
            cmbKalite));
        _sayfalar[3] = sayfaPerformans;

        // 5. Sayfa: HAKKINDA & DESTEK
        var sayfaHakkinda = SayfaOlustur("Hakkında, Güncelleme ve Destek", "Sürüm denetimi, teknik servis merkezi ve yasal bilgiler.");
        // Initial text, replaced by the check result once the button is used.
        _lblGuncelleBilgi.Text = "Kurulu Sürüm: RentaZa v1.19.86  ·  Uçtan Uca Şifreleme: SRP-6a + ECDH P-256 + AES-256-GCM";
        var btnDenetle = IkincilDugme("↻ Yeni Sürümü Şimdi Denetle");
        btnDenetle.Click += async (_, _) =>
        {
            // Disabling the button prevents overlapping checks while one is pending.
            btnDenetle.IsEnabled = false;
            _lblGuncelleBilgi.Text = "Sunucudan yeni sürüm denetleniyor…";
            // On success the returned string replaces the text; on failure the exception message
            // is shown.
            try { _lblGuncelleBilgi.Text = await _guncelleDenetleAksiyon().ConfigureAwait(true); }
            catch (Exception ex) { _lblGuncelleBilgi.Text = $"Denetleme hatası: {ex.Message}"; }
            finally { btnDenetle.IsEnabled = true; }
        };
        sayfaHakkinda.Children.Add(KartOlustur(BolumBaslik("Sürüm ve Güncelleme"), _lblGuncelleBilgi, btnDenetle));

        var destekBtn = MaviDugme("🛠\uFE0F Teknik Servis & Geliştirme Talebi Merkezi");
        destekBtn.Click += (_, _) =>
        {
            // The flag is set before Close, so it is already true when the caller reads it after
            // closing.
            DestekIstendi = true;
            Close();
        };
        var webButonlar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var webSiteBtn = IkincilDugme("🌐 rentaza.com");
        var gizlilikBtn = IkincilDugme("📄 Kullanım Koşulları & Gizlilik");
        webSiteBtn.Click += (_, _) => UrlAc("https://rentaza.com/");
        gizlilikBtn.Click += (_, _) => UrlAc("https://rentaza.com/destek/");
        webButonlar.Children.Add(destekBtn);
        webButonlar.Children.Add(webSiteBtn);
        webButonlar.Children.Add(gizlilikBtn);
        sayfaHakkinda.Children.Add(KartOlustur(BolumBaslik("Teknik Servis ve Kurumsal Bağlantılar"),
            new TextBlock { Text = "Arıza kaydı oluşturmak, yeni özellik talep etmek veya geçmiş taleplerinizi görüntülemek için talep merkezini kullanabilirsiniz.", Foreground = FL.Soluk, FontSize = 12, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
            webButonlar));
        _sayfalar[4] = sayfaHakkinda;

        // Pages are added in array order; they overlap in the single cell, and SekmeSec toggles
        // their visibility.
        foreach (var sayfa in _sayfalar)
        {
            sagGrid.Children.Add(sayfa);
        }

        sagScroll.Content = sagGrid;
        Grid.SetColumn(sagScroll, 1);
        kok.Children.Add(sagScroll);

        Content = kok;
        // Escape closes the window the same way the close button does.
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) Close();
        };

        // Fills the password and service labels for any starting tab; SekmeSec refreshes them only
        // for tabs 1 and 2.
        SabitVeServisGorunumunuGuncelle();
        // Out-of-range start values are pulled to the nearest end: 9 becomes 4 and -2 becomes 0.
        SekmeSec(Math.Clamp(baslangicSekmesi, 0, _sayfalar.Length - 1));
    }

    /// <summary>
    /// Shows page idx, hides all others and styles tab idx as active while resetting the rest. An
    /// idx outside 0..4 leaves every page hidden.
    /// </summary>
    private void SekmeSec(int idx)
    {
        for (var i = 0; i < _sayfalar.Length; i++)
        {
            var aktif = i == idx;
            _sayfalar[i].IsVisible = aktif;
            _sekmeDugmeleri[i].Background = aktif ? FL.AktifSekme : Brushes.Transparent;
            _sekmeDugmeleri[i].BorderBrush = aktif ? FL.AktifKenar : Brushes.Transparent;
            _sekmeDugmeleri[i].Foreground = aktif ? Brushes.White : FL.Soluk;
        }

        // Tabs 1 and 2 show the fixed-password and service state, so both are re-read each time
        // either tab is shown, including the service status from DurumSorgula.
        if (idx == 1 || idx == 2)
        {
            SabitVeServisGorunumunuGuncelle();
        }
    }

    // ------------------------------------------------------------------ Aksiyonlar

    private void SabitSifreKaydet()
    {
        // Both entries are trimmed before checks and storage: "  abc123 " is saved as "abc123".
        var a = (_txtSabit1.Text ?? "").Trim();
        var b = (_txtSabit2.Text ?? "").Trim();
        // The length is checked after trimming, so " 12345 " becomes "12345" (5 characters) and is
        // rejected. Only the first box is length-checked; the match test covers the second.
        if (a.Length < 6)
        {
            SonucYaz(_lblSabitSonuc, "Sabit erişim şifresi güvenlik için en az 6 karakter olmalıdır.", basarili: false);
            // Focus moves to the box that caused the error: the first box for length, the second
            // for mismatch.
            _txtSabit1.Focus();
            return;
        }
        // Ordinal comparison is exact and case-sensitive, so "Abc123" and "abc123" do not match.
        if (!string.Equals(a, b, StringComparison.Ordinal))
        {
            SonucYaz(_lblSabitSonuc, "Girilen iki şifre birbiriyle eşleşmiyor.", basarili: false);
            _txtSabit2.Focus();
            return;
        }

        // Stores the trimmed value, then clears both boxes so the password does not stay on
        // screen.
        _ayar.SabitSifreAyarla(a);
        _txtSabit1.Text = "";
        _txtSabit2.Text = "";
        DegisiklikYapildi = true;
        SabitVeServisGorunumunuGuncelle();
        SonucYaz(_lblSabitSonuc, "✓ Sabit erişim şifresi kaydedildi! Artık hem sabit şifrenizle hem de 6 haneli geçici şifreyle bağlanabilirsiniz.", basarili: true);
    }

    /// <summary>
    /// Reads the fixed-password flag from settings and the service state from ArkaPlanServis. It
    /// then updates both the password tab and the service tab, including the cross-hint on the
    /// service page that depends on the password.
    /// </summary>
    private void SabitVeServisGorunumunuGuncelle()
    {
        var sabitVar = _ayar.SabitSifreVar;
        _lblSabitDurum.Text = sabitVar
            ? "● Durum: Sabit erişim şifresi ETKİN (••••••••)"
            : "○ Durum: Sabit erişim şifresi henüz tanımlanmadı";
        _lblSabitDurum.Foreground = sabitVar ? FL.Yesil : FL.Soluk;
        // Removing is offered only when there is something to remove.
        _btnSabitKaldir.IsEnabled = sabitVar;

        var (kurulu, calisiyor, servisMetni) = ArkaPlanServis.DurumSorgula();
        // Dot colour: installed and running is green, installed but not running is yellow, and not
        // installed is grey.
        _dotServis.Background = kurulu ? (calisiyor ? FL.Yesil : FL.Sari) : FL.Soluk;
        _lblServisDurum.Text = servisMetni;
        // Once the service is installed, the same button acts as reinstall/repair.
        _btnServisKur.Content = kurulu ? "↻ Servisi Yeniden Kur / Onar" : "⚙ Servis Olarak Kur ve Başlat";
        _btnServisKaldir.IsEnabled = kurulu;

        _lblServisSabitIpucu.Text = sabitVar
            ? "🔑 Sabit erişim şifreniz hazır — bilgisayar yeniden başladığında aynı sabit şifreyle anında bağlanabilirsiniz."
            : "⚠ Öneri: Bilgisayar yeniden başladığında şifreyi bilmek için 'Hesap & Sabit Şifre' sekmesinden bir sabit şifre belirleyin.";
        // Green when a fixed password is set, yellow as a suggestion otherwise.
        _lblServisSabitIpucu.Foreground = sabitVar ? FL.Yesil : FL.Sari;
    }

    private void GecmisBilgiGuncelle()
    {
        // A null history list counts as zero entries.
        var sayi = _ayar.RecentDeviceIds?.Count ?? 0;
        // At most four ids are listed, and more adds an ellipsis: with 6 ids, the first four are
        // joined by commas and followed by "…".
        _lblGecmisBilgi.Text = sayi <= 0
            ? "Kayıtlı geçmiş bağlantı kimliği bulunmuyor."
            : $"Son bağlanılan {sayi} bilgisayar kimliği kayıtlı ({string.Join(", ", System.Linq.Enumerable.Select(System.Linq.Enumerable.Take(_ayar.RecentDeviceIds, 4), AnaPencere.GrupRakam))}{(sayi > 4 ? "…" : "")}).";
    }

    /// <summary>
    /// Result labels start hidden and are shown on first use; green marks success and red marks
    /// failure.
    /// </summary>
    private static void SonucYaz(TextBlock lbl, string metin, bool basarili)
    {
        lbl.Text = metin;
        lbl.Foreground = basarili ? FL.Yesil : FL.Kirmizi;
        lbl.IsVisible = true;
    }

    // ------------------------------------------------------------------ Görsel fabrika yardımcıları

    private static StackPanel SayfaOlustur(string baslik, string aciklama)
    {
        // Pages start hidden; SekmeSec makes the chosen one visible.
        var panel = new StackPanel { Spacing = 14, IsVisible = false };
        var ust = new StackPanel { Spacing = 3 };
        ust.Children.Add(new TextBlock { Text = baslik, FontSize = 18, FontWeight = FontWeight.Bold, Foreground = FL.Metin });
        ust.Children.Add(new TextBlock { Text = aciklama, FontSize = 12.5, Foreground = FL.Soluk, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        panel.Children.Add(ust);
        return panel;
    }

    /// <summary>
    /// Children are stacked in the order given, inside a rounded card border.
    /// </summary>
    private static Border KartOlustur(params Control[] icerikler)
    {
        var panel = new StackPanel { Spacing = 10 };
        foreach (var it in icerikler) panel.Children.Add(it);
        return new Border { Background = FL.Kart, BorderBrush = FL.Sinir, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(15, 13), Child = panel };
    }

    private static TextBlock BolumBaslik(string metin) => new()
    {
        Text = metin,
        FontSize = 13.5,
        FontWeight = FontWeight.Bold,
        Foreground = FL.Metin,
    };

    private static Button MaviDugme(string metin) => new()
    {
        Content = metin,
        Height = 34,
        Padding = new Thickness(14, 0),
        Background = FL.MaviDugme,
        Foreground = Brushes.White,
        FontSize = 12.5,
        FontWeight = FontWeight.SemiBold,
        CornerRadius = new CornerRadius(7),
    };

    private static Button IkincilDugme(string metin) => new()
    {
        Content = metin,
        Height = 34,
        Padding = new Thickness(13, 0),
        Background = FL.IkincilDugme,
        BorderBrush = FL.Sinir,
        BorderThickness = new Thickness(1),
        Foreground = FL.Metin,
        FontSize = 12,
        FontWeight = FontWeight.SemiBold,
        CornerRadius = new CornerRadius(7),
    };

    /// <summary>
    /// UseShellExecute must be true for the OS to open a URL with its default handler; any failure
    /// is ignored.
    /// </summary>
    private static void UrlAc(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { /* sessiz */ }
    }

    private static void MacSistemAyarAc(string uri)
    {
        // The system-settings scheme is handled only on macOS, so other platforms return at once.
        if (!OperatingSystem.IsMacOS()) return;
        // Runs the macOS open command directly with the URI as its argument; errors are swallowed,
        // so a missing command gives no feedback.
        try { Process.Start(new ProcessStartInfo("/usr/bin/open", uri) { UseShellExecute = false, CreateNoWindow = true }); }
        catch { /* sessiz */ }
    }
}
