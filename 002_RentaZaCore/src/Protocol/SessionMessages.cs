namespace RentaZa.Core.Protocol;

public sealed record MouseMoveMessage
{
    public int Nx { get; init; }
    public int Ny { get; init; }
}

public sealed record SelectMonitorMessage
{
    /// <summary>0 = ilk ekran; 255 = tüm ekranlar.</summary>
    public int Index { get; init; }
}

public sealed record SelectCodecMessage
{
    /// <summary>"h264" veya "jpeg".</summary>
    public string Codec { get; init; } = "";
}

public sealed record SelectQualityMessage
{
    public int Level { get; init; }
}

public sealed record SelectAudioMessage
{
    public bool On { get; init; }
}

public sealed record SelectMicMessage
{
    public bool On { get; init; }
}

public sealed record PrivacyScreenMessage
{
    public bool On { get; init; }
    public string? ByName { get; init; }
    public int Mode { get; init; }
}

public sealed record PrivacyResultMessage
{
    public bool Ok { get; init; }
    public string? Reason { get; init; }
}

public sealed record SysCommandMessage
{
    public string Command { get; init; } = "";
}

public sealed record ChatMessage
{
    public string From { get; init; } = "";
    public string Text { get; init; } = "";
}
