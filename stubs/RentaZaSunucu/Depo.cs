// Stand-in for the real servers: the in-memory store that takes the place of the membership,
// billing and support databases. Everything is lost when the process ends.
using System.Security.Cryptography;
using RentaZa.Core.Protocol;

namespace RentaZaSunucu;

/// <summary>One member account. Fields are read and written under the store's lock.</summary>
public sealed class Uye
{
    public required string Email;
    public string Ad = "", Soyad = "";
    public string? Telefon;
    public byte[] SifreTuz = [], SifreOzet = [];
    public bool EmailDogrulandi;
    /// <summary>Last e-mail code printed on the console; null once used.</summary>
    public string? DogrulamaKodu;
    public string? SifirlamaKodu;
    public DateTime SifirlamaBitis;
    /// <summary>Base32 TOTP secret once two-factor is on; the pending one between setup and confirm.</summary>
    public string? TotpSir, BekleyenTotpSir;
    public List<string> YedekKodlar = [];
    public bool Paket;
    public int? Koltuk;
    public DateTime? PaketBitis;
    /// <summary>The address book as last posted to /api/connections, replaced whole on each post.</summary>
    public ConnectionsData Baglantilar = new();
    public Dictionary<string, string> BaglantiSifreleri = [];
    /// <summary>
    /// Sub-users only: the owner's e-mail (null for a main account). A sub-user's Email is its user
    /// name, which it signs in with; it signs in only while Aktif.
    /// </summary>
    public string? Ust;
    public Guid Id = Guid.NewGuid();
    public bool Aktif = true, KendiListesi;
    /// <summary>What the owner granted this sub-user of its own tree.</summary>
    public List<Yetki> Yetkiler = [];
}

/// <summary>One grant: Tur "GRUP" (a whole group), "CIHAZ" (one device) or "HARIC" (a device left out of a granted group).</summary>
public sealed class Yetki
{
    public Guid Id = Guid.NewGuid();
    public required string Tur;
    public string? GrupId, CihazId;
}

public sealed class CihazKaydi
{
    public required string DeviceId, Sahip;
    public string Ad = "";
}

public sealed class Talep
{
    public required string Kod, TrackPass;
    public required TicketSummaryDto Ozet;
    public List<TicketMessageDto> Mesajlar = [];
}

public sealed class DestekMesaji
{
    public required TicketMessageDto Mesaj;
    public bool Okundu;
}

/// <summary>
/// The stand-in's whole state. Endpoints lock this object while they read or change it.
/// </summary>
public sealed class Depo
{
    public readonly Dictionary<string, Uye> Uyeler = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Session token to e-mail.</summary>
    public readonly Dictionary<string, string> Oturumlar = [];
    /// <summary>Two-factor login challenge to (e-mail, expiry).</summary>
    public readonly Dictionary<string, (string Email, DateTime Bitis)> Meydan = [];
    public readonly Dictionary<string, CihazKaydi> Cihazlar = [];
    public readonly List<Talep> Talepler = [];
    /// <summary>Live-support chat per device.</summary>
    public readonly Dictionary<string, List<DestekMesaji>> DestekSohbet = [];
    long _sonMesajId;

    /// <summary>
    /// Set by the hub once it runs: whether a device is connected now. Until then every device
    /// reads offline.
    /// </summary>
    public Func<string, bool>? Cevrimici { get; set; }

    /// <summary>
    /// Billing for tests: gives the account an active monthly package with <paramref name="koltuk"/>
    /// seats. No endpoint does this; false when there is no such account.
    /// </summary>
    public bool PaketVer(string email, int koltuk = 1)
    {
        lock (this)
        {
            if (!Uyeler.TryGetValue(email.Trim(), out var u)) return false;
            u.Paket = true;
            u.Koltuk = koltuk;
            u.PaketBitis = DateTime.UtcNow.AddDays(30);
            return true;
        }
    }

    /// <summary>The member a bearer token belongs to, or null.</summary>
    public Uye? TokenIle(string? token)
    {
        lock (this)
            return token != null && Oturumlar.TryGetValue(token, out var e) && Uyeler.TryGetValue(e, out var u) ? u : null;
    }

    public string OturumAc(Uye u)
    {
        var t = RastgeleMetin(32);
        Oturumlar[t] = u.Email;
        return t;
    }

    public long YeniMesajId() => ++_sonMesajId;

    /// <summary>Ends every session of the account. Call under the lock.</summary>
    public void OturumlariKapat(Uye u)
    {
        foreach (var t in Oturumlar.Where(o => o.Value == u.Email).Select(o => o.Key).ToList()) Oturumlar.Remove(t);
    }

    public IEnumerable<Uye> AltKullanicilar(Uye u) => Uyeler.Values.Where(x => x.Ust == u.Email);

    /// <summary>
    /// Removes the account with its sessions, pending two-factor logins, claimed devices (freeing
    /// their seats) and sub-users. Call under the lock.
    /// </summary>
    public void HesabiKaldir(Uye u)
    {
        foreach (var alt in AltKullanicilar(u).ToList()) HesabiKaldir(alt);
        OturumlariKapat(u);
        foreach (var m in Meydan.Where(x => x.Value.Email == u.Email).Select(x => x.Key).ToList()) Meydan.Remove(m);
        foreach (var id in Cihazlar.Values.Where(k => k.Sahip == u.Email).Select(k => k.DeviceId).ToList()) Cihazlar.Remove(id);
        Uyeler.Remove(u.Email);
    }

    public static void SifreAyarla(Uye u, string sifre)
    {
        u.SifreTuz = RandomNumberGenerator.GetBytes(16);
        u.SifreOzet = Ozet(sifre, u.SifreTuz);
    }

    public static bool SifreDogru(Uye u, string? sifre)
        => CryptographicOperations.FixedTimeEquals(Ozet(sifre ?? "", u.SifreTuz), u.SifreOzet);

    static byte[] Ozet(string sifre, byte[] tuz)
        => Rfc2898DeriveBytes.Pbkdf2(sifre, tuz, 100_000, HashAlgorithmName.SHA256, 32);

    public static string AltiHane() => RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");

    public static string RastgeleMetin(int bayt)
        => Convert.ToBase64String(RandomNumberGenerator.GetBytes(bayt)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
