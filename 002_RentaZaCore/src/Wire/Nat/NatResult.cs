namespace RentaZa.Core.Wire.Nat;

/// <summary>Toplanan UDP adayları ("ip:port") ve NAT profili.</summary>
public sealed record NatResult(string[] Adresler, string NatTipi, NatEsleme Esleme, NatSuzme Suzme, int PortAdimi, string Ozet);
