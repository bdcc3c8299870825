using Avalonia;
using Avalonia.Headless;
using RentaZa.Linux;
using RentaZa.Linux.Tests;
using RentaZa.Tests.Ortak;
using RentaZaSunucu;

[assembly: AvaloniaTestApplication(typeof(TestAppBuilder))]
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace RentaZa.Linux.Tests;

/// <summary>The app under test, pointed at the stand-in (TestOrtami) before it exists.</summary>
public static class TestAppBuilder
{
    public static Depo Depo { get; private set; } = null!;

    public static AppBuilder BuildAvaloniaApp()
    {
        Depo = TestOrtami.SunucuyuBaslat("linux");
        // Skia drawing, as in the app: with the headless drawing stub, window creation now and then
        // failed with "fonts:SystemFonts was not present" (about 1 run in 10).
        return AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false }).WithInterFont();
    }
}
