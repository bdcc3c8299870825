using System.Net.Http.Json;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using OtpNet;
using RentaZa.Core.Protocol;
using RentaZa.Core.Wire;
using RentaZaSunucu;
using Xunit;

namespace RentaZa.Tests.Ortak;

/// <summary>
/// Shared by the headless app test projects (each compiles this file): the stand-in hosted in the
/// test process on a free loopback port, the open windows, and waiting on the UI thread.
/// </summary>
public static class TestOrtami
{
    /// <summary>The windows open now, in the order they opened.</summary>
    public static readonly List<Window> Acik = [];

    static TestOrtami()
    {
        Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (s, _) => Acik.Add((Window)s!));
        Window.WindowClosedEvent.AddClassHandler(typeof(Window), (s, _) => Acik.Remove((Window)s!));
    }

    /// <summary>The folder the stand-in serves at https://updates.example/Indir/RentaZa/.</summary>
    public static string Guncellemeler { get; private set; } = "";

    /// <summary>
    /// Starts the stand-in and points the app at it before the app (and so any HttpClient) exists;
    /// the app's own start then loads its settings from the run's folder, not from ~/.rentaza.
    /// </summary>
    public static Depo SunucuyuBaslat(string ad)
    {
        var pem = Path.Combine(Directory.CreateTempSubdirectory("rentaza-" + ad + "-test-").FullName, "stub.pem");
        // Before the stand-in starts: Kestrel's TLS setup already loads the trust store.
        Ortam("SSL_CERT_FILE", pem);
        // Update files a test puts under Guncellemeler are served at /Indir/RentaZa/.
        Guncellemeler = Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(pem)!, "guncelleme")).FullName;
        var sunucu = Sunucu.Olustur(0, pem, Guncellemeler);
        sunucu.StartAsync().GetAwaiter().GetResult();
        Ortam("RENTAZA_SUNUCU", "127.0.0.1:" + new Uri(sunucu.Urls.First()).Port);
        Environment.SetEnvironmentVariable("RENTAZA_CONFIG_DIR", Path.GetDirectoryName(pem));
        return sunucu.Services.GetRequiredService<Depo>();
    }

    public static void Bekle(Func<bool> kosul)
    {
        var son = DateTime.UtcNow.AddSeconds(20);
        while (true)
        {
            Dispatcher.UIThread.RunJobs();
            // Layout and hit-testing (a click at a row's place) wait for a render tick.
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            if (kosul()) return;
            if (DateTime.UtcNow > son) throw new TimeoutException("Koşul 20 saniyede sağlanmadı.");
            Thread.Sleep(10);
        }
    }

    public static string YeniEposta() => "uye-" + Guid.NewGuid().ToString("N")[..8] + "@example.com";

    /// <summary>Off the UI thread, so the client's awaits do not wait for the dispatcher this test holds.</summary>
    public static T Calistir<T>(Func<Task<T>> is_) => Task.Run(is_).GetAwaiter().GetResult();
    public static void Calistir(Func<Task> is_) => Task.Run(is_).GetAwaiter().GetResult();

    /// <summary>Turns two-factor on as the Panel does (setup, then confirm with a current code); gives the secret.</summary>
    public static string IkiAdimAc(string token) => Calistir(async () =>
    {
        using var http = DnsCozucu.UretHttpClient(TimeSpan.FromSeconds(20));
        http.DefaultRequestHeaders.Authorization = new("Bearer", token);
        var kurulum = await (await http.PostAsync("https://server.example/api/2fa/setup", null)).Content.ReadFromJsonAsync<TwoFactorSetupResponse>();
        var kod = new Totp(Base32Encoding.ToBytes(kurulum!.Secret)).ComputeTotp();
        var onay = await (await http.PostAsJsonAsync("https://server.example/api/2fa/confirm", new TwoFactorConfirmRequest { Code = kod })).Content.ReadFromJsonAsync<TwoFactorConfirmResponse>();
        Assert.True(onay!.Ok, onay.Error);
        return kurulum.Secret;
    });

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
