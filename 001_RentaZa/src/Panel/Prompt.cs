using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using RentaZa.Core.Protocol;

namespace RentaZa.Panel;

/// <summary>
/// Kipli (modal) sorgu pencereleri. XAML pencereleriyle aynı görünümde kodda kurulur: sahibinin ortasında,
/// içeriğe göre boylanan, başlıklı bir gövde ve sağa yaslı düğmeler. Kapatılan pencere iptal sayılır.
/// </summary>
public static class Prompt
{
    public enum CiftIzlemeKarari { Iptal, MevcutPencereyeGit, YenidenBaglan }

    public enum CakismaKarari { Iptal, Atla, UzerineYaz }

    /// <param name="Sonrakilere">Kullanıcı kararın sonraki çakışmalara da uygulanmasını istedi.</param>
    public sealed record CakismaSonucu(CakismaKarari Karar, bool Sonrakilere);

    /// <summary>Adres defteri öğesi: NewPassword boşsa şifreye dokunulmaz, ClearPassword kayıtlı şifreyi siler.</summary>
    public sealed record ConnEdit(string DeviceId, string Label, string? NewPassword, bool ClearPassword);

    public sealed record CredEdit(string DeviceId, string? NewPassword, bool ClearPassword);

    private const string Vazgec = "Vazgeç";
    private static readonly Brush Koyu = Firca(0x0F, 0x17, 0x2A);
    private static readonly Brush Soluk = Firca(0x64, 0x74, 0x8B);
    private static readonly Brush Kirmizi = Firca(0xDC, 0x26, 0x26);
    private static readonly Brush Yesil = Firca(0x16, 0xA3, 0x4A);

    public static bool Onayla(Window owner, string title, string message, string okText, bool dangerous = false,
        string? detail = null, IReadOnlyList<string>? items = null, bool destructive = false, string? cancelText = null)
    {
        var tehlikeli = dangerous || destructive;
        // Tehlikeli işlemde Enter ve ilk odak vazgeç düğmesindedir.
        return Goster(owner, title, [
                Yazi(message, kalin: true),
                string.IsNullOrWhiteSpace(detail) ? null : Yazi(detail, renk: Soluk),
                items is { Count: > 0 } ? Liste(items) : null,
            ], [okText, cancelText ?? Vazgec], iptal: 1, varsayilan: tehlikeli ? 1 : 0, tehlike: tehlikeli ? 0 : -1) == 0;
    }

    public static bool ConfirmCloseWithSessions(Window owner, IReadOnlyList<string> remotes, IReadOnlyList<string> incoming,
        IReadOnlyList<string> fileWindows)
        => Onayla(owner, "RentaZa", "Açık oturumlar var. RentaZa kapatılırsa bu oturumlar sonlanır.", "Yine de Kapat",
            dangerous: true, "🖥 uzak bağlantı  ·  🔴 bu bilgisayara bağlı  ·  📁 dosya aktarımı",
            [.. remotes.Select(a => "🖥  " + a), .. incoming.Select(a => "🔴  " + a), .. fileWindows.Select(a => "📁  " + a)]);

    public static string? AskText(Window owner, string title, string prompt, string initial)
    {
        var kutu = Kutu(initial);
        return Goster(owner, title, [Yazi(prompt), kutu], ["Tamam", Vazgec], iptal: 1, odak: kutu) == 0 ? kutu.Text : null;
    }

    public static string? AskPassword(Window owner, string deviceLabel)
        => SifreSor(owner, "Erişim Şifresi", $"{deviceLabel} için erişim şifresini girin.", Loc.T("Connect"));

    public static string? AskPasswordConfirm(Window owner, string title, string message)
        => SifreSor(owner, title, message, "Onayla");

    public static ConnEdit? AskConnection(Window owner, string title, string deviceId, string label, bool hasSavedPassword)
        => BaglantiSor(owner, title, null, deviceId, label, hasSavedPassword) is { } s
            ? new ConnEdit(s.Id, s.Ad, s.Sifre, s.Sil) : null;

    public static CredEdit? AskSavedCredentials(Window owner, string label, string deviceId, bool hasSavedPassword)
        => BaglantiSor(owner, Loc.T("Menu_UpdateCredentials"), label, deviceId, null, hasSavedPassword) is { } s
            ? new CredEdit(s.Id, s.Sifre, s.Sil) : null;

