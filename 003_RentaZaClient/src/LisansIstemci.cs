namespace RentaZa.Client;

/// <summary>
/// Lisans sunucusunun istemcisi (Panel'deki LicenseClient'ın karşılığı). Uygulamalar yalnızca üyelik
/// jetonunu verir: lisans isteklerinde Bearer olarak gidecek jeton budur.
/// </summary>
public sealed class LisansIstemci
{
    /// <summary>Oturum açmış üyenin jetonu; misafirde null.</summary>
    public string? UyeToken { get; set; }
}
