/*
 * Init-only records for two-factor setup, confirmation, status and disabling, and for account
 * deletion. Requests carry one or two strings; responses report an Ok flag with an optional Error,
 * or an Enabled status.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RentaZa.Core.Protocol;

public sealed record TwoFactorSetupResponse
{
    public bool Ok { get; init; }
    public string? Error { get; init; }
    public string Secret { get; init; } = "";
    public string OtpAuthUri { get; init; } = "";
}

public sealed record TwoFactorConfirmRequest
{
    public string Code { get; init; } = "";
}

public sealed record TwoFactorConfirmResponse
{
    public bool Ok { get; init; }
    public string? Error { get; init; }
    /// <summary>
    /// BackupCodes starts as an empty list, so it is empty rather than null when not set.
    /// </summary>
    public List<string> BackupCodes { get; init; } = new();
}

public sealed record DisableTwoFactorRequest
{
    public string Password { get; init; } = "";
}

public sealed record DeleteAccountRequest
{
    public string Password { get; init; } = "";
    /// <summary>
    /// TotpCode is optional, unlike Password, which defaults to empty.
    /// </summary>
    public string? TotpCode { get; init; }
}

public sealed record TwoFactorStatusResponse
{
    public bool Enabled { get; init; }
}
