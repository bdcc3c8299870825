/*
 * Carries a public key string, empty by default, plus an optional Kdf value.
 */
namespace RentaZa.Core.Protocol;

public sealed record KeyExchangeMessage
{
    public string PublicKey { get; init; } = "";
    public string? Kdf { get; init; }
}
