using System.Net.WebSockets;

namespace RentaZa.Core.Wire;

/// <summary>Hub WebSocket'ini açar; bağlantı <see cref="DnsCozucu"/> üzerinden kurulur.</summary>
public static class SoketKurucu
{
    /// <summary>
    /// allowInsecureTls çağıranlar için durur; TLS doğrulaması hiçbir durumda kapatılmaz.
    /// </summary>
    public static async Task<WebSocket> BaglanAsync(string url, bool allowInsecureTls, CancellationToken ct = default)
    {
        var ws = new ClientWebSocket();
        // Yükseltilen bağlantı havuzdan ayrılıp sokete geçer; işleyici bağlandıktan sonra bırakılabilir.
        using var invoker = new HttpMessageInvoker(DnsCozucu.UretHandler());
        try
        {
            await ws.ConnectAsync(new Uri(url), invoker, ct).ConfigureAwait(false);
            return ws;
        }
        catch
        {
            ws.Dispose();
            throw;
        }
    }
}
