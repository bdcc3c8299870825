/*
 * Shows a short-lived toast inside a WPF window. The four public methods differ only in glyph,
 * background and border colours and default duration, and all hand off to Goster. Goster builds a
 * glyph-plus-message panel inside a rounded, shadowed Border and opens it in a Popup anchored to
 * the owner window. It fades the toast in and starts a one-shot DispatcherTimer that fades it out
 * and closes the popup. Closing the owner window also closes the popup, and each call opens a
 * separate popup without closing earlier ones.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using RentaZa.Core;
using RentaZa.Core.Protocol;
using RentaZa.Media;

namespace RentaZa.Panel;

/// <summary>
/// Pencere içi yarı-saydam, fade-in olan toast bildirim.
/// Pencereye bağlı Popup olarak konumlanır (ayrı native pencere sorunları yaşamamak için).
/// </summary>
public static class Bildirim
{
    /// <summary>
    /// Default display time for Basari and Bilgi; Uyari and Hata use longer defaults of 4400 and
    /// 5200 ms.
    /// </summary>
    private const int VarsayilanSureMs = 3200;

    public static void Basari(Window sahip, string mesaj, int sureMs = VarsayilanSureMs)
        => Goster(sahip, mesaj, "✓", Color.FromRgb(20, 83, 45), Color.FromRgb(34, 197, 94), sureMs);

    public static void Bilgi(Window sahip, string mesaj, int sureMs = VarsayilanSureMs)
        => Goster(sahip, mesaj, "i", Color.FromRgb(15, 42, 69), Color.FromRgb(56, 189, 248), sureMs);

    public static void Uyari(Window sahip, string mesaj, int sureMs = 4400)
        => Goster(sahip, mesaj, "!", Color.FromRgb(69, 48, 11), Color.FromRgb(245, 158, 11), sureMs);

    public static void Hata(Window sahip, string mesaj, int sureMs = 5200)
        => Goster(sahip, mesaj, "✕", Color.FromRgb(69, 10, 10), Color.FromRgb(239, 68, 68), sureMs);

    private static void Goster(Window sahip, string mesaj, string simge, Color arka, Color kenar, int sureMs)
    {
        if (sahip is null || string.IsNullOrWhiteSpace(mesaj)) return;
        // A window that is not loaded or not visible gets no toast; the vertical offset below also
        // reads its ActualHeight.
        if (!sahip.IsLoaded || !sahip.IsVisible) return;

        var icerik = new StackPanel { Orientation = Orientation.Horizontal };
        icerik.Children.Add(new TextBlock
        {
            Text = simge,
            FontSize = 13,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(kenar),
            VerticalAlignment = VerticalAlignment.Center
        });
        icerik.Children.Add(new TextBlock
        {
            Text = mesaj,
            Foreground = Brushes.White,
            FontSize = 13,
            MaxWidth = 520,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        });

        var kutu = new Border
        {
            Background = new SolidColorBrush(arka) { Opacity = 0.97 },
            BorderBrush = new SolidColorBrush(kenar),
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(16, 11, 16, 11),
            Child = icerik,
            Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 16, ShadowDepth = 3, Opacity = 0.45 }
        };

        // Center placement centres the popup on the window, and the offset lifts it so its centre
        // sits 56 px below the window's top: for an 800 px window the offset is -400 + 56 = -344.
        var pop = new Popup
        {
            PlacementTarget = sahip,
            Placement = PlacementMode.Center,
            AllowsTransparency = true,
            StaysOpen = true,
            VerticalOffset = -(sahip.ActualHeight / 2) + 56,
            Child = kutu,
            IsOpen = true
        };
        kutu.FlowDirection = Loc.Flow;

        var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160));
        kutu.BeginAnimation(UIElement.OpacityProperty, fadeIn);

        var zam = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(sureMs) };
        // Tick stops the timer first so it fires only once; the popup closes only after the 220 ms
        // fade-out completes.
        zam.Tick += (_, _) =>
        {
            zam.Stop();
            var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(220));
            fadeOut.Completed += (_, _) => { try { pop.IsOpen = false; } catch { } };
            kutu.BeginAnimation(UIElement.OpacityProperty, fadeOut);
        };
        zam.Start();

        // Declared as null first so the lambda can refer to itself and unsubscribe from the
        // owner's Closed event.
        EventHandler? kapandi = null;
        kapandi = (s, e) =>
        {
            try { pop.IsOpen = false; } catch { }
            sahip.Closed -= kapandi;
        };
        sahip.Closed += kapandi;
        // Once the toast has closed, the owner no longer holds it, its popup or its timer.
        pop.Closed += (_, _) => sahip.Closed -= kapandi;
    }
}
