using System.Collections.Concurrent;
using System.Net;

namespace RentaZa.Core.Wire.Nat;

/// <summary>
/// Cihaz başına WAN geçmişi (süreç belleğinde): görülen genel IP'ler, son genel UDP adayları ve son
/// kanıtlanmış uç. Bir cihazın birden çok WAN hattı varsa, bir hattaki aday portu öteki hattın
/// IP'siyle de denenir ("kardeş" adaylar).
/// </summary>
public static class P2pWanHafiza
{
    private sealed class Kayit
    {
        public readonly HashSet<string> Ipler = new();
        public string[] Adaylar = [];
        public string? Kanitli;
    }

    private static readonly ConcurrentDictionary<string, Kayit> _cihazlar = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Hub'ın bildirdiği genel IP'yi cihazın IP'lerine ekler.</summary>
    public static void TekilIpGozlemle(string cihazId, string? genelIp)
    {
        if (!IPAddress.TryParse(genelIp, out var ip) || !GenelMi(ip)) return;
        var k = _cihazlar.GetOrAdd(cihazId, _ => new Kayit());
        lock (k) k.Ipler.Add(ip.ToString());
    }

    /// <summary>Önceki oturumlardan kalan genel adaylar ve son kanıtlanmış uç.</summary>
    public static string[] BaslangicAdaylariAl(string cihazId, out string? sonKanitli)
    {
        sonKanitli = null;
        if (!_cihazlar.TryGetValue(cihazId, out var k)) return [];
        lock (k)
        {
            sonKanitli = k.Kanitli;
            return k.Kanitli is null ? k.Adaylar.ToArray() : k.Adaylar.Append(k.Kanitli).Distinct().ToArray();
        }
    }

    /// <summary>Karşının genel adaylarını kaydeder; bilinen öteki IP'lerle aynı portlu kardeş adayları döner.</summary>
    public static IEnumerable<string> AdaylariGozlemle(string? cihazId, string[] uclar)
    {
        if (string.IsNullOrEmpty(cihazId)) return [];
        var genel = uclar.Where(u => IPEndPoint.TryParse(u, out var ep) && ep.Port != 0 && GenelMi(ep.Address)).ToArray();
        if (genel.Length == 0) return [];
        var k = _cihazlar.GetOrAdd(cihazId, _ => new Kayit());
        lock (k)
        {
            foreach (var u in genel) k.Ipler.Add(IPEndPoint.Parse(u).Address.ToString());
            k.Adaylar = genel;
            return genel.Select(IPEndPoint.Parse)
                .SelectMany(ep => k.Ipler.Where(ip => ip != ep.Address.ToString()).Select(ip => $"{ip}:{ep.Port}"))
                .Except(uclar)
                .Distinct()
                .ToArray();
        }
    }

    /// <summary>Kanıtlanan UDP ucunu cihazın son kanıtlı ucu olarak saklar.</summary>
    public static void KanitliKaydet(string cihazId, IPEndPoint? uc)
    {
        if (uc is null) return;
        var k = _cihazlar.GetOrAdd(cihazId, _ => new Kayit());
        lock (k)
        {
            k.Kanitli = uc.ToString();
            if (GenelMi(uc.Address)) k.Ipler.Add(uc.Address.ToString());
        }
    }

    private static bool GenelMi(IPAddress ip) => !IPAddress.IsLoopback(ip) && !LanTcpAday.OzelAdayMi(ip.ToString());
}
