/*
 * A member uses this window to file a technical-service, development or licence request and then
 * follow it through a list and a message thread. The constructor builds three panels (new request,
 * list, detail) and toggles only their IsVisible flags, with two header buttons acting as tabs.
 * All server traffic goes through one TalepIstemci, and every call passes the token given at
 * construction. GonderAsync creates a request, ListeyiYukleAsync fills the list, DetayAcAsync
 * opens one request's thread and records its code in _aktifKod, and YanitGonderAsync posts a reply
 * to that recorded code.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using RentaZa.Client;
using RentaZa.Core.Protocol;

namespace RentaZa.Mac;

public sealed class TalepPencere : Window
{
    private readonly YerelAyar _ayar;
    private readonly string _token;
    /// <summary>
    /// Single client instance used by every create, list, query and reply call made from this
    /// window.
    /// </summary>
    private readonly TalepIstemci _api = new();
    /// <summary>
    /// Category code sent with a new request. The default matches the category combo's initial
    /// index 0, and only that combo's SelectionChanged handler changes it; GonderAsync reads it.
    /// </summary>
    private string _kategori = "TEKNIK_SERVIS";

    // Sekmeler / Panoller
    private readonly Button _btnSekmeYeni;
    private readonly Button _btnSekmeListe;
    private readonly StackPanel _pnlYeni;
    private readonly Grid _pnlListe;
    private readonly Grid _pnlDetay;

    // Liste
    private readonly StackPanel _spSatirlar;

    // Detay
    private readonly StackPanel _spMesajlar;
    private readonly ScrollViewer _svMesajlar;
    private readonly ComboBox _cmbKategori;
    private readonly ComboBox _cmbOncelik;
    private readonly TextBox _txtAd;
    private readonly TextBox _txtEmail;
    private readonly TextBox _txtTelefon;
    private readonly TextBox _txtBaslik;
    private readonly TextBox _txtAciklama;
    private readonly TextBlock _lblDurumBilgi;
    private readonly Button _btnGonder;
    private readonly TextBox _txtSorguKod;
    private readonly TextBlock _lblDetBaslik;
    private readonly TextBlock _lblDetAlt;
    private readonly TextBox _txtYanit;
    /// <summary>
    /// Code of the request whose thread is on screen, taken from the server's answer in
    /// DetayAcAsync. The back button sets it to null, and YanitGonderAsync does nothing while it is
    /// null or empty.
    /// </summary>
    private string? _aktifKod;

    /// <summary>
    /// Static brushes are parsed once and shared by every instance; the accent brush marks the
    /// active tab, the send buttons and rows with unread replies.
    /// </summary>
    private static readonly IBrush FircaKart = new SolidColorBrush(Color.Parse("#101826"));
    private static readonly IBrush FircaUst = new SolidColorBrush(Color.Parse("#0B1220"));
    private static readonly IBrush FircaSinir = new SolidColorBrush(Color.Parse("#1E293B"));
    private static readonly IBrush FircaVurgu = new SolidColorBrush(Color.Parse("#5B6CFF"));
    private static readonly IBrush FircaMetin = new SolidColorBrush(Color.Parse("#E8EEF6"));
    private static readonly IBrush FircaSoluk = new SolidColorBrush(Color.Parse("#8B9BB4"));

    /// <summary>
    /// The settings object supplies the device id and the member name and email; the token may be
    /// empty, in which case GonderAsync refuses to submit.
    /// </summary>
    public TalepPencere(YerelAyar ayar, string token)
    {
        _ayar = ayar;
        _token = token;
        Title = "RentaZa — Teknik Servis & Geliştirme Talebi";
        Width = 620;
        Height = 580;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.Parse("#070B12"));

        var ana = new DockPanel();

        // ---- ÜST BAŞLIK ALANI ----
        var ust = new Border { Background = FircaUst, Padding = new Thickness(18, 12) };
        DockPanel.SetDock(ust, Dock.Top);
        var ustGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        var baslikPanel = new StackPanel { Spacing = 2 };
        baslikPanel.Children.Add(new TextBlock { Text = "🛠️ Teknik Servis & Geliştirme Merkezi", FontSize = 16, FontWeight = FontWeight.Bold, Foreground = FircaMetin });
        baslikPanel.Children.Add(new TextBlock { Text = "Arıza kaydı veya özellik/geliştirme talebi · ID: " + _ayar.DeviceId, FontSize = 11.5, Foreground = FircaSoluk });
        ustGrid.Children.Add(baslikPanel);

        var sekmePanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        _btnSekmeYeni = new Button { Content = "➕ Yeni Talep", Background = FircaVurgu, Foreground = Brushes.White };
        _btnSekmeListe = new Button { Content = "📋 Taleplerim", Background = FircaKart, Foreground = FircaMetin };
        sekmePanel.Children.Add(_btnSekmeYeni);
        sekmePanel.Children.Add(_btnSekmeListe);
        Grid.SetColumn(sekmePanel, 1);
        ustGrid.Children.Add(sekmePanel);

        ust.Child = ustGrid;
        ana.Children.Add(ust);

        // ---- İÇERİK ALANI ----
        var icerikAlan = new Grid { Margin = new Thickness(18, 14) };

        // ----------------------------------------------------------------
        // ŞABLON 1: YENİ TALEP OLUŞTURMA
        // ----------------------------------------------------------------
        _pnlYeni = new StackPanel { Spacing = 10 };

        // Category stretches, a 12-pixel spacer column follows, and priority gets a fixed
        // 160-pixel column.
        var satir1 = new Grid { ColumnDefinitions = new ColumnDefinitions("*,12,160") };
        _cmbKategori = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsSource = new[]
            {
                "🔧 Teknik Servis Talebi (Arıza / Kurulum / Bağlantı)",
                "💡 Geliştirme Talebi (Yeni Özellik / İyileştirme)",
                "💳 Lisans & Kurumsal Destek"
            },
            SelectedIndex = 0
        };
        _cmbKategori.SelectionChanged += (_, _) =>
        {
            // Maps the combo index to a category code, so the order of ItemsSource above must
            // match: 1 gives GELISTIRME, 2 gives LISANS_ODEME, and 0 or any other index, including
            // -1 when nothing is selected, gives TEKNIK_SERVIS.
            _kategori = _cmbKategori.SelectedIndex switch
            {
                1 => "GELISTIRME",
                2 => "LISANS_ODEME",
                _ => "TEKNIK_SERVIS"
            };
        };
        _cmbOncelik = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsSource = new[] { "Normal Öncelik", "Yüksek Öncelik", "Acil" },
            SelectedIndex = 0
        };
        satir1.Children.Add(_cmbKategori);
        Grid.SetColumn(_cmbOncelik, 2);
        satir1.Children.Add(_cmbOncelik);
        _pnlYeni.Children.Add(satir1);

        var satirIletisim = new Grid { ColumnDefinitions = new ColumnDefinitions("*,10,*,10,165") };
        // If the member name is blank the box falls back to the email, or to empty, and stays
        // editable; it is locked only when a name exists. For example, a blank name with email a@b
        // shows a@b and can be overwritten.
        _txtAd = new TextBox { Watermark = "Üye Ad Soyad", Text = string.IsNullOrWhiteSpace(_ayar.MemberName) ? _ayar.MemberEmail ?? "" : _ayar.MemberName, IsReadOnly = !string.IsNullOrWhiteSpace(_ayar.MemberName) };
        // Locked when the settings hold a non-blank email; otherwise the user can type one, and
        // that text is also used later by DetayAcAsync and YanitGonderAsync.
        _txtEmail = new TextBox { Watermark = "Üye E-posta", Text = _ayar.MemberEmail ?? "", IsReadOnly = !string.IsNullOrWhiteSpace(_ayar.MemberEmail) };
        _txtTelefon = new TextBox { Watermark = "Telefon (İsteğe bağlı)" };
        satirIletisim.Children.Add(_txtAd);
        Grid.SetColumn(_txtEmail, 2);
        satirIletisim.Children.Add(_txtEmail);
        Grid.SetColumn(_txtTelefon, 4);
        satirIletisim.Children.Add(_txtTelefon);
        _pnlYeni.Children.Add(satirIletisim);

        _txtBaslik = new TextBox { Watermark = "Konu Başlığı *" };
        _pnlYeni.Children.Add(_txtBaslik);

        _txtAciklama = new TextBox { Watermark = "Talebinizi veya yaşadığınız teknik sorunu detaylı olarak yazın…", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 180 };
        _pnlYeni.Children.Add(_txtAciklama);

        _lblDurumBilgi = new TextBlock { Foreground = new SolidColorBrush(Color.Parse("#7CFFB2")), TextWrapping = TextWrapping.Wrap, FontSize = 12.5 };
        _pnlYeni.Children.Add(_lblDurumBilgi);

        _btnGonder = new Button
        {
            Content = "Talebi Oluştur →",
            Height = 40,
            HorizontalAlignment = HorizontalAlignment.Right,
            Padding = new Thickness(20, 0),
            Background = FircaVurgu,
            Foreground = Brushes.White
        };
        // GonderAsync disables this button while its request is in flight.
        _btnGonder.Click += async (_, _) => await GonderAsync();
        _pnlYeni.Children.Add(_btnGonder);

        // ----------------------------------------------------------------
        // ŞABLON 2: TALEP LİSTESİ & TAKİP
        // ----------------------------------------------------------------
        _pnlListe = new Grid { RowDefinitions = new RowDefinitions("Auto,*"), IsVisible = false };

        // Layout is code box, spacer, query button, spacer, refresh button.
        var arama = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,Auto,8,Auto"), Margin = new Thickness(0, 0, 0, 10) };
        _txtSorguKod = new TextBox { Watermark = "Talep Kodu ile sorgula (Örn: TLP-482910)" };
        var btnSorgula = new Button { Content = "Sorgula" };
        var btnListeYenile = new Button { Content = "↻ Yenile" };
        btnSorgula.Click += async (_, _) =>
        {
            // Removes surrounding whitespace and every leading '#', so " #TLP-482910 " becomes
            // "TLP-482910"; a blank or null result triggers no query.
            var k = _txtSorguKod.Text?.Trim().TrimStart('#');
            if (!string.IsNullOrWhiteSpace(k)) await DetayAcAsync(k);
        };
        btnListeYenile.Click += async (_, _) => await ListeyiYukleAsync();
        arama.Children.Add(_txtSorguKod);
        Grid.SetColumn(btnSorgula, 2);
        arama.Children.Add(btnSorgula);
        Grid.SetColumn(btnListeYenile, 4);
        arama.Children.Add(btnListeYenile);
        _pnlListe.Children.Add(arama);

        _spSatirlar = new StackPanel { Spacing = 8 };
        var listeSinir = new Border { Background = FircaKart, BorderBrush = FircaSinir, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(10), Child = new ScrollViewer { Content = _spSatirlar } };
        Grid.SetRow(listeSinir, 1);
        _pnlListe.Children.Add(listeSinir);

        // ----------------------------------------------------------------
        // ŞABLON 3: TALEP DETAY & SOHBET
        // ----------------------------------------------------------------
        _pnlDetay = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto"), IsVisible = false };
        var detUst = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,10,*"), Margin = new Thickness(0, 0, 0, 8) };
        var btnGeri = new Button { Content = "← Liste" };
        // Clearing _aktifKod before hiding the detail makes any later reply attempt a no-op until
        // another request is opened.
        btnGeri.Click += async (_, _) =>
        {
            _aktifKod = null;
            _pnlDetay.IsVisible = false;
            _pnlListe.IsVisible = true;
            await ListeyiYukleAsync();
        };
        var detBaslikPanel = new StackPanel();
        _lblDetBaslik = new TextBlock { FontWeight = FontWeight.Bold, FontSize = 13.5, Foreground = FircaMetin };
        _lblDetAlt = new TextBlock { FontSize = 11.5, Foreground = FircaSoluk };
        detBaslikPanel.Children.Add(_lblDetBaslik);
        detBaslikPanel.Children.Add(_lblDetAlt);
        detUst.Children.Add(btnGeri);
        Grid.SetColumn(detBaslikPanel, 2);
        detUst.Children.Add(detBaslikPanel);
        _pnlDetay.Children.Add(detUst);

        _spMesajlar = new StackPanel { Spacing = 8 };
        _svMesajlar = new ScrollViewer { Content = _spMesajlar, Padding = new Thickness(10) };
        var detSinir = new Border { Background = FircaKart, BorderBrush = FircaSinir, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Child = _svMesajlar };
        Grid.SetRow(detSinir, 1);
        _pnlDetay.Children.Add(detSinir);

        var satirYanit = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,Auto"), Margin = new Thickness(0, 8, 0, 0) };
        _txtYanit = new TextBox { Watermark = "Yanıtınızı yazın…" };
        var btnYanitGonder = new Button { Content = "Yanıt Gönder", Background = FircaVurgu, Foreground = Brushes.White };
        btnYanitGonder.Click += async (_, _) => await YanitGonderAsync();
        // Enter sends the reply; marking the event handled keeps the key from reaching the text
        // box's own handling.
        _txtYanit.KeyDown += async (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Enter)
            {
                e.Handled = true;
                await YanitGonderAsync();
            }
        };
        satirYanit.Children.Add(_txtYanit);
        Grid.SetColumn(btnYanitGonder, 2);
        satirYanit.Children.Add(btnYanitGonder);
        Grid.SetRow(satirYanit, 2);
        _pnlDetay.Children.Add(satirYanit);

        // All three panels share one grid cell with no row or column set, so they overlap and
        // IsVisible alone decides which shows; only _pnlYeni starts visible.
        icerikAlan.Children.Add(_pnlYeni);
        icerikAlan.Children.Add(_pnlListe);
        icerikAlan.Children.Add(_pnlDetay);
        ana.Children.Add(icerikAlan);
        Content = ana;

        // ---- SEKME GEÇİŞ LOJİĞİ ----
        _btnSekmeYeni.Click += (_, _) =>
        {
            // Switching to the new-request tab hides both list and detail but leaves _aktifKod as
            // it was.
            _btnSekmeYeni.Background = FircaVurgu;
            _btnSekmeListe.Background = FircaKart;
            _pnlYeni.IsVisible = true;
            _pnlListe.IsVisible = false;
            _pnlDetay.IsVisible = false;
        };
        _btnSekmeListe.Click += async (_, _) =>
        {
            // Each visit to this tab reloads the list from the server rather than reusing old
            // rows.
            _btnSekmeListe.Background = FircaVurgu;
            _btnSekmeYeni.Background = FircaKart;
            _pnlYeni.IsVisible = false;
            _pnlDetay.IsVisible = false;
            _pnlListe.IsVisible = true;
            await ListeyiYukleAsync();
        };
    }

    /// <summary>
    /// Rejects submission without a token, validates the trimmed inputs, maps priority, calls the
    /// server with the button disabled, and reports the result in _lblDurumBilgi using a red or
    /// green foreground.
    /// </summary>
    private async Task GonderAsync()
    {
        if (string.IsNullOrEmpty(_token))
        {
            _lblDurumBilgi.Foreground = new SolidColorBrush(Color.Parse("#F87171"));
            _lblDurumBilgi.Text = "Teknik servis veya geliştirme talebi oluşturmak için üye girişi yapmanız gerekmektedir.";
            return;
        }
        var ad = (_txtAd.Text ?? "").Trim();
        var mail = (_txtEmail.Text ?? "").Trim();
        var tel = (_txtTelefon.Text ?? "").Trim();
        var baslik = (_txtBaslik.Text ?? "").Trim();
        var aciklama = (_txtAciklama.Text ?? "").Trim();

        // Limits apply after trimming: a title needs at least 3 characters and a description at
        // least 5, so a title of "ab" is rejected before any network call.
        if (baslik.Length < 3 || aciklama.Length < 5)
        {
            _lblDurumBilgi.Foreground = new SolidColorBrush(Color.Parse("#F87171"));
            _lblDurumBilgi.Text = "Lütfen Konu Başlığı ve Detaylı Açıklama alanlarını doldurun.";
            return;
        }

        // Same index-to-code pattern as the category: 1 gives YUKSEK, 2 gives ACIL, and everything
        // else gives NORMAL.
        var oncelik = _cmbOncelik.SelectedIndex switch
        {
            1 => "YUKSEK",
            2 => "ACIL",
            _ => "NORMAL"
        };

        // Disabling the button keeps a second click from sending a duplicate request while the
        // await is pending.
        _btnGonder.IsEnabled = false;
        // An empty email or phone is sent as null rather than an empty string; Platform is "macOS
        // (" plus the trimmed runtime OS description plus ")".
        var (ok, hata, ozet) = await _api.OlusturAsync(new TicketCreateRequest
        {
            Kategori = _kategori,
            Oncelik = oncelik,
            Baslik = baslik,
            Aciklama = aciklama,
            Ad = ad,
            Email = string.IsNullOrEmpty(mail) ? null : mail,
            Telefon = string.IsNullOrEmpty(tel) ? null : tel,
            DeviceId = _ayar.DeviceId,
            Platform = "macOS (" + System.Runtime.InteropServices.RuntimeInformation.OSDescription.Trim() + ")",
            Surum = "1.19.86"
        }, _token);
        // Re-enabled once the call returns, whether it succeeded or failed.
        _btnGonder.IsEnabled = true;

        // Success requires both the ok flag and a returned summary; otherwise the server's error
        // text is shown, or a generic message when it gave none.
        if (!ok || ozet == null)
        {
            _lblDurumBilgi.Foreground = new SolidColorBrush(Color.Parse("#F87171"));
            _lblDurumBilgi.Text = hata ?? "Talep oluşturulamadı.";
            return;
        }

        // Only title and description are cleared, so contact details, category and priority carry
        // over to a next request.
        _txtBaslik.Text = "";
        _txtAciklama.Text = "";
        _lblDurumBilgi.Foreground = new SolidColorBrush(Color.Parse("#7CFFB2"));
        _lblDurumBilgi.Text = "✓ Talebiniz oluşturuldu! Talep Kodunuz: " + ozet.Kod + " (Taleplerim sekmesinden takip edebilirsiniz)";
        // Copying the new code to the clipboard is best-effort: it is skipped when no clipboard is
        // available, and any exception is swallowed so the success message stands.
        try { if (Clipboard != null) await Clipboard.SetTextAsync(ozet.Kod); } catch { }
    }

    /// <summary>
    /// Rebuilds the list panel from the server's requests for this device and token; each row opens
    /// its request's detail when pressed.
    /// </summary>
    private async Task ListeyiYukleAsync()
    {
        _spSatirlar.Children.Clear();
        var liste = await _api.ListeleAsync(_ayar.DeviceId, _token);
        // Cleared again once the answer is here, so a fetch that overlapped another adds no rows twice.
        _spSatirlar.Children.Clear();
        // An empty result shows a single placeholder line instead of rows.
        if (liste.Count == 0)
        {
            _spSatirlar.Children.Add(new TextBlock { Text = "Henüz kayıtlı bir talebiniz yok.", Foreground = FircaSoluk, Margin = new Thickness(6) });
            return;
        }

        foreach (var t in liste)
        {
            // Rows with unread support replies get the accent border, a green header line and a
            // count such as "(2 Yeni Yanıt)".
            var satir = new Border
            {
                Background = new SolidColorBrush(Color.Parse("#162033")),
                BorderBrush = t.OkunmamisDestek > 0 ? FircaVurgu : FircaSinir,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(10, 8),
                Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand)
            };
            var sat = new StackPanel { Spacing = 2 };
            sat.Children.Add(new TextBlock
            {
                Text = $"{t.Kod}  ·  {TalepKategori.Etiket(t.Kategori)}  ·  Durum: {t.Durum}" + (t.OkunmamisDestek > 0 ? $"  ({t.OkunmamisDestek} Yeni Yanıt)" : ""),
                FontSize = 11.5,
                Foreground = t.OkunmamisDestek > 0 ? new SolidColorBrush(Color.Parse("#7CFFB2")) : FircaSoluk
            });
            sat.Children.Add(new TextBlock { Text = t.Baslik, FontWeight = FontWeight.SemiBold, FontSize = 13, Foreground = FircaMetin });
            satir.Child = sat;
            // Each row's handler captures its own code, so pressing a row opens that row's
            // request.
            var kod = t.Kod;
            satir.PointerPressed += async (_, _) => await DetayAcAsync(kod);
            _spSatirlar.Children.Add(satir);
        }
    }

    /// <summary>
    /// Called from list rows and the query button, both of which sit on the list panel; it queries
    /// with the typed email text, device id and token.
    /// </summary>
    private async Task DetayAcAsync(string kod)
    {
        var d = await _api.SorgulaAsync(kod, _txtEmail.Text, _ayar.DeviceId, _token);
        // On failure nothing changes and no message is shown; the current panel stays as it is. So
        // it does when the user has left the list for the new-request tab meanwhile.
        if (!d.Ok || d.Talep == null || !_pnlListe.IsVisible) return;

        // The code comes from the server's answer rather than the caller's argument, so later
        // replies use the server's form of it.
        _aktifKod = d.Talep.Kod;
        _pnlListe.IsVisible = false;
        _pnlDetay.IsVisible = true;
        _lblDetBaslik.Text = d.Talep.Baslik;
        _lblDetAlt.Text = $"{d.Talep.Kod} · {TalepKategori.Etiket(d.Talep.Kategori)} · Durum: {d.Talep.Durum}";

        // The thread is rebuilt from scratch and then scrolled to the bottom, where the last added
        // message sits.
        _spMesajlar.Children.Clear();
        foreach (var m in d.Mesajlar) MesajEkle(m);
        _svMesajlar.ScrollToEnd();
    }

    /// <summary>
    /// A sender of "DESTEK" in any letter case is drawn as a left-aligned support bubble; any other
    /// sender is drawn on the right with their own name, or "Siz" when the name is null. The
    /// timestamp is converted to local time and shown as dd.MM.yyyy HH:mm.
    /// </summary>
    private void MesajEkle(TicketMessageDto m)
    {
        var destek = string.Equals(m.Gonderen, "DESTEK", StringComparison.OrdinalIgnoreCase);
        var baloncuk = new Border
        {
            Background = new SolidColorBrush(Color.Parse(destek ? "#1E293B" : "#1D3557")),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 7),
            HorizontalAlignment = destek ? HorizontalAlignment.Left : HorizontalAlignment.Right,
            MaxWidth = 460
        };
        var yigin = new StackPanel { Spacing = 3 };
        yigin.Children.Add(new TextBlock
        {
            Text = (destek ? "🛠️ RentaZa Mühendislik / Destek" : (m.Ad ?? "Siz")) + " · " + m.ZamanUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
            FontSize = 10.5,
            Foreground = FircaSoluk
        });
        yigin.Children.Add(new TextBlock { Text = m.Metin, FontSize = 12.5, Foreground = FircaMetin, TextWrapping = TextWrapping.Wrap });
        baloncuk.Child = yigin;
        _spMesajlar.Children.Add(baloncuk);
    }

    private async Task YanitGonderAsync()
    {
        // With no open request or with blank trimmed text, nothing is sent.
        if (string.IsNullOrEmpty(_aktifKod)) return;
        var metin = (_txtYanit.Text ?? "").Trim();
        if (metin.Length == 0) return;
        // Keeps the code as it was before the await, so the check after the call can tell whether
        // another request was opened or the detail was closed in the meantime.
        var kod = _aktifKod;

        // The error text from the server is discarded; a failed reply shows nothing and only
        // leaves the text in place.
        var (ok, _, msg) = await _api.YanitlaAsync(new TicketReplyRequest
        {
            Kod = _aktifKod,
            Metin = metin,
            Ad = _txtAd.Text?.Trim(),
            Email = _txtEmail.Text?.Trim(),
            DeviceId = _ayar.DeviceId
        }, _token);

        // Only the message echoed back by the server is appended, and only to the request it was
        // sent to. On failure the typed text stays in the box so it can be resent.
        if (ok && msg != null && kod == _aktifKod)
        {
            _txtYanit.Text = "";
            MesajEkle(msg);
            _svMesajlar.ScrollToEnd();
        }
    }
}
