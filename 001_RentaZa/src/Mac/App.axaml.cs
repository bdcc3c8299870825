/*
 * Application start-up: loads the local settings, gives the stored member token to the licence
 * client, registers a hardware H.264 decoder factory with KonsolMotor and picks the first window
 * from the command line.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using RentaZa.Client;

namespace RentaZa.Mac;

public partial class App : Application
{
    /// <summary>
    /// Assigned in OnFrameworkInitializationCompleted and null until then, so windows must be
    /// created after that point.
    /// </summary>
    public static YerelAyar Ayar { get; private set; } = null!;
    public static UyeIstemci Uye { get; } = new();
    public static LisansIstemci Lisans { get; } = new();

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        Ayar = YerelAyar.Yukle();
        // Set before any window exists, so the first licence query already carries the member
        // token.
        Lisans.UyeToken = Ayar.MemberToken;
        KonsolMotor.H264Ac = (w, h) =>
        {
            // GPU H.264 çözücü. Donanım yoksa ya da hata verirse null.
            try { return MacH264.Var ? new MacH264.Cozucu(w, h) : null; }
            catch { return null; }
        };

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // --giris verilirse giriş penceresi, yoksa doğrudan ana pencere.
            bool giris = desktop.Args != null
                && desktop.Args.Any(a => string.Equals(a, "--giris", StringComparison.OrdinalIgnoreCase));
            desktop.MainWindow = giris
                ? new GirisPencere()
                : new AnaPencere(Ayar.MemberEmail, Ayar.MemberName, Ayar.MemberToken);
        }
        base.OnFrameworkInitializationCompleted();
    }
}
