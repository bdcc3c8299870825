using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RentaZa.Client;

namespace RentaZa.Panel;

/// <summary>
/// Bu bilgisayara bağlananla sohbet (IncomingBanner'daki 💬). Gelen mesaj pencereyi odağı çalmadan açar;
/// yanıt son yazanın oturumuna, henüz kimse yazmadıysa kabul edilmiş tüm gelen oturumlara gider.
/// </summary>
public sealed class IncomingChatWindow : Window
{
    private static readonly Brush Koyu = new SolidColorBrush(Color.FromRgb(0x0F, 0x17, 0x2A));
    private static readonly Brush Soluk = new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8B));
    private static readonly Brush BenimBalon = new SolidColorBrush(Color.FromRgb(0xDB, 0xEA, 0xFE));
    private static readonly Brush KarsiBalon = new SolidColorBrush(Color.FromRgb(0xF1, 0xF5, 0xF9));

    private readonly StackPanel _mesajlar = new() { Margin = new Thickness(10) };
    private readonly ScrollViewer _kaydirici;
    private readonly TextBox _giris = new() { Padding = new Thickness(6, 4, 6, 4), FontSize = 13 };
    private MacOturum? _sonOturum;

    public IncomingChatWindow()
    {
        Title = "RentaZa — Sohbet";
        Width = 360;
        Height = 460;
        Topmost = true;
        ShowActivated = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Brushes.White;
        FlowDirection = Loc.Flow;

        _kaydirici = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _mesajlar };
        var gonder = new Button { Content = "Gönder", Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(8, 0, 0, 0), IsDefault = true };
        // Enter varsayılan düğmeyi (Gönder) basar.
        gonder.Click += (_, _) => Gonder();

        var alt = new DockPanel { Margin = new Thickness(10) };
        DockPanel.SetDock(gonder, Dock.Right);
        alt.Children.Add(gonder);
        alt.Children.Add(_giris);

        var govde = new DockPanel();
        DockPanel.SetDock(alt, Dock.Bottom);
        govde.Children.Add(alt);
        govde.Children.Add(new Border { BorderBrush = new SolidColorBrush(Color.FromRgb(0xE2, 0xE8, 0xF0)), BorderThickness = new Thickness(0, 0, 0, 1), Child = _kaydirici });
        Content = govde;
    }

    public void MesajGeldi(MacOturum oturum, string kimden, string metin)
    {
        if (string.IsNullOrWhiteSpace(metin)) return;
        _sonOturum = oturum;
        Balon(false, string.IsNullOrWhiteSpace(kimden) ? "Uzak Kullanıcı" : kimden, metin);
        if (!IsVisible) Show();
    }

    /// <summary>Gelen oturumlar değişti: kapanmış bir oturuma yanıt gitmesin diye yanıt yeniden herkese gider.</summary>
    public void OturumlarDegisti() => _sonOturum = null;

    private async void Gonder()
    {
        var metin = _giris.Text.Trim();
        if (metin.Length == 0) return;
        _giris.Text = "";
        Balon(true, "Ben", metin);
        try
        {
            if (_sonOturum is { } o) await o.SohbetGonderAsync(metin);
            else if (App.Agent is { } ajan) await ajan.SohbetGonderAsync(metin);
        }
        catch { }
        _giris.Focus();
    }

    private void Balon(bool benim, string kim, string metin)
    {
        var yigin = new StackPanel();
        yigin.Children.Add(new TextBlock { Text = kim + " · " + DateTime.Now.ToString("HH:mm"), FontSize = 10.5, Foreground = Soluk });
        yigin.Children.Add(new TextBlock { Text = metin, FontSize = 13, Foreground = Koyu, TextWrapping = TextWrapping.Wrap });
        _mesajlar.Children.Add(new Border
        {
            Background = benim ? BenimBalon : KarsiBalon,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(0, 3, 0, 3),
            MaxWidth = 260,
            HorizontalAlignment = benim ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Child = yigin,
        });
        _kaydirici.ScrollToEnd();
    }
}
