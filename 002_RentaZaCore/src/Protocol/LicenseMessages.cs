namespace RentaZa.Core.Protocol;

/// <summary>
/// Manager → Server lisans durum sorgulama yanıtı. Hızlı UI gösterimi için.
/// </summary>
public sealed record LicenseStatusResponse
{
    /// <summary>
    /// Defaults to true, so a response built without setting Ok reads as success; error paths must
    /// set it to false.
    /// </summary>
    public bool Ok { get; init; } = true;
    /// <summary>"DENEME" veya "TAM".</summary>
    public string Tur { get; init; } = "DENEME";
    /// <summary>
    /// Compare with KotaSaniye only when that is not -1, which marks an unlimited full license.
    /// </summary>
    public long KullanilanSaniye { get; init; }
    /// <summary>-1 = TAM lisans (sınırsız).</summary>
    public long KotaSaniye { get; init; }
    /// <summary>-1 = TAM lisans (sınırsız).</summary>
    public long KalanSaniye { get; init; }
    public DateTime? BitisUtc { get; init; }
    public bool Aktif { get; init; }
    public string? Mesaj { get; init; }
}

/// <summary>
/// Manager açılışta ve her 60 saniyede — aktif bağlantı için geçen süreyi gönderir.
/// Server tam lisansta uyarı TETIKLEMEZ (sıklığı düşürür); deneme lisansında
/// kota kontrolü yapıp gerekirse LicenseExpiredEvent yollar.
/// </summary>
public sealed record LicenseHeartbeatRequest
{
    public string DeviceId { get; init; } = "";
    public int Saniye { get; init; }
}
