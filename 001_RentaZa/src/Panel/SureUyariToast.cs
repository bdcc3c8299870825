using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace RentaZa.Panel;

/// <summary>
/// Deneme süresi azalınca ekranın sağ altında beliren, her pencerenin üstünde duran küçük uyarı.
/// Bildirim'in uyarı görünümündedir; 6 sn sonra (ya da tıklanınca) kendiliğinden kapanır.
/// </summary>
public static class SureUyariToast
{
    private const int SureMs = 6000;
    private static Window? _acik;

    public static void Goster(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        _acik?.Close();

        var kenar = Color.FromRgb(245, 158, 11);
        var icerik = new StackPanel { Orientation = Orientation.Horizontal };
        icerik.Children.Add(new TextBlock { Text = "⏳", FontSize = 14, VerticalAlignment = VerticalAlignment.Center });
        icerik.Children.Add(new TextBlock
        {
            Text = text, Foreground = Brushes.White, FontSize = 13, MaxWidth = 360,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
        });
        var kutu = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(69, 48, 11)) { Opacity = 0.97 },
            BorderBrush = new SolidColorBrush(kenar),
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(16, 11, 16, 11),
            Margin = new Thickness(12),
            Child = icerik,
            FlowDirection = Loc.Flow,
            Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 16, ShadowDepth = 3, Opacity = 0.45 },
        };

        var w = new Window
        {
            WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
            Topmost = true, ShowInTaskbar = false, ShowActivated = false, ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight, Content = kutu, Opacity = 0,
        };
        var zam = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(SureMs) };
        void Sondur()
        {
            zam.Stop();
            var cikis = new DoubleAnimation(0, TimeSpan.FromMilliseconds(220));
            cikis.Completed += (_, _) => w.Close();
            w.BeginAnimation(UIElement.OpacityProperty, cikis);
        }
        zam.Tick += (_, _) => Sondur();
        kutu.MouseLeftButtonUp += (_, _) => Sondur();
        w.Loaded += (_, _) =>
        {
            // Çalışma alanının sağ alt köşesi (görev çubuğunun üstü).
            var alan = SystemParameters.WorkArea;
            w.Left = alan.Right - w.ActualWidth;
            w.Top = alan.Bottom - w.ActualHeight;
            w.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(160)));
            zam.Start();
        };
        w.Closed += (_, _) =>
        {
            zam.Stop();
            if (ReferenceEquals(_acik, w)) _acik = null;
        };
        _acik = w;
        w.Show();
    }
}
