namespace RentaZa.Core.Protocol;

/// <summary>
/// Manager → Server lisans aktivasyonu. Key (ör. "XXXXXXXXXXXXXXXXXXXXXXXXXXXXX") gönderilir;
/// Server License tablosunda arar; bulursa DeviceId ile aktifleştirir.
/// </summary>
public sealed record LicenseActivateRequest
{
    public string DeviceId { get; init; } = "";
    public string Anahtar { get; init; } = "";
}

/// <summary>
/// Manager → Server (VPS) e-posta kayıt isteği.
///
/// Sunucu IP-bazlı günlük sınır uygular (5 yeni e-posta kaydı / IP / gün) — kötüye kullanım önlemi.
/// Şifre bcrypt ile (workfactor 12) hashlenir; sunucu plain-text şifreyi DB'ye YAZMAZ.
/// </summary>
public sealed record RegisterRequest
{
    public string Email { get; init; } = "";
    public string Ad { get; init; } = "";
    public string Soyad { get; init; } = "";
    /// <summary>
    /// This is the only optional field here. The others default to empty strings, so an absent
    /// value is "" rather than null.
    /// </summary>
    public string? Telefon { get; init; }
    /// <summary>Plain text — sunucu bcrypt ile hashler (workfactor 12).</summary>
    public string Password { get; init; } = "";
}

/// <summary>
/// Manager → Server e-posta + şifre girişi. Başarılıysa cevap LicenseStatusResponse-benzeri
/// status payload'ı döner (Tur, KullanilanSaniye vb.) — UI status bar bu veriyle güncellenir.
/// </summary>
public sealed record LoginRequest
{
    public string Email { get; init; } = "";
    /// <summary>
    /// A record's ToString prints every public property, including this password, so do not log the
    /// whole request.
    /// </summary>
    public string Password { get; init; } = "";
}

/// <summary>
/// Şifre değiştirme isteği. Oturum açık + Bearer token varken yollanır. Server eski
/// şifreyi BCrypt ile doğrular; geçerliyse yeni hash'i kullanıcının PasswordHash'ine
/// yazar ve cihaz refresh_token'larını siler (eski oturum mirası geçersiz kalır).
/// </summary>
public sealed record ChangePasswordRequest
{
    /// <summary>
    /// As in LoginRequest, both passwords appear in the record's ToString, so keep the instance out
    /// of logs.
    /// </summary>
    public string OldPassword { get; init; } = "";
    public string NewPassword { get; init; } = "";
}
