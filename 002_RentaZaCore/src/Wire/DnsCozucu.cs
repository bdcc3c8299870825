using System.Net;
using System.Net.Sockets;

namespace RentaZa.Core.Wire;

/// <summary>
/// Paylaşılan HttpClient'ların ve hub soketinin bağlantı kurucusu. RENTAZA_SUNUCU=host:port
/// ayarlıysa her ad o uca bağlanır; TLS yine asıl ad üzerinden doğrulanır. Ayarsızsa adlar
/// olağan yoldan çözülür.
/// </summary>
public static class DnsCozucu
{
    public static HttpClient UretHttpClient(TimeSpan timeout) => new(UretHandler()) { Timeout = timeout };

    /// <summary>RENTAZA_SUNUCU, işleyici üretilirken okunur.</summary>
    internal static SocketsHttpHandler UretHandler()
    {
        var h = new SocketsHttpHandler();
        var ayar = Environment.GetEnvironmentVariable("RENTAZA_SUNUCU");
        if (!string.IsNullOrWhiteSpace(ayar))
        {
            int i = ayar.LastIndexOf(':');
            var uc = new DnsEndPoint(ayar[..i].Trim('[', ']'), int.Parse(ayar[(i + 1)..]));
            h.ConnectCallback = (_, ct) => BaglanAsync(uc, ct);
        }
        return h;
    }

    private static async ValueTask<Stream> BaglanAsync(DnsEndPoint uc, CancellationToken ct)
    {
        var soket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            await soket.ConnectAsync(uc, ct).ConfigureAwait(false);
            return new NetworkStream(soket, ownsSocket: true);
        }
        catch
        {
            soket.Dispose();
            throw;
        }
    }
}
