using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Builder;
using RentaZa.Client;
using RentaZa.Core.Protocol;
using RentaZaSunucu;
using Xunit;

namespace RentaZa.Hub.Tests;

/// <summary>
/// The stand-in hosted in this process on a free loopback port; RENTAZA_SUNUCU sends
/// hub.example there. .NET reads SSL_CERT_FILE from the native environment at the first TLS of the
/// process, so it is set through libc before the stand-in starts. One for the whole assembly:
/// RENTAZA_SUNUCU is process-wide, so two stand-ins would point each other's tests astray.
/// </summary>
[CollectionDefinition(nameof(HubSunucusu))]
public sealed class HubKoleksiyonu : ICollectionFixture<HubSunucusu> { }

public sealed partial class HubSunucusu : IAsyncLifetime
{
    [LibraryImport("libc", StringMarshalling = StringMarshalling.Utf8)]
    private static partial int setenv(string ad, string deger, int ustuneYaz);

    private WebApplication? _app;

    public async Task InitializeAsync()
    {
        // A folder of its own: the Agent tests host this too, maybe at the same time.
        var pem = Path.Combine(Directory.CreateTempSubdirectory("rentaza-hub-").FullName, "stub.pem");
        setenv("SSL_CERT_FILE", pem, 1);
        _app = Sunucu.Olustur(0, pem, null);
        await _app.StartAsync();
        Environment.SetEnvironmentVariable("RENTAZA_SUNUCU", $"127.0.0.1:{new Uri(_app.Urls.First()).Port}");
    }

    /// <summary>
    /// Waits until the hub lists the agent online for this console: a connect before the hub has
    /// the agent's Hello comes back "offline".
    /// </summary>
    public static async Task CevrimiciBekleAsync(KonsolMotor konsol, string deviceId)
    {
        for (int i = 0; ; i++)
        {
            var liste = new TaskCompletionSource<IReadOnlyList<DeviceInfo>>();
            void Al(IReadOnlyList<DeviceInfo> l) => liste.TrySetResult(l);
            konsol.DeviceListReceived += Al;
            try
            {
                await konsol.RequestDeviceListAsync();
                if ((await liste.Task.WaitAsync(TimeSpan.FromSeconds(10))).Any(d => d.DeviceId == deviceId && d.Online)) return;
            }
            finally { konsol.DeviceListReceived -= Al; }
            Assert.True(i < 100, "Ajan hub'da görünmedi.");
            await Task.Delay(100);
        }
    }

    public async Task DisposeAsync()
    {
        await _app!.StopAsync();
        await _app.DisposeAsync();
    }
}
