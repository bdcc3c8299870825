using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using RentaZa.Agent;
using RentaZa.Core.Protocol;

namespace RentaZa.Panel;

/// <summary>
/// Destek penceresi (Mac'teki TalepPencere'nin Panel karşılığı): canlı destek sohbeti, yeni talep,
/// üyenin talepleri (kodla sorgu dahil) ve bir talebin mesajları ile yanıtı. Aynı anda tek pano görünür.
/// Talepler üye oturumunun anahtarıyla (App.MemberToken), sohbet cihaz kimliğiyle gider.
/// </summary>
public sealed class SupportWindow : Window
{
    private static readonly Brush Koyu = Firca(0x0F, 0x17, 0x2A);
    private static readonly Brush Soluk = Firca(0x64, 0x74, 0x8B);
    private static readonly Brush Sinir = Firca(0xE2, 0xE8, 0xF0);
    private static readonly Brush Vurgu = Firca(0x1E, 0x40, 0xAF);
    private static readonly Brush VurguAcik = Firca(0xDB, 0xEA, 0xFE);
    private static readonly Brush KartZemin = Firca(0xF8, 0xFA, 0xFC);
    private static readonly Brush Kirmizi = Firca(0xDC, 0x26, 0x26);
    private static readonly Brush Yesil = Firca(0x16, 0xA3, 0x4A);

    private readonly SupportClient _api = new();
    private readonly string _cihaz = App.Config.DeviceId;
    private readonly string? _token = App.MemberToken;
    private readonly DispatcherTimer _sohbetTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    private long _sonSohbetId;
    private string? _aktifKod;

    private readonly Button _btnSohbet, _btnYeni, _btnListe;
    private readonly Grid _pnlSohbet, _pnlListe, _pnlDetay;
    private readonly StackPanel _pnlYeni;

    private readonly StackPanel _spSohbet = new();
    private readonly ScrollViewer _svSohbet;
    private readonly TextBox _txtSohbet = Kutu();

