/*
 * Shows a fixed-width dialog that asks for a group name and a free display label for one device,
 * and closes with a GrubaEkleSonuc or with null. The constructor cleans the incoming group names,
 * shows up to ten of them as chips that fill the group box, and prefills the label with the
 * existing label or, if that is blank, the value from AnaPencere.GrupRakam(deviceId). The Add
 * button, the Enter key and Onayla share one validation path: an empty group name shows a warning
 * and keeps the window open. Escape and the cancel button both close with null.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace RentaZa.Mac;

// Gruba Ekle sonucu: hem grup adı hem de SERBEST ETİKET alınır.
public sealed record GrubaEkleSonuc(string GrupAdi, string Etiket);

/// <summary>
/// "Bilgisayarı Gruba Ekle" penceresi — monospace kimlik,
/// grup arama+seçme ve serbest etiket; ikisi ayrı döner.
/// </summary>
public sealed class GrubaEklePencere : Window
{
    /// <summary>
    /// Brushes are static, so every dialog instance shares the same brush objects.
    /// </summary>
    private static readonly IBrush FircaZemin = new SolidColorBrush(Color.Parse("#0B111D"));
    private static readonly IBrush FircaKart = new SolidColorBrush(Color.Parse("#131E33"));
    private static readonly IBrush FircaSinir = new SolidColorBrush(Color.Parse("#22324F"));
    private static readonly IBrush FircaGirdi = new SolidColorBrush(Color.Parse("#090E17"));
    private static readonly IBrush FircaMetin = new SolidColorBrush(Color.Parse("#F8FAFC"));
    private static readonly IBrush FircaSoluk = new SolidColorBrush(Color.Parse("#94A3B8"));
    private static readonly IBrush FircaMavi  = new SolidColorBrush(Color.Parse("#2563EB"));
    private static readonly IBrush FircaIkincil = new SolidColorBrush(Color.Parse("#1A2740"));

    private readonly TextBox _txtGrup;
    private readonly TextBox _txtEtiket;
    /// <summary>
    /// Stays hidden until Onayla rejects an empty group name, and is never hidden again once shown.
    /// </summary>
    private readonly TextBlock _lblUyari;  // boş bırakılırsa uyarı + tekrar dene

    public GrubaEklePencere(IEnumerable<string> mevcutGruplar, string deviceId, string varsayilanEtiket)
    {
        Title = "Gruba Ekle";
        Width = 430;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = FircaZemin;

        // "Cihazlarım" varsayılan grubu öneri olarak gösterilmez.
        var gruplar = mevcutGruplar
            .Where(g => !string.IsNullOrWhiteSpace(g) && !string.Equals(g.Trim(), "Cihazlarım", StringComparison.OrdinalIgnoreCase))
            .Select(g => g.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // The first group left after filtering becomes the default, in input order. For example,
        // [" Cihazlarım", "Muhasebe", "muhasebe "] drops the first entry, trims the rest and
        // removes case-insensitive duplicates, leaving "Muhasebe". An empty result falls back to
        // "Müşteriler".
        var oneriGrup = gruplar.FirstOrDefault() ?? "Müşteriler";

        // Etiket önerisi: zaten dolu → olduğu gibi; boşsa cihaz kimliği.
        var rakam = AnaPencere.GrupRakam(deviceId);
        // A whitespace-only label counts as empty. The same rakam value is also shown in the
        // header line.
        var etiketOnerisi = string.IsNullOrWhiteSpace(varsayilanEtiket) ? rakam : varsayilanEtiket.Trim();

        _txtGrup = new TextBox
        {
            Text = oneriGrup, Watermark = "Örn: Müşteriler, Muhasebe, Şube…",
            Background = FircaGirdi, Foreground = FircaMetin, BorderBrush = FircaSinir, FontSize = 13
        };

        _txtEtiket = new TextBox
        {
            Text = etiketOnerisi, Watermark = "Bilgisayar adı veya açıklama…",
            Background = FircaGirdi, Foreground = FircaMetin, BorderBrush = FircaSinir, FontSize = 13
        };
        _lblUyari = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.Parse("#FBBF24")), FontSize = 12,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap, IsVisible = false
        };

        var kok = new StackPanel { Margin = new Avalonia.Thickness(22, 20, 22, 20), Spacing = 14 };

        // Kimlik vurgulu monospace.
        var baslikPanel = new StackPanel { Spacing = 4 };
        baslikPanel.Children.Add(new TextBlock { Text = "Bilgisayarı Gruba Ekle", Foreground = FircaMetin, FontSize = 17, FontWeight = Avalonia.Media.FontWeight.Bold });
        baslikPanel.Children.Add(new TextBlock
        {
            Text = $"Kimlik: {rakam}",
            Foreground = new SolidColorBrush(Color.Parse("#38BDF8")), FontSize = 12.5,
            FontFamily = new FontFamily("monospace"), FontWeight = Avalonia.Media.FontWeight.SemiBold
        });
        kok.Children.Add(baslikPanel);

        var grupPanel = new StackPanel { Spacing = 6 };
        // The heading invites choosing a chip only when there are chips to choose.
        grupPanel.Children.Add(new TextBlock { Text = gruplar.Count > 0 ? "Grup Seçin veya Yeni Grup Adı Yazın" : "Grup Adı", Foreground = FircaSoluk, FontSize = 12, FontWeight = Avalonia.Media.FontWeight.SemiBold });
        if (gruplar.Count > 0)
        {
            var cipPanel = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
            // Only the first ten groups get chips. Any others can still be typed by hand.
            foreach (var grupAd in gruplar.Take(10))
            {
                var chip = new Button
                {
                    Content = grupAd, Padding = new Avalonia.Thickness(10, 4), Margin = new Avalonia.Thickness(0, 0, 6, 6),
                    Background = FircaKart, BorderBrush = FircaSinir, BorderThickness = new Avalonia.Thickness(1),
                    Foreground = new SolidColorBrush(Color.Parse("#93C5FD")), FontSize = 11.5, FontWeight = Avalonia.Media.FontWeight.SemiBold, CornerRadius = new Avalonia.CornerRadius(6)
                };
                // Each lambda captures its own loop variable, so a chip writes its own name and
                // replaces anything typed in the group box.
                chip.Click += (_, _) => _txtGrup.Text = grupAd;
                cipPanel.Children.Add(chip);
            }
            grupPanel.Children.Add(cipPanel);
        }
        grupPanel.Children.Add(_txtGrup);
        kok.Children.Add(grupPanel);

        // Serbest etiket.
        var etiketPanel = new StackPanel { Spacing = 6 };
        etiketPanel.Children.Add(new TextBlock { Text = "Görünen Ad (Etiket)", Foreground = FircaSoluk, FontSize = 12, FontWeight = Avalonia.Media.FontWeight.SemiBold });
        etiketPanel.Children.Add(_txtEtiket);
        kok.Children.Add(etiketPanel);

        kok.Children.Add(_lblUyari);

        var altPanel = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 10, Margin = new Avalonia.Thickness(0, 4, 0, 0) };
        var btnIptal = new Button { Content = "Vazgeç", Height = 34, Padding = new Avalonia.Thickness(16, 0), VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center, Background = FircaIkincil, BorderBrush = FircaSinir, BorderThickness = new Avalonia.Thickness(1), Foreground = FircaSoluk, FontSize = 12.5, FontWeight = Avalonia.Media.FontWeight.SemiBold, CornerRadius = new Avalonia.CornerRadius(7) };
        // A null result tells the caller the dialog was cancelled.
        btnIptal.Click += (_, _) => Close(null);
        var btnEkle = new Button { Content = "＋ Gruba Ekle", Height = 34, Padding = new Avalonia.Thickness(18, 0), VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center, Background = FircaMavi, Foreground = Brushes.White, FontSize = 12.5, FontWeight = Avalonia.Media.FontWeight.Bold, CornerRadius = new Avalonia.CornerRadius(7) };
        btnEkle.Click += (_, _) => Onayla();
        altPanel.Children.Add(btnIptal);
        altPanel.Children.Add(btnEkle);
        kok.Children.Add(altPanel);

        Content = new Border { BorderBrush = FircaSinir, BorderThickness = new Avalonia.Thickness(1), Child = kok };

        // The window handles these keys for the whole dialog, so Enter confirms even while typing
        // in either text box. Marking the event handled stops further processing of the key.
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { Close(null); e.Handled = true; }
            else if (e.Key == Key.Enter) { Onayla(); e.Handled = true; }
        };
        // The label box gets focus with its text selected when the window opens, so typing
        // replaces the suggested label at once.
        Opened += (_, _) => { _txtEtiket.Focus(); _txtEtiket.SelectAll(); };
    }

    private void Onayla()
    {
        // A null Text becomes an empty string. After trimming, a whitespace-only name is rejected
        // as well.
        var grupAdi = (_txtGrup.Text ?? "").Trim();
        if (string.IsNullOrEmpty(grupAdi))
        {
            _lblUyari.Text = "Lütfen bir grup adı seçin veya yazın.";
            _lblUyari.IsVisible = true;
            _txtGrup.Focus();
            return;
        }
        // Only the group name is required; the label may be an empty string. Both values are
        // returned trimmed.
        Close(new GrubaEkleSonuc(grupAdi, (_txtEtiket.Text ?? "").Trim()));
    }
}
