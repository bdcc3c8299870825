namespace RentaZa.Core.Protocol;

public sealed record FileListRequestMessage
{
    /// <summary>null veya "" = sürücü listesi.</summary>
    public string? Path { get; init; }
}

public sealed record FileListResponseMessage
{
    public bool Ok { get; init; }
    public string? Error { get; init; }
    public string? Path { get; init; }
    public List<FileEntry> Entries { get; init; } = new();
}

public sealed record FileEntry
{
    public string Name { get; init; } = "";
    public string FullPath { get; init; } = "";
    public bool IsDirectory { get; init; }
    public bool IsDrive { get; init; }
    public long Size { get; init; }
    /// <summary>ISO 8601 metni.</summary>
    public string? ModifiedUtc { get; init; }
}

public sealed record FileOpRequestMessage
{
    public string OpId { get; init; } = "";
    /// <summary>"mkdir", "rename" veya "delete".</summary>
    public string Op { get; init; } = "";
    public string Path { get; init; } = "";
    public string NewName { get; init; } = "";
}

public sealed record FileOpResponseMessage
{
    public string OpId { get; init; } = "";
    public bool Ok { get; init; }
    /// <summary>"io", "exists" veya "badname".</summary>
    public string? Error { get; init; }
    public string? Detail { get; init; }
}

public sealed record FileDownloadRequestMessage
{
    public string TransferId { get; init; } = "";
    public string RemotePath { get; init; } = "";
    /// <summary>Kullanıcı yereldeki aynı adlı dosyanın üzerine yazmayı seçti; ajan bunu FileUploadStart.Overwrite'a koyar.</summary>
    public bool Overwrite { get; init; }
}

/// <summary>
/// Bir aktarımın başı. Aynı TransferId ile yeniden gönderilirse alıcı FileAck.Offset ile
/// kaldığı yeri bildirir.
/// </summary>
public sealed record FileUploadStartMessage
{
    public string TransferId { get; init; } = "";
    public string FileName { get; init; } = "";
    public long Size { get; init; }
    public string TargetPath { get; init; } = "";
    public bool Overwrite { get; init; }
}

public sealed record FileCompleteMessage
{
    public string TransferId { get; init; } = "";
}

public sealed record FileErrorMessage
{
    public string TransferId { get; init; } = "";
    public string? Error { get; init; }
}

/// <summary>Alıcının yazdığı bayt sayısı (devam noktası).</summary>
public sealed record FileAckMessage
{
    public string TransferId { get; init; } = "";
    public long Offset { get; init; }
}

public sealed record FileResultMessage
{
    public string TransferId { get; init; } = "";
    public bool Ok { get; init; }
    /// <summary>Hedef dosya varsa ve üzerine yazılmayacaksa "__EXISTS__".</summary>
    public string? Error { get; init; }
}

public sealed record FileCancelMessage
{
    public string TransferId { get; init; } = "";
}

public sealed record FilePauseMessage
{
    public string TransferId { get; init; } = "";
    public bool Paused { get; init; }
}
