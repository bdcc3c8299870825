using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Headless;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using RentaZa.Mac;
using RentaZa.Mac.Tests;
using RentaZaSunucu;

[assembly: AvaloniaTestApplication(typeof(TestAppBuilder))]

namespace RentaZa.Mac.Tests;

/// <summary>
/// Starts the stand-in on a free loopback port and points the app at it before the app (and so
/// any HttpClient) exists.
/// </summary>
public static class TestAppBuilder
{
    public static Depo Depo { get; private set; } = null!;

    public static AppBuilder BuildAvaloniaApp()
    {
        var pem = Path.Combine(Directory.CreateTempSubdirectory("rentaza-mac-test-").FullName, "stub.pem");
        // Before the stand-in starts: Kestrel's TLS setup already loads the trust store.
        Ortam("SSL_CERT_FILE", pem);
        var sunucu = Sunucu.Olustur(0, pem, null);
        sunucu.StartAsync().GetAwaiter().GetResult();
        Depo = sunucu.Services.GetRequiredService<Depo>();
        Ortam("RENTAZA_SUNUCU", "127.0.0.1:" + new Uri(sunucu.Urls.First()).Port);
        // The app's own start loads its settings from here, not from ~/.rentaza.
        Environment.SetEnvironmentVariable("RENTAZA_CONFIG_DIR", Path.GetDirectoryName(pem));
        // Skia drawing, as in the app: with the headless drawing stub, window creation now and then
        // failed with "fonts:SystemFonts was not present" (about 1 run in 10).
        return AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false }).WithInterFont();
    }

    /// <summary>
    /// OpenSSL reads SSL_CERT_FILE with the C library's getenv, which does not see
    /// Environment.SetEnvironmentVariable on Unix, so the variable is set in both.
    /// </summary>
    static void Ortam(string ad, string deger)
    {
        Environment.SetEnvironmentVariable(ad, deger);
        if (setenv(ad, deger, 1) != 0) throw new InvalidOperationException("setenv " + ad);
    }

    [DllImport("libc")]
    static extern int setenv(string name, string value, int overwrite);
}
