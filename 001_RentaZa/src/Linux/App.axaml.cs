/*
 * Loads local settings once the framework is ready and gives the stored member token to the shared
 * license client. On a desktop lifetime it then opens the login window as the main window.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Themes.Fluent;
using RentaZa.Client;

namespace RentaZa.Linux;

public class App : Application
{
    /// <summary>
    /// Stays null until OnFrameworkInitializationCompleted runs, so reading it earlier gives null.
    /// </summary>
    public static YerelAyar Ayar { get; private set; } = null!;
    public static UyeIstemci Uye { get; } = new();
    public static LisansIstemci Lisans { get; } = new();

    public override void Initialize() { AvaloniaXamlLoader.Load(this); }

    public override void OnFrameworkInitializationCompleted()
    {
        Ayar = YerelAyar.Yukle();
        Lisans.UyeToken = Ayar.MemberToken;
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime d)
            d.MainWindow = new GirisPencere();
        base.OnFrameworkInitializationCompleted();
    }
}
