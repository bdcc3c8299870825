/*
 * Builds, entirely in code, one row of a recent-connections list: a rounded card holding a
 * three-column grid with a status dot on the left, name, tag, address and warning text in the
 * middle, and a status badge with two action buttons on the right. Fixed styling is set inline,
 * while every changing value comes from a binding by property name against the row's inherited
 * DataContext. The caller must supply an item that exposes those names. The two buttons carry that
 * item in Tag, so the shared click handlers know which connection was clicked.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace RentaZa.Mac;

public partial class AnaPencere : Window
{
    /// <summary>
    /// Each call returns a new, independent control tree rooted at the outer Border. No DataContext
    /// is set here, so the bindings stay unresolved until one is inherited or assigned.
    /// </summary>
    private Control SonBaglantiSatiriOlustur()
    {
        var satir = new Border
        {
            Background = new ImmutableSolidColorBrush(4279310892U),
            BorderBrush = new ImmutableSolidColorBrush(4280233543U),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 9, 12, 9),
            Margin = new Thickness(2, 3, 2, 3)
        };

        // With Auto,*,Auto the dot and the action area take their natural widths and the middle
        // column gets whatever is left. A long name or address therefore narrows the info column
        // instead of pushing the buttons out of view.
        var izgara = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
        };
        // Placing the grid as the card's only child makes the Border's padding and rounded outline
        // wrap the whole row.
        satir.Child = izgara;

        // Durum noktası
        var nokta = new Border
        {
            Width = 10,
            Height = 10,
            CornerRadius = new CornerRadius(5),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0)
        };
        Grid.SetColumn(nokta, 0);
        // Only the fill is bound. Width and height of 10 with a corner radius of 5 make the dot a
        // circle in whatever colour DurumRengi supplies.
        nokta.Bind(Border.BackgroundProperty, new Binding("DurumRengi"));
        izgara.Children.Add(nokta);

        // Ad, etiket, adres ve uyarı
        var bilgi = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(bilgi, 1);
        izgara.Children.Add(bilgi);

        // The name and the optional tag sit side by side on one line, above the address and
        // warning, which stack in the outer panel.
        var baslik = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        bilgi.Children.Add(baslik);

        var ad = new TextBlock
        {
            FontSize = 13.5,
            FontWeight = FontWeight.SemiBold
        };
        ad.Bind(TextBlock.TextProperty, new Binding("Ad"));
        ad.Bind(TextBlock.ForegroundProperty, new Binding("AdRengi"));
        baslik.Children.Add(ad);

        var etiket = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 1, 6, 1),
            VerticalAlignment = VerticalAlignment.Center
        };
        // The tag is shown or hidden only by EtiketGorunur, so an item with an empty Etiket but
        // EtiketGorunur true still shows an empty bordered box.
        etiket.Bind(Visual.IsVisibleProperty, new Binding("EtiketGorunur"));
        etiket.Bind(Border.BackgroundProperty, new Binding("EtiketArkaPlani"));
        etiket.Bind(Border.BorderBrushProperty, new Binding("EtiketKenarligi"));
        baslik.Children.Add(etiket);

        var etiketMetni = new TextBlock
        {
            FontSize = 10.5,
            FontWeight = FontWeight.SemiBold
        };
        etiketMetni.Bind(TextBlock.TextProperty, new Binding("Etiket"));
        etiketMetni.Bind(TextBlock.ForegroundProperty, new Binding("EtiketRengi"));
        etiket.Child = etiketMetni;

        var adres = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(4284773515U),
            FontSize = 11.5,
            FontFamily = new FontFamily("monospace")
        };
        adres.Bind(TextBlock.TextProperty, new Binding("Adres"));
        bilgi.Children.Add(adres);

        var uyari = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(4294688548U),
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap
        };
        uyari.Bind(TextBlock.TextProperty, new Binding("Uyari"));
        // Visibility follows UyariVar and not whether Uyari has text, so the two properties must
        // agree.
        uyari.Bind(Visual.IsVisibleProperty, new Binding("UyariVar"));
        bilgi.Children.Add(uyari);

        // Durum ve işlemler
        var islemler = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(islemler, 2);
        izgara.Children.Add(islemler);

        var durum = new Border
        {
            Background = new ImmutableSolidColorBrush(4279706941U),
            BorderBrush = new ImmutableSolidColorBrush(4280959077U),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 4, 10, 4),
            VerticalAlignment = VerticalAlignment.Center
        };
        islemler.Children.Add(durum);

        var durumMetni = new TextBlock
        {
            FontSize = 11.5,
            FontWeight = FontWeight.SemiBold
        };
        durumMetni.Bind(TextBlock.TextProperty, new Binding("Durum"));
        durumMetni.Bind(TextBlock.ForegroundProperty, new Binding("DurumYaziRengi"));
        durum.Child = durumMetni;

        var grubaEkle = new Button
        {
            Content = "＋ Gruba Ekle",
            Height = 28,
            Padding = new Thickness(10, 0, 10, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Background = new ImmutableSolidColorBrush(4280171146U),
            BorderBrush = new ImmutableSolidColorBrush(4282090230U),
            BorderThickness = new Thickness(1),
            Foreground = new ImmutableSolidColorBrush(4294507260U),
            FontSize = 11.5,
            FontWeight = FontWeight.SemiBold,
            CornerRadius = new CornerRadius(6),
            VerticalAlignment = VerticalAlignment.Center
        };
        grubaEkle.Bind(Visual.IsVisibleProperty, new Binding("GrubaEklenebilir"));
        // A Binding with no path binds to the DataContext itself, so Tag holds the row's whole
        // item for OnSatirGrubaEkleClick to read from the sender.
        grubaEkle.Bind(Control.TagProperty, new Binding());
        // The handler is attached to a button created in this call, so each row's button gets
        // exactly one subscription.
        grubaEkle.Click += OnSatirGrubaEkleClick;
        ToolTip.SetTip(grubaEkle, "Bu bilgisayarı mevcut veya yeni bir gruba kaydet");
        islemler.Children.Add(grubaEkle);

        var gecmisSil = new Button
        {
            Content = "✕",
            Height = 28,
            Width = 28,
            Padding = new Thickness(0),
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Background = new ImmutableSolidColorBrush(4279574579U),
            BorderBrush = new ImmutableSolidColorBrush(4280694868U),
            BorderThickness = new Thickness(1),
            Foreground = new ImmutableSolidColorBrush(4287931320U),
            FontSize = 11,
            CornerRadius = new CornerRadius(6),
            VerticalAlignment = VerticalAlignment.Center
        };
        gecmisSil.Bind(Visual.IsVisibleProperty, new Binding("GecmistenSilinebilir"));
        // As with the add button, Tag carries the row's item so OnSatirGecmisSilClick can tell
        // which entry to remove. The button itself shows only while GecmistenSilinebilir is true.
        gecmisSil.Bind(Control.TagProperty, new Binding());
        gecmisSil.Click += OnSatirGecmisSilClick;
        ToolTip.SetTip(gecmisSil, "Son bağlantılardan kaldır");
        islemler.Children.Add(gecmisSil);

        return satir;
    }
}
