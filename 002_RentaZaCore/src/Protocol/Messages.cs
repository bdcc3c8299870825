/*
 * Immutable records carry the fields of the protocol's messages: device presence, a connect
 * request and its result, the incoming request a target sees, its accept or refusal, session
 * closure and remaining trial time. Every property is init-only, so a message cannot change once
 * built. Non-nullable strings default to an empty string rather than null, and nullable members
 * mark optional data such as Srp values, relay cookies and retry hints.
 */
using System.Text.Json;

namespace RentaZa.Core.Protocol;

public sealed record DevicePresenceMessage
{
    public string DeviceId { get; init; } = "";
    public bool Online { get; init; }
    /// <summary>
    /// Held as text rather than a DateTime, so its format is whatever the sender writes.
    /// </summary>
    public string LastSeenUtc { get; init; } = "";
}

public sealed record ConnectRequestMessage
{
    public string TargetDeviceId { get; init; } = "";
    public string Password { get; init; } = "";
    public string? SrpA { get; init; }
}

public sealed record ConnectResultMessage
{
    public bool Ok { get; init; }
    public string SessionId { get; init; } = "";
    public string TargetDeviceId { get; init; } = "";
    public string? Reason { get; init; }
    /// <summary>
    /// Nullable, so null means no retry delay was given, which is distinct from zero.
    /// </summary>
    public int? RetryAfterSeconds { get; init; }
    /// <summary>
    /// Nullable, so a null means the result carries no direct endpoint, unlike SessionId and
    /// TargetDeviceId, which default to an empty string.
    /// </summary>
    public string? DirectEndpoint { get; init; }
    /// <summary>
    /// A null array is distinct from an empty one here.
    /// </summary>
    public string[]? DirectEndpoints { get; init; }
    public string? SrpM2 { get; init; }
    public string? UdpRelayCookie { get; init; }
    public string? PeerPublicIp { get; init; }
}

public sealed record IncomingConnectMessage
{
    public string SessionId { get; init; } = "";
    public string FromName { get; init; } = "";
    public string Password { get; init; } = "";
    public string? SrpA { get; init; }
    public bool Unattended { get; init; }
    public string? UdpRelayCookie { get; init; }
    public string? PeerPublicIp { get; init; }
}

public sealed record ConnectAcceptMessage
{
    public string SessionId { get; init; } = "";
    public bool Accepted { get; init; }
    public string? Reason { get; init; }
    public string? SrpM2 { get; init; }
}

public sealed record SessionClosedMessage
{
    public string SessionId { get; init; } = "";
    public string? Reason { get; init; }
}

public sealed record TrialStatusMessage
{
    public string SessionId { get; init; } = "";
    /// <summary>
    /// A signed long, and nothing here keeps it from going negative.
    /// </summary>
    public long RemainingSeconds { get; init; }
}
