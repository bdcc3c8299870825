namespace RentaZa.Client;

/// <summary>Mac güncelleme bildirimi (manifest.json): sürüm ve mimari başına paket.</summary>
public sealed record MacGuncellemeManifest
{
    public string Version { get; init; } = "";
    public MacGuncellemePaket? Arm64 { get; init; }
    public MacGuncellemePaket? X64 { get; init; }
}
