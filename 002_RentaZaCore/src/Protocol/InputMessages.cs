using System.Text.Json;
using System.Text.Json.Serialization;

namespace RentaZa.Core.Protocol;

public sealed record DragSourceResultMessage
{
    public int ReqId { get; init; }
    /// <summary>
    /// Announce is likewise null until set, so readers must not assume a drag result always carries
    /// one.
    /// </summary>
    public ClipboardAnnounceMessage Announce { get; init; } = default!;
}

public sealed record FreezeInputMessage
{
    public bool On { get; init; }
}

public sealed record SetTargetSizeMessage
{
    public int MaxDim { get; init; }
}

public sealed record NoticeMessage
{
    public string Kind { get; init; } = "";
    public string Text { get; init; } = "";
    public string Arg { get; init; } = "";
    /// <summary>
    /// On starts true, so a notice built without setting it reads as switched on.
    /// </summary>
    public bool On { get; init; } = true;
}

public sealed record MouseButtonMessage
{
    public int Nx { get; init; }
    public int Ny { get; init; }
    public MouseButtonKind Button { get; init; }
    public bool Down { get; init; }
}

public sealed record MouseWheelMessage
{
    public int Delta { get; init; }
}

public sealed record KeyEventMessage
{
    /// <summary>Windows virtual-key code.</summary>
    public int VirtualKey { get; init; }
    public bool Down { get; init; }
    public bool Extended { get; init; }
    public int? Locks { get; init; }
    public int? Char { get; init; }
}

public sealed record ClipboardAnnounceMessage
{
    public string ClipId { get; init; } = "";
    /// <summary>
    /// Seq is nullable so an announce may carry no sequence number at all.
    /// </summary>
    public long? Seq { get; init; }
    public string Kind { get; init; } = "text";
    /// <summary>
    /// default! suppresses the nullable warning only; an announce built without setting Text holds
    /// null, unlike ClipId and Kind.
    /// </summary>
    public string Text { get; init; } = default!;
    public long DataSize { get; init; }
    /// <summary>
    /// Files starts as an empty list, never null.
    /// </summary>
    public List<ClipFileEntry> Files { get; init; } = new();
}
