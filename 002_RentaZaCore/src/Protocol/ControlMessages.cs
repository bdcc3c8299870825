namespace RentaZa.Core.Protocol;

/// <summary>Hub'a bağlanınca gönderilen ilk kontrol mesajı.</summary>
public sealed record HelloMessage
{
    public ClientRole Role { get; init; }
    public string DisplayName { get; init; } = "";
    public string DeviceId { get; init; } = "";
    public string OsVersion { get; init; } = "";
    public string Platform { get; init; } = "";
    public string AppVersion { get; init; } = "";
    public string? MemberToken { get; init; }
    public string? LicenseDeviceId { get; init; }
    /// <summary>Ajan SRP ile parola doğrulayabiliyorsa true.</summary>
    public bool SupportsSrp { get; init; }
}

/// <summary>Gövdesiz sinyaller (Ping, FrameAck, P2pAlive ...).</summary>
public sealed record EmptyMessage
{
}

public sealed record DeviceListRequest
{
    /// <summary>null = tüm cihazlar.</summary>
    public string? Query { get; init; }
}

public sealed record DeviceListMessage
{
    public List<DeviceInfo> Devices { get; init; } = new();
}

public sealed record DeviceInfo
{
    public string DeviceId { get; init; } = "";
    public string? DisplayName { get; init; }
    public bool Online { get; init; }
    public bool SupportsSrp { get; init; }
}

public sealed record WelcomeMessage
{
    public string? UdpRelayHost { get; init; }
    public int UdpRelayPort { get; init; }
}

public sealed record ErrorMessage
{
    public string? Code { get; init; }
    public string? Message { get; init; }
}

/// <summary>Oturumun o anki hattı: "Sunucu", "P2P (UDP)" veya "P2P (LAN)".</summary>
public sealed record HatDurumMessage
{
    public string SessionId { get; init; } = "";
    public string Hat { get; init; } = "";
}

/// <summary>Ajanın sahip olduğu her parola yuvası ("pin", "perm") için bir SRP sorusu.</summary>
public sealed record SrpChallengeMessage
{
    public string SessionId { get; init; } = "";
    public List<SrpSlot> Slots { get; init; } = new();
}

public sealed record SrpSlot
{
    public string SlotId { get; init; } = "";
    /// <summary>base64.</summary>
    public string Salt { get; init; } = "";
    /// <summary>base64 (SRP B).</summary>
    public string ServerB { get; init; } = "";
}

public sealed record SrpProofMessage
{
    public string SessionId { get; init; } = "";
    public List<SrpSlotProof> Proofs { get; init; } = new();
}

public sealed record SrpSlotProof
{
    public string SlotId { get; init; } = "";
    /// <summary>base64 (SRP M1).</summary>
    public string ClientM1 { get; init; } = "";
}