    /// <summary>E-posta doğrulama kodu. resend yeni kod ister; error önceki denemenin hatasıdır.</summary>
    public static string? AskVerificationCode(Window owner, string email, Func<Task> resend, string? error)
    {
        var kod = Kutu("");
        kod.MaxLength = 6;
        kod.FontSize = 18;
        kod.HorizontalContentAlignment = HorizontalAlignment.Center;
        var durum = Yazi(error ?? "", renk: Kirmizi);
        durum.Visibility = string.IsNullOrEmpty(error) ? Visibility.Collapsed : Visibility.Visible;
        var baglanti = new Hyperlink(new Run("Kodu yeniden gönder"));
        baglanti.Click += async (_, _) =>
        {
            baglanti.IsEnabled = false;
            try
            {
                await resend();
                durum.Text = "Yeni kod gönderildi.";
                durum.Foreground = Yesil;
            }
            catch (Exception ex)
            {
                durum.Text = ex.Message;
                durum.Foreground = Kirmizi;
            }
            durum.Visibility = Visibility.Visible;
            baglanti.IsEnabled = true;
        };
        var yeniden = new TextBlock(baglanti) { Margin = new Thickness(0, 8, 0, 8) };
        return Goster(owner, "E-posta Doğrulama",
            [Yazi($"{email} adresine gönderilen 6 haneli doğrulama kodunu girin."), kod, yeniden, durum],
            [Loc.T("TwoFactor_Verify"), "Daha Sonra"], iptal: 1, odak: kod,
            dogrula: () => kod.Text.Trim() is { Length: 6 } k && k.All(char.IsDigit) ? null : "6 haneli kodu girin.") == 0
            ? kod.Text.Trim() : null;
    }

    public static CiftIzlemeKarari CiftIzlemeSor(Window owner, string deviceName)
        => Goster(owner, "Bağlantı Zaten Açık",
            [
                Yazi($"{deviceName} zaten açık bir pencerede izleniyor.", kalin: true),
                Yazi("Açık pencereye geçebilir ya da yeniden bağlanıp ikinci bir pencere açabilirsiniz.", renk: Soluk),
            ],
            ["Açık Pencereye Geç", "Yeniden Bağlan", Vazgec], iptal: 2) switch
        {
            0 => CiftIzlemeKarari.MevcutPencereyeGit,
            1 => CiftIzlemeKarari.YenidenBaglan,
            _ => CiftIzlemeKarari.Iptal,
        };

    /// <summary>Aynı adlı öğe sorusu; permitLater ile kararın sonraki çakışmalara da uygulanması seçilebilir.</summary>
    public static CakismaSonucu CakismaSor(Window owner, string title, string heading, string body, bool permitLater)
    {
        var sonrakiler = permitLater
            ? new CheckBox { Content = "Sonraki çakışmalarda da bunu uygula", Foreground = Koyu, Margin = new Thickness(0, 4, 0, 0) }
            : null;
        var karar = Goster(owner, title, [Yazi(heading, kalin: true), Yazi(body, renk: Soluk), sonrakiler],
            ["Atla", "Üzerine Yaz", "İptal"], iptal: 2, tehlike: 1) switch
        {
            0 => CakismaKarari.Atla,
            1 => CakismaKarari.UzerineYaz,
            _ => CakismaKarari.Iptal,
        };
        return new CakismaSonucu(karar, sonrakiler?.IsChecked == true);
    }

    public static string? AskLicenseKey(Window owner, LicenseStatusResponse current)
    {
        var durum = current.Tur == "LISANSLI" ? Loc.T("Licensed") : current.Aktif ? Loc.T("Trial") : Loc.T("Trial_Expired");
        var anahtar = Kutu("");
        anahtar.FontFamily = new FontFamily("Consolas");
        anahtar.CharacterCasing = CharacterCasing.Upper;
        return Goster(owner, Loc.T("Title_License"),
            [
                Yazi("Şu anki durum: " + durum, renk: Soluk),
                string.IsNullOrWhiteSpace(current.Mesaj) ? null : Yazi(current.Mesaj, renk: Soluk),
                Etiket("Lisans anahtarı"), anahtar,
            ],
            ["Etkinleştir", Vazgec], iptal: 1, odak: anahtar,
            dogrula: () => anahtar.Text.Trim().Length == 0 ? "Lisans anahtarını girin." : null) == 0
            ? anahtar.Text.Trim() : null;
    }

