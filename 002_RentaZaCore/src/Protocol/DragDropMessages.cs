namespace RentaZa.Core.Protocol;

public sealed record DropTargetQueryMessage
{
    public int ReqId { get; init; }
    public int Nx { get; init; }
    public int Ny { get; init; }
}

public sealed record DropTargetResultMessage
{
    /// <summary>0 = bekleyen herhangi bir sorgu.</summary>
    public int ReqId { get; init; }
    public string? Path { get; init; }
}

public sealed record SelectionQueryMessage
{
    public int Nx { get; init; }
    public int Ny { get; init; }
}

public sealed record SelectionResultMessage
{
    public List<SelectionEntry> Files { get; init; } = new();
}

public sealed record SelectionEntry
{
    public string Path { get; init; } = "";
    public string Name { get; init; } = "";
    public bool IsDirectory { get; init; }
    public long Size { get; init; }
}

public sealed record DragSourceQueryMessage
{
    public int ReqId { get; init; }
    public List<string> Paths { get; init; } = new();
}

/// <summary>
/// Uzak ekrana bırakılan dosyalar: TargetPath (DropTargetResult) klasörüne yazılır; içerik
/// ClipRequest ile ClipId/Index üzerinden çekilir.
/// </summary>
public sealed record DropFilesMessage
{
    public string ClipId { get; init; } = "";
    public string TargetPath { get; init; } = "";
    public List<ClipFileEntry> Files { get; init; } = new();
}

/// <summary>Duyurulan panodaki Index numaralı dosyanın [Offset, Offset+Length) aralığı istenir.</summary>
public sealed record ClipRequestMessage
{
    public string ClipId { get; init; } = "";
    public int Index { get; init; }
    public long Offset { get; init; }
    public int Length { get; init; }
}

public sealed record ClipFileEntry
{
    /// <summary>'\' ile birleştirilmiş göreli ad.</summary>
    public string Name { get; init; } = "";
    public bool IsDirectory { get; init; }
    public long Size { get; init; }
}