    private readonly ComboBox _cmbKategori, _cmbOncelik;
    private readonly TextBox _txtAd = Kutu(), _txtEmail = Kutu(), _txtTelefon = Kutu(), _txtBaslik = Kutu();
    private readonly TextBox _txtAciklama = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 150, Padding = new Thickness(6, 4, 6, 4), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly TextBlock _lblYeniDurum = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 6) };
    private readonly Button _btnOlustur;

    private readonly TextBox _txtSorguKod = Kutu();
    private readonly TextBlock _lblListeDurum = new() { Foreground = Kirmizi, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 6) };
    private readonly StackPanel _spSatirlar = new();

    private readonly TextBlock _lblDetBaslik = new() { FontWeight = FontWeights.SemiBold, FontSize = 14, Foreground = Koyu, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TextBlock _lblDetAlt = new() { FontSize = 11.5, Foreground = Soluk };
    private readonly StackPanel _spMesajlar = new();
    private readonly ScrollViewer _svMesajlar;
    private readonly TextBox _txtYanit = Kutu();

    /// <param name="acilisListede">Okunmamış yanıt var: pencere "Taleplerim" listesiyle açılır.</param>
    public SupportWindow(bool acilisListede)
    {
        Title = "RentaZa — Destek";
        Width = 640;
        Height = 600;
        MinWidth = 520;
        MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brushes.White;
        FlowDirection = Loc.Flow;

        // ---- Üst çubuk ----
        var ust = new Grid { Background = Firca(0x1E, 0x29, 0x3B) };
        ust.ColumnDefinitions.Add(new ColumnDefinition());
        ust.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var baslik = new StackPanel { Margin = new Thickness(18, 10, 8, 10) };
        baslik.Children.Add(new TextBlock { Text = "🛠️ Teknik Servis & Destek", FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White });
        baslik.Children.Add(new TextBlock { Text = "ID: " + MainWindow.GroupDigits(_cihaz), FontSize = 11.5, Foreground = (Brush)FindResource("OnDarkMuted") });
        ust.Children.Add(baslik);
        var sekmeler = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        _btnSohbet = Sekme("💬 Canlı Destek");
        _btnYeni = Sekme("➕ Yeni Talep");
        _btnListe = Sekme("📋 Taleplerim");
        sekmeler.Children.Add(_btnSohbet);
        sekmeler.Children.Add(_btnYeni);
        sekmeler.Children.Add(_btnListe);
        Grid.SetColumn(sekmeler, 1);
        ust.Children.Add(sekmeler);

        // ---- Canlı destek ----
        _svSohbet = Kart(_spSohbet, out var sohbetKart);
        var sohbetGonder = Dugme("Gönder", ana: true);
        sohbetGonder.Click += async (_, _) => await SohbetGonderAsync();
        _pnlSohbet = Pano(
            new TextBlock { Text = "Mesajınız destek ekibine bu cihazın kimliğiyle gider; yanıtlar burada görünür.", Foreground = Soluk, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) },
            sohbetKart,
            Satir(_txtSohbet, sohbetGonder));

        // ---- Yeni talep ----
        _cmbKategori = Secim("🔧 Teknik Servis Talebi (Arıza / Kurulum / Bağlantı)", "💡 Geliştirme Talebi (Yeni Özellik / İyileştirme)", "💳 Lisans & Kurumsal Destek");
        _cmbOncelik = Secim("Normal Öncelik", "Yüksek Öncelik", "Acil");
        // Ad yoksa e-posta gösterilir; yalnız gerçek ad (ve e-posta) kilitlenir.
        _txtAd.Text = string.IsNullOrWhiteSpace(App.MemberName) ? App.MemberEmail ?? "" : App.MemberName;
        _txtAd.IsReadOnly = !string.IsNullOrWhiteSpace(App.MemberName);
        _txtEmail.Text = App.MemberEmail ?? "";
        _txtEmail.IsReadOnly = !string.IsNullOrWhiteSpace(App.MemberEmail);
        _btnOlustur = Dugme("Talebi Oluştur →", ana: true);
        _btnOlustur.HorizontalAlignment = HorizontalAlignment.Right;
        _btnOlustur.Click += async (_, _) => await TalepOlusturAsync();
        _pnlYeni = new StackPanel { Margin = new Thickness(18, 14, 18, 14), Visibility = Visibility.Collapsed };
        _pnlYeni.Children.Add(Etiket("Talep türü ve öncelik"));
        _pnlYeni.Children.Add(Satir(_cmbKategori, _cmbOncelik));
        _pnlYeni.Children.Add(Etiket("Ad Soyad · E-posta · Telefon (isteğe bağlı)"));
        _pnlYeni.Children.Add(Uclu(_txtAd, _txtEmail, _txtTelefon));
        _pnlYeni.Children.Add(Etiket("Konu başlığı *"));
        _pnlYeni.Children.Add(_txtBaslik);
        _pnlYeni.Children.Add(Etiket("Açıklama *"));
        _pnlYeni.Children.Add(_txtAciklama);
        _pnlYeni.Children.Add(_lblYeniDurum);
        _pnlYeni.Children.Add(_btnOlustur);

        // ---- Talep listesi ve kodla sorgu ----
        var sorgula = Dugme("Sorgula");
        sorgula.Click += async (_, _) =>
        {
            // "#TLP-482910" de "TLP-482910" olarak sorgulanır; boş kodla sorgu gitmez.
            var kod = _txtSorguKod.Text.Trim().TrimStart('#');
            if (kod.Length > 0) await DetayAcAsync(kod);
        };
        var yenile = Dugme("↻ Yenile");
        yenile.Click += async (_, _) => await ListeyiYukleAsync();
        Kart(_spSatirlar, out var listeKart);
        _pnlListe = Pano(
            new StackPanel { Margin = new Thickness(0, 0, 0, 8), Children = { Etiket("Talep kodu ile sorgula (ör. TLP-482910)"), Satir(_txtSorguKod, sorgula, yenile), _lblListeDurum } },
            listeKart, null);

        // ---- Talep ayrıntısı ve yanıt ----
        var geri = Dugme("← Liste");
        geri.Click += async (_, _) =>
        {
            // Ekrandan kalkan talebe yanıt gitmesin.
            _aktifKod = null;
            Goster(_pnlListe);
            await ListeyiYukleAsync();
        };
        var yanitGonder = Dugme("Yanıt Gönder", ana: true);
        yanitGonder.Click += async (_, _) => await YanitGonderAsync();
        _svMesajlar = Kart(_spMesajlar, out var mesajKart);
        var detUst = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(geri, Dock.Left);
        detUst.Children.Add(geri);
        detUst.Children.Add(new StackPanel { Margin = new Thickness(10, 0, 0, 0), Children = { _lblDetBaslik, _lblDetAlt } });
        _pnlDetay = Pano(detUst, mesajKart, Satir(_txtYanit, yanitGonder));

        var icerik = new Grid();
        icerik.Children.Add(_pnlSohbet);
        icerik.Children.Add(_pnlYeni);
        icerik.Children.Add(_pnlListe);
        icerik.Children.Add(_pnlDetay);
        var govde = new DockPanel();
        DockPanel.SetDock(ust, Dock.Top);
        govde.Children.Add(ust);
        govde.Children.Add(icerik);
        Content = govde;

        // ---- Sekme geçişleri ----
        _btnSohbet.Click += async (_, _) => await SohbetAcAsync();
        _btnYeni.Click += (_, _) => Goster(_pnlYeni);
        _btnListe.Click += async (_, _) => { Goster(_pnlListe); await ListeyiYukleAsync(); };
        _sohbetTimer.Tick += async (_, _) => await SohbetCekAsync();
        Closed += (_, _) => _sohbetTimer.Stop();

        Loaded += async (_, _) =>
        {
            if (acilisListede) { Goster(_pnlListe); await ListeyiYukleAsync(); }
            else Goster(_pnlYeni);
            // Sohbette okunmamış mesaj varsa sekmede sayısı görünür; mesajlar sohbet açılınca okunur.
            var okunmamis = await _api.UnreadAsync(_cihaz);
            if (okunmamis > 0) _btnSohbet.Content = $"💬 Canlı Destek ({okunmamis})";
        };
    }

    private void Goster(UIElement pano)
    {
        foreach (var p in new UIElement[] { _pnlSohbet, _pnlYeni, _pnlListe, _pnlDetay })
            p.Visibility = p == pano ? Visibility.Visible : Visibility.Collapsed;
        _btnSohbet.Background = pano == _pnlSohbet ? Vurgu : Brushes.Transparent;
        _btnYeni.Background = pano == _pnlYeni ? Vurgu : Brushes.Transparent;
        _btnListe.Background = pano == _pnlListe || pano == _pnlDetay ? Vurgu : Brushes.Transparent;
        // Sohbet yalnız görünürken yoklanır.
        if (pano == _pnlSohbet) _sohbetTimer.Start();
        else _sohbetTimer.Stop();
    }

    // ---------- Canlı destek ----------

    private async Task SohbetAcAsync()
    {
        _btnSohbet.Content = "💬 Canlı Destek";
        Goster(_pnlSohbet);
        await SohbetCekAsync();
        _txtSohbet.Focus();
    }

    /// <summary>Son görülenden yeni mesajları ekler (ilk çağrı tüm geçmişi getirir).</summary>
    private async Task SohbetCekAsync()
    {
        var yanit = await _api.MessagesAsync(_cihaz, _sonSohbetId);
        foreach (var m in yanit.Mesajlar.OrderBy(m => m.Id))
        {
            if (m.Id <= _sonSohbetId) continue;
            _sonSohbetId = m.Id;
            MesajEkle(_spSohbet, _svSohbet, m);
        }
    }

    private async Task SohbetGonderAsync()
    {
        var metin = _txtSohbet.Text.Trim();
        if (metin.Length == 0) return;
        if (!await _api.SendAsync(_cihaz, metin, GorunenAd(), NullIfBlank(App.MemberEmail)))
        {
            Bildirim.Hata(this, Loc.T("Err_ServerUnreachable"));
            return;
        }
        // Gönderilen mesaj sunucudan geri okunarak eklenir; sıra ve kimlik sunucununkidir.
        _txtSohbet.Text = "";
        await SohbetCekAsync();
    }

    // ---------- Yeni talep ----------

    private async Task TalepOlusturAsync()
    {
        if (string.IsNullOrEmpty(_token))
        {
            Durum(_lblYeniDurum, "Talep oluşturmak için üye girişi yapmanız gerekir.", hata: true);
            return;
        }
        var baslik = _txtBaslik.Text.Trim();
        var aciklama = _txtAciklama.Text.Trim();
        if (baslik.Length < 3 || aciklama.Length < 5)
        {
            Durum(_lblYeniDurum, "Lütfen konu başlığını ve açıklamayı doldurun.", hata: true);
            return;
        }

        // Çift tıklama çift talep açmasın.
        _btnOlustur.IsEnabled = false;
        var (ok, hata, talep) = await _api.CreateTicketAsync(new TicketCreateRequest
        {
            Kategori = _cmbKategori.SelectedIndex switch { 1 => TalepKategori.Gelistirme, 2 => TalepKategori.LisansOdeme, _ => TalepKategori.TeknikServis },
            Oncelik = _cmbOncelik.SelectedIndex switch { 1 => TalepOncelik.Yuksek, 2 => TalepOncelik.Acil, _ => TalepOncelik.Normal },
            Baslik = baslik,
            Aciklama = aciklama,
            Ad = _txtAd.Text.Trim(),
            Email = NullIfBlank(_txtEmail.Text),
            Telefon = NullIfBlank(_txtTelefon.Text),
            DeviceId = _cihaz,
            Platform = "Windows (" + System.Runtime.InteropServices.RuntimeInformation.OSDescription.Trim() + ")",
            Surum = AppBuild.Version,
        }, _token);
        _btnOlustur.IsEnabled = true;

        if (!ok || talep is null)
        {
            Durum(_lblYeniDurum, hata ?? "Talep oluşturulamadı.", hata: true);
            return;
        }
        _txtBaslik.Text = "";
        _txtAciklama.Text = "";
        Durum(_lblYeniDurum, $"✓ Talebiniz oluşturuldu. Talep kodunuz: {talep.Kod} (Taleplerim'den takip edebilirsiniz; kod panoya kopyalandı).", hata: false);
        try { Clipboard.SetText(talep.Kod); } catch { }
    }

    // ---------- Talep listesi, ayrıntı, yanıt ----------

    private async Task ListeyiYukleAsync()
    {
        _lblListeDurum.Visibility = Visibility.Collapsed;
        _spSatirlar.Children.Clear();
        var liste = await _api.MyTicketsAsync(_cihaz, _token);
        if (liste.Count == 0)
        {
            _spSatirlar.Children.Add(new TextBlock { Text = "Henüz kayıtlı bir talebiniz yok.", Foreground = Soluk, Margin = new Thickness(6) });
            return;
        }
        foreach (var t in liste)
        {
            var yeni = t.OkunmamisDestek > 0;
            var satir = new Border
            {
                Background = KartZemin,
                BorderBrush = yeni ? Vurgu : Sinir,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 0, 0, 8),
                Cursor = System.Windows.Input.Cursors.Hand,
                Child = new StackPanel
                {
                    Children =
                    {
                        new TextBlock
                        {
                            Text = $"{t.Kod}  ·  {TalepKategori.Etiket(t.Kategori)}  ·  Durum: {t.Durum}" + (yeni ? $"  ({t.OkunmamisDestek} yeni yanıt)" : ""),
                            FontSize = 11.5, Foreground = yeni ? Yesil : Soluk,
                        },
                        new TextBlock { Text = t.Baslik, FontWeight = FontWeights.SemiBold, FontSize = 13, Foreground = Koyu },
                    },
                },
            };
            var kod = t.Kod;
            satir.MouseLeftButtonUp += async (_, _) => await DetayAcAsync(kod);
            _spSatirlar.Children.Add(satir);
        }
    }

    private async Task DetayAcAsync(string kod)
    {
        var d = await _api.TrackTicketAsync(kod, _txtEmail.Text, _cihaz, _token);
        if (!d.Ok || d.Talep is null)
        {
            Goster(_pnlListe);
            _lblListeDurum.Text = d.Error ?? "Talep bulunamadı.";
            _lblListeDurum.Visibility = Visibility.Visible;
            return;
        }
        // Yanıtlar sunucunun verdiği kanonik koda gider.
        _aktifKod = d.Talep.Kod;
        _lblDetBaslik.Text = d.Talep.Baslik;
        _lblDetAlt.Text = $"{d.Talep.Kod} · {TalepKategori.Etiket(d.Talep.Kategori)} · Durum: {d.Talep.Durum}";
        _spMesajlar.Children.Clear();
        foreach (var m in d.Mesajlar) MesajEkle(_spMesajlar, _svMesajlar, m);
        Goster(_pnlDetay);
    }

    private async Task YanitGonderAsync()
    {
        if (string.IsNullOrEmpty(_aktifKod)) return;
        var metin = _txtYanit.Text.Trim();
        if (metin.Length == 0) return;
        var (ok, hata, mesaj) = await _api.ReplyTicketAsync(new TicketReplyRequest
        {
            Kod = _aktifKod,
            Metin = metin,
            Ad = NullIfBlank(_txtAd.Text),
            Email = NullIfBlank(_txtEmail.Text),
            DeviceId = _cihaz,
        }, _token);
        // Başarısızlıkta yazı kutuda kalır, yeniden gönderilebilir.
        if (!ok || mesaj is null)
        {
            Bildirim.Hata(this, hata ?? "Yanıt gönderilemedi.");
            return;
        }
        _txtYanit.Text = "";
        MesajEkle(_spMesajlar, _svMesajlar, mesaj);
    }

    // ---------- Görünüm yardımcıları ----------

    /// <summary>Destek ekibinin mesajı solda, üyeninki sağda.</summary>
    private static void MesajEkle(StackPanel liste, ScrollViewer kaydirici, TicketMessageDto m)
    {
        var destek = string.Equals(m.Gonderen, "DESTEK", StringComparison.OrdinalIgnoreCase);
        liste.Children.Add(new Border
        {
            Background = destek ? Firca(0xF1, 0xF5, 0xF9) : VurguAcik,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 7, 10, 7),
            Margin = new Thickness(0, 4, 0, 4),
            MaxWidth = 440,
            HorizontalAlignment = destek ? HorizontalAlignment.Left : HorizontalAlignment.Right,
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        Text = (destek ? "🛠️ RentaZa Destek" : m.Ad ?? "Siz") + " · " + m.ZamanUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
                        FontSize = 10.5, Foreground = Soluk,
                    },
                    new TextBlock { Text = m.Metin, FontSize = 12.5, Foreground = Koyu, TextWrapping = TextWrapping.Wrap },
                },
            },
        });
        kaydirici.ScrollToEnd();
    }

    private static string GorunenAd()
        => !string.IsNullOrWhiteSpace(App.MemberName) ? App.MemberName : App.MemberEmail ?? Environment.MachineName;

    private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private static void Durum(TextBlock etiket, string metin, bool hata)
    {
        etiket.Text = metin;
        etiket.Foreground = hata ? Kirmizi : Yesil;
    }

    /// <summary>Üstte başlık satırı, ortada dolan kart, altta isteğe bağlı giriş satırı.</summary>
    private static Grid Pano(UIElement ust, UIElement orta, UIElement? alt)
    {
        var g = new Grid { Margin = new Thickness(18, 14, 18, 14), Visibility = Visibility.Collapsed };
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        g.RowDefinitions.Add(new RowDefinition());
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(orta, 1);
        g.Children.Add(ust);
        g.Children.Add(orta);
        if (alt is not null)
        {
            Grid.SetRow(alt, 2);
            g.Children.Add(alt);
        }
        return g;
    }

    private static ScrollViewer Kart(StackPanel icerik, out Border kart)
    {
        icerik.Margin = new Thickness(10);
        var sv = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = icerik };
        kart = new Border { BorderBrush = Sinir, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Background = KartZemin, Child = sv };
        return sv;
    }

    /// <summary>İlk öğe kalan genişliği alır, diğerleri sağda sıralanır.</summary>
    private static DockPanel Satir(FrameworkElement ilk, params FrameworkElement[] sag)
    {
        var d = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        foreach (var s in sag.Reverse())
        {
            s.Margin = new Thickness(8, 0, 0, 0);
            if (s is ComboBox c) c.Width = 160;
            DockPanel.SetDock(s, Dock.Right);
            d.Children.Add(s);
        }
        d.Children.Add(ilk);
        return d;
    }

    private static Grid Uclu(UIElement a, UIElement b, UIElement c)
    {
        var g = new Grid();
        foreach (var w in new[] { 1.0, 10, 1, 10, 0.8 })
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = w >= 10 ? new GridLength(w) : new GridLength(w, GridUnitType.Star) });
        Grid.SetColumn(b, 2);
        Grid.SetColumn(c, 4);
        g.Children.Add(a);
        g.Children.Add(b);
        g.Children.Add(c);
        return g;
    }

    private static TextBlock Etiket(string metin) => new()
    {
        Text = metin, FontSize = 12, Foreground = Soluk, Margin = new Thickness(0, 8, 0, 4),
    };

    private static TextBox Kutu() => new() { Padding = new Thickness(6, 4, 6, 4), FontSize = 13 };

    private static ComboBox Secim(params string[] ogeler) => new() { ItemsSource = ogeler, SelectedIndex = 0, Padding = new Thickness(6, 4, 6, 4) };

    private static Button Dugme(string yazi, bool ana = false) => new()
    {
        Content = yazi, Padding = new Thickness(12, 5, 12, 5), MinWidth = 80,
        Background = ana ? Vurgu : Brushes.White, Foreground = ana ? Brushes.White : Koyu, BorderBrush = ana ? Vurgu : Firca(0xCB, 0xD5, 0xE1),
    };

    private static Button Sekme(string yazi) => new()
    {
        Content = yazi, Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(6, 0, 0, 0),
        Background = Brushes.Transparent, Foreground = Brushes.White, BorderThickness = new Thickness(0),
    };

    private static SolidColorBrush Firca(byte r, byte g, byte b)
    {
        var f = new SolidColorBrush(Color.FromRgb(r, g, b));
        f.Freeze();
        return f;
    }
}