    public static (string oldPw, string newPw)? AskChangePassword(Window owner)
    {
        PasswordBox eski = Sifre(), yeni = Sifre(), tekrar = Sifre();
        return Goster(owner, "Şifreyi Değiştir",
            [Etiket("Mevcut şifre"), eski, Etiket("Yeni şifre (en az 6 karakter)"), yeni, Etiket("Yeni şifre (tekrar)"), tekrar],
            ["Değiştir", Vazgec], iptal: 1, odak: eski,
            dogrula: () => eski.Password.Length == 0 ? Loc.T("Msg_EnterPw") : YeniSifreHatasi(yeni.Password, tekrar.Password)) == 0
            ? (eski.Password, yeni.Password) : null;
    }

    /// <summary>Hesap silme onayı: şifre ve iki adımlı doğrulama açıksa uygulamadaki kod.</summary>
    public static (string password, string? totp)? AskDeleteAccount(Window owner, string email, int subUserCount, int deviceCount,
        bool twoFactor)
    {
        var sifre = Sifre();
        var kod = twoFactor ? Kutu("") : null;
        return Goster(owner, "Hesabı Sil",
            [
                Yazi("Hesabınız ve tüm verileri kalıcı olarak silinecek. Bu işlem geri alınamaz.", kalin: true),
                Liste([email, $"{subUserCount} alt kullanıcı", $"{deviceCount} kayıtlı cihaz"]),
                Etiket("Onay için hesap şifreniz"), sifre,
                kod is null ? null : Etiket(Loc.T("TwoFactor_EnterCode")), kod,
            ],
            ["Hesabı Kalıcı Olarak Sil", Vazgec], iptal: 1, varsayilan: 1, tehlike: 0, odak: sifre,
            dogrula: () => sifre.Password.Length == 0 ? Loc.T("Msg_EnterPw")
                : kod is not null && kod.Text.Trim().Length == 0 ? Loc.T("TwoFactor_EnterCode") : null) == 0
            ? (sifre.Password, kod?.Text.Trim()) : null;
    }

    /// <summary>Kalıcı (gözetimsiz erişim) şifresi: baştaki ve sondaki boşluklar atılır, en az 6 karakter, iki kez.</summary>
    public static string? AskPermanentPassword(Window owner, string? current)
    {
        PasswordBox bir = Sifre(), iki = Sifre();
        bir.Password = iki.Password = current ?? "";
        return Goster(owner, "Kalıcı Şifre",
            [
                Yazi("Kalıcı şifreyle bu bilgisayara, geçici şifre yenilense ya da bilgisayar yeniden başlasa da bağlanılabilir.",
                    renk: Soluk),
                Etiket("Yeni kalıcı şifre (en az 6 karakter)"), bir, Etiket("Yeni kalıcı şifre (tekrar)"), iki,
            ],
            ["Kaydet", Vazgec], iptal: 1, odak: bir,
            dogrula: () => YeniSifreHatasi(bir.Password.Trim(), iki.Password.Trim())) == 0
            ? bir.Password.Trim() : null;
    }

    private static string? SifreSor(Window owner, string baslik, string mesaj, string tamam)
    {
        var sifre = Sifre();
        return Goster(owner, baslik, [Yazi(mesaj, kalin: true), sifre], [tamam, Vazgec], iptal: 1, odak: sifre,
            dogrula: () => sifre.Password.Length == 0 ? Loc.T("Msg_EnterPw") : null) == 0 ? sifre.Password : null;
    }

    /// <summary>Kimlik (gruplama boşlukları atılarak), isteğe bağlı görünen ad ve şifre; kayıtlı şifre silinebilir.</summary>
    private static (string Id, string Ad, string? Sifre, bool Sil)? BaglantiSor(Window owner, string baslik, string? ust,
        string deviceId, string? label, bool kayitliSifre)
    {
        var id = Kutu(deviceId);
        var ad = label is null ? null : Kutu(label);
        var sifre = Sifre();
        var sil = kayitliSifre ? new CheckBox { Content = "Kayıtlı şifreyi sil", Foreground = Koyu, Margin = new Thickness(0, 8, 0, 0) } : null;
        if (Goster(owner, baslik,
                [
                    ust is null ? null : Yazi(ust, kalin: true),
                    Etiket("Kimlik (ID)"), id,
                    ad is null ? null : Etiket("Görünen ad"), ad,
                    Etiket(kayitliSifre ? "Yeni şifre (boş bırakılırsa kayıtlı şifre korunur)" : "Şifre (isteğe bağlı)"), sifre,
                    sil,
                ],
                ["Kaydet", Vazgec], iptal: 1, odak: id,
                dogrula: () => MainWindow.StripGrouping(id.Text).Length == 0 ? Loc.T("Msg_EnterRemoteId") : null) != 0)
            return null;
        var temizle = sil?.IsChecked == true;
        return (MainWindow.StripGrouping(id.Text), (ad?.Text ?? "").Trim(),
            temizle || sifre.Password.Length == 0 ? null : sifre.Password, temizle);
    }

