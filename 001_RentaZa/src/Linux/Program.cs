using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;

namespace RentaZa.Linux;

internal static class Program
{
    /// <summary>
    /// Marks the main thread as single-threaded apartment.
    /// </summary>
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp()
        .StartWithClassicDesktopLifetime(args);

    /// <summary>
    /// Kept public and static so Avalonia tooling can build the app.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UsePlatformDetect()
        .WithInterFont()
        .LogToTrace();
}
