using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace RentaZa.Core.Wire.Nat;

/// <summary>LAN TCP doğrudan hat adayları: özel IPv4 adresleri, ajanın TCP dinleme portuyla.</summary>
public static class LanTcpAday
{
    /// <summary>
    /// Uç listesinden özel IPv4 adreslerini "ip:varsayilanPort" olarak (tekrarsız) toplar. Uçlardaki
    /// port (ör. NAT adaylarının UDP portu) TCP için geçersizdir, atılır.
    /// </summary>
    public static IEnumerable<string> Topla(IEnumerable<string?> uclar, int varsayilanPort)
        => uclar.Select(Adres)
            .Where(ip => ip is not null && ip.AddressFamily == AddressFamily.InterNetwork && OzelMi(ip))
            .Select(ip => $"{ip}:{varsayilanPort}")
            .Distinct();

    /// <summary>"ip" ya da "ip:port" özel bir IPv4 adresi mi (10/8, 172.16/12, 192.168/16, 169.254/16).</summary>
    public static bool OzelAdayMi(string uc) => Adres(uc) is { } ip && OzelMi(ip);

    /// <summary>Hedefle aynı alt ağda adresi olan, çalışan yerel arayüzler.</summary>
    public static IReadOnlyList<YerelArayuzYolu> CakisanAltAgArayuzleri(IPAddress hedef)
    {
        if (hedef.AddressFamily != AddressFamily.InterNetwork) return [];
        uint h = Sayi(hedef);
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                .Where(a => { uint m = a.PrefixLength == 0 ? 0 : uint.MaxValue << (32 - a.PrefixLength); return (Sayi(a.Address) & m) == (h & m); })
                .Select(a => new YerelArayuzYolu(n.Name, a.Address)))
            .ToList();
    }

    /// <summary>TCP bağlantısı; arayüz verildiyse soket önce o arayüzün adresine bağlanır.</summary>
    public static async Task<TcpClient> BaglanTcpAsync(string host, int port, YerelArayuzYolu? arayuz, CancellationToken ct)
    {
        var tcp = new TcpClient(AddressFamily.InterNetwork) { NoDelay = true };
        try
        {
            if (arayuz is not null) tcp.Client.Bind(new IPEndPoint(arayuz.Adres, 0));
            await tcp.ConnectAsync(host, port, ct).ConfigureAwait(false);
            return tcp;
        }
        catch
        {
            tcp.Dispose();
            throw;
        }
    }

    private static IPAddress? Adres(string? uc)
        => string.IsNullOrWhiteSpace(uc) ? null
         : IPAddress.TryParse(uc, out var ip) ? ip
         : IPEndPoint.TryParse(uc, out var ep) ? ep.Address : null;

    private static bool OzelMi(IPAddress ip)
    {
        var b = ip.GetAddressBytes();
        return b.Length == 4 && (b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                                 || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254));
    }

    private static uint Sayi(IPAddress ip) => System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(ip.GetAddressBytes());
}
