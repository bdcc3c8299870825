using System.Net;

namespace RentaZa.Core.Wire.Nat;

/// <summary>Bağlantının çıkacağı yerel arayüz: adı ve o arayüzdeki IPv4 adresi.</summary>
public sealed record YerelArayuzYolu(string Ad, IPAddress Adres)
{
    public override string ToString() => $"{Ad} {Adres}";
}
