/*
 * Immutable, init-only records for login replies and the authenticator-code login request. Most
 * non-nullable strings default to empty, while optional ones such as Telefon stay null when unset.
 */
using System.Text.Json.Serialization;

namespace RentaZa.Core.Protocol;

/// <summary>Auth-Antwort. Entweder vollstaendig (Token gesetzt) oder mit 2FA-Challenge.</summary>
public sealed record AuthResponse
{
    public bool Ok { get; init; }
    public string? Error { get; init; }
    public string? Token { get; init; }
    /// <summary>
    /// Email, Ad and Soyad default to empty rather than null, unlike Telefon, Challenge and
    /// Username.
    /// </summary>
    public string Email { get; init; } = "";
    public string Ad { get; init; } = "";
    public string Soyad { get; init; } = "";
    public string? Telefon { get; init; }
    public bool RequiresTwoFactor { get; init; }
    public string? Challenge { get; init; }
    public bool EmailVerified { get; init; }
    public bool IsSubUser { get; init; }
    public string? Username { get; init; }
    public bool OwnList { get; init; }
}

/// <summary>Login mit Authenticator-Code.</summary>
public sealed record TwoFactorLoginRequest
{
    public string Challenge { get; init; } = "";
    public string Code { get; init; } = "";
}
