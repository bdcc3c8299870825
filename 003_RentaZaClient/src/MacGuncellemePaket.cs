namespace RentaZa.Client;

/// <summary>Bir mimarinin güncelleme paketi: zip adresi ve SHA-256 özeti (onaltılık).</summary>
public sealed record MacGuncellemePaket
{
    public string Url { get; init; } = "";
    public string Sha256 { get; init; } = "";
}