    private static string? YeniSifreHatasi(string yeni, string tekrar)
        => yeni.Length < 6 ? Loc.T("Reg_PwMin6") : yeni != tekrar ? Loc.T("Reg_PwNotSame") : null;

    /// <summary>
    /// Pencereyi kurar, kipli gösterir ve basılan düğmenin sırasını döndürür (kapatılırsa iptal sırası).
    /// dogrula bir hata metni dönerse pencere açık kalır ve metin düğmelerin üstünde gösterilir.
    /// </summary>
    private static int Goster(Window sahip, string baslik, UIElement?[] icerik, string[] dugmeler, int iptal,
        int varsayilan = 0, int tehlike = -1, Control? odak = null, Func<string?>? dogrula = null)
    {
        var govde = new StackPanel { Margin = new Thickness(20) };
        govde.Children.Add(new TextBlock
        {
            Text = baslik, FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = Koyu,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12),
        });
        foreach (var oge in icerik)
            if (oge is not null) govde.Children.Add(oge);
        var hata = new TextBlock { Foreground = Kirmizi, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0), Visibility = Visibility.Collapsed };
        govde.Children.Add(hata);
        var sira = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        govde.Children.Add(sira);

        var w = new Window
        {
            Title = baslik, Owner = sahip, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Width = 420, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false, Background = Brushes.White, FlowDirection = Loc.Flow, Content = govde,
        };
        var secilen = iptal;
        for (var i = 0; i < dugmeler.Length; i++)
        {
            var n = i;
            var d = new Button
            {
                Content = dugmeler[i], MinWidth = 90, Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(8, 0, 0, 0),
                IsDefault = i == varsayilan, IsCancel = i == iptal,
            };
            if (i == tehlike) d.Foreground = Kirmizi;
            // Vazgeç düğmesini IsCancel kapatır (DialogResult = false).
            if (i != iptal)
                d.Click += (_, _) =>
                {
                    if (dogrula?.Invoke() is { } mesaj)
                    {
                        hata.Text = mesaj;
                        hata.Visibility = Visibility.Visible;
                        return;
                    }
                    secilen = n;
                    w.DialogResult = true;
                };
            sira.Children.Add(d);
        }
        w.Loaded += (_, _) =>
        {
            var ilk = odak ?? (Control)sira.Children[varsayilan];
            ilk.Focus();
            if (ilk is TextBox t) t.SelectAll();
        };
        w.ShowDialog();
        return secilen;
    }

    private static TextBlock Yazi(string metin, bool kalin = false, Brush? renk = null) => new()
    {
        Text = metin, TextWrapping = TextWrapping.Wrap, FontSize = kalin ? 14 : 13,
        FontWeight = kalin ? FontWeights.SemiBold : FontWeights.Normal, Foreground = renk ?? Koyu, Margin = new Thickness(0, 0, 0, 8),
    };

    private static TextBlock Etiket(string metin) => new()
    {
        Text = metin, FontSize = 12, Foreground = Soluk, Margin = new Thickness(0, 6, 0, 4),
    };

    private static TextBox Kutu(string metin) => new() { Text = metin, Padding = new Thickness(6, 4, 6, 4), FontSize = 14 };

    private static PasswordBox Sifre() => new() { Padding = new Thickness(6, 4, 6, 4), FontSize = 14 };

    /// <summary>Ayarlar penceresindeki kutular gibi açık zeminli, yuvarlak köşeli satır listesi.</summary>
    private static Border Liste(IEnumerable<string> satirlar) => new()
    {
        Background = Firca(0xF1, 0xF5, 0xF9), CornerRadius = new CornerRadius(8), Padding = new Thickness(10), Margin = new Thickness(0, 0, 0, 8),
        Child = new ScrollViewer
        {
            MaxHeight = 200, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new TextBlock { Text = string.Join("\n", satirlar), TextWrapping = TextWrapping.Wrap, Foreground = Koyu },
        },
    };

    private static SolidColorBrush Firca(byte r, byte g, byte b)
    {
        var f = new SolidColorBrush(Color.FromRgb(r, g, b));
        f.Freeze();
        return f;
    }
}
