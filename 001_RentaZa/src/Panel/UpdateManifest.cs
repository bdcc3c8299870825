namespace RentaZa.Panel;

/// <summary>
/// Güncelleme bilgisi: sürüm, indirme adresi, SHA-256 özeti, zorunluluk ve notlar.
/// </summary>
public sealed record UpdateManifest
{
    /// <summary>
    /// Strings default to empty and Mandatory to false when a field is absent.
    /// </summary>
    public string Version { get; init; } = "";
    public string Url { get; init; } = "";
    public string Sha256 { get; init; } = "";
    public bool Mandatory { get; init; }
    public string Notes { get; init; } = "";
}
