using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using RentaZa.Core.Protocol;
using RentaZa.Core.Wire;
using Xunit;

namespace RentaZa.Core.Tests;

/// <summary>
/// RENTAZA_SUNUCU ile her ad yerel uca gider, TLS asıl adı doğrular. .NET kök deposunu
/// SSL_CERT_FILE'dan süreçteki ilk TLS'te bir kez okur ve değişkeni yerel getenv ile alır;
/// bu yüzden sertifika derleme yüklenirken (hiçbir TLS'ten önce) üretilir ve SSL_CERT_FILE
/// libc setenv ile konur (Environment.SetEnvironmentVariable yerel ortama ulaşmaz).
/// </summary>
public partial class YonlendirmeTests
{
    private static X509Certificate2 _sertifika = null!;

    [LibraryImport("libc", StringMarshalling = StringMarshalling.Utf8)]
    private static partial int setenv(string ad, string deger, int ustuneYaz);

#pragma warning disable CA2255
    [ModuleInitializer]
#pragma warning restore CA2255
    internal static void SertifikaHazirla()
    {
        using var anahtar = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var istek = new CertificateRequest("CN=server.example", anahtar, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("server.example");
        san.AddDnsName("hub.example");
        istek.CertificateExtensions.Add(san.Build());
        istek.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        _sertifika = istek.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var yol = Path.Combine(Path.GetTempPath(), $"rentaza-core-tests-{Environment.ProcessId}.pem");
        File.WriteAllText(yol, _sertifika.ExportCertificatePem());
        setenv("SSL_CERT_FILE", yol, 1);
    }

    [Fact]
    public async Task DnsCozucu_HttpClient_RENTAZA_SUNUCU_ile_yerel_HTTPS_sunucusuna_ulasir()
    {
        var dinle = new TcpListener(IPAddress.Loopback, 0);
        dinle.Start();
        try
        {
            var sunucu = Task.Run(async () =>
            {
                // İlk bağlantı sertifikada olmayan adla gelir; istemci el sıkışmayı keser.
                for (int i = 0; ; i++)
                {
                    using var tcp = await dinle.AcceptTcpClientAsync();
                    await using var ssl = new SslStream(tcp.GetStream());
                    try
                    {
                        await ssl.AuthenticateAsServerAsync(_sertifika);
                        var baslik = await BaslikOku(ssl);
                        if (baslik.Length == 0) continue;
                        await ssl.WriteAsync("HTTP/1.1 200 OK\r\nContent-Length: 4\r\nConnection: close\r\n\r\npong"u8.ToArray());
                        return baslik;
                    }
                    catch when (i == 0) { }
                }
            });
            HttpClient http;
            Environment.SetEnvironmentVariable("RENTAZA_SUNUCU", $"127.0.0.1:{((IPEndPoint)dinle.LocalEndpoint).Port}");
            try { http = DnsCozucu.UretHttpClient(TimeSpan.FromSeconds(10)); }
            finally { Environment.SetEnvironmentVariable("RENTAZA_SUNUCU", null); }

            using (http)
            {
                await Assert.ThrowsAsync<HttpRequestException>(() => http.GetStringAsync("https://baska.example/"));
                Assert.Equal("pong", await http.GetStringAsync("https://server.example/api/ping"));
            }
            var istek = await sunucu;
            Assert.StartsWith("GET /api/ping HTTP/1.1", istek);
            Assert.Contains("Host: server.example", istek);
        }
        finally { dinle.Stop(); }
    }

    [Fact]
    public async Task SoketKurucu_hub_soketini_acar_RentaZaConnection_cerceve_tasir()
    {
        var dinle = new TcpListener(IPAddress.Loopback, 0);
        dinle.Start();
        try
        {
            using var sure = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var buyuk = new byte[100_000];
            Random.Shared.NextBytes(buyuk);
            var sid = Guid.NewGuid();
            var sunucu = Task.Run(async () =>
            {
                using var tcp = await dinle.AcceptTcpClientAsync();
                var ssl = new SslStream(tcp.GetStream());
                await ssl.AuthenticateAsServerAsync(_sertifika);
                var baslik = await BaslikOku(ssl);
                var anahtar = baslik.Split("\r\n").First(s => s.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase))[18..].Trim();
                var kabul = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(anahtar + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                await ssl.WriteAsync(Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {kabul}\r\n\r\n"));
                await using var hub = new RentaZaConnection(WebSocket.CreateFromStream(ssl, true, null, TimeSpan.Zero));
                var gelen = (await hub.ReceiveFrameAsync(sure.Token))!.Value;
                await hub.SendPeerRawAsync(sid, buyuk, sure.Token);
                return gelen;
            });

            Environment.SetEnvironmentVariable("RENTAZA_SUNUCU", $"127.0.0.1:{((IPEndPoint)dinle.LocalEndpoint).Port}");
            Task<WebSocket> baglan;
            try { baglan = SoketKurucu.BaglanAsync("wss://hub.example/ws", false, sure.Token); }
            finally { Environment.SetEnvironmentVariable("RENTAZA_SUNUCU", null); }
            await using var konsol = new RentaZaConnection(await baglan);
            Assert.Equal(WebSocketState.Open, konsol.State);

            await konsol.SendControlAsync(ControlType.SessionClosed, new SessionClosedMessage { SessionId = sid.ToString(), Reason = "user-closed" }, sure.Token);
            var kontrol = await sunucu;
            Assert.Equal((Channel.Control, Guid.Empty), (kontrol.Channel, kontrol.SessionId));
            Assert.Equal(sid.ToString(), Codec.DecodeControl<SessionClosedMessage>(kontrol.Payload).SessionId);

            var es = (await konsol.ReceiveFrameAsync(sure.Token))!.Value;
            Assert.Equal((Channel.Peer, sid), (es.Channel, es.SessionId));
            Assert.Equal(buyuk, es.Payload.ToArray());
            Assert.Null(await konsol.ReceiveFrameAsync(sure.Token));
        }
        finally { dinle.Stop(); }
    }

    private static async Task<string> BaslikOku(Stream akis)
    {
        var sb = new StringBuilder();
        var b = new byte[1];
        while (!sb.ToString().EndsWith("\r\n\r\n") && await akis.ReadAsync(b) == 1) sb.Append((char)b[0]);
        return sb.ToString();
    }
}
