namespace RentaZa.Core.Protocol;

/// <summary>Ajanın ekran bilgisi; oturum başında ve ekran değişince gönderilir.</summary>
public sealed record ScreenInfoMessage
{
    public int Width { get; init; }
    public int Height { get; init; }
    public List<MonitorInfo> Monitors { get; init; } = new();
    /// <summary>"h264" veya "jpeg".</summary>
    public string Codec { get; init; } = "";
    /// <summary>Ajan Unicode karakter girişini (KeyEventMessage.Char) destekliyorsa true.</summary>
    public bool KarakterGirisi { get; init; }
    public string Platform { get; init; } = "";
}

/// <summary>Bir fiziksel ekran; Name platformlarda "Ekran N" olarak tutarlı kalır.</summary>
public sealed record MonitorInfo
{
    public int Index { get; init; }
    public int X { get; init; }
    public int Y { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public bool Primary { get; init; }
    public string Name { get; init; } = "";
}

public sealed record CursorShapeMessage
{
    public int Cursor { get; init; }
    public bool IcerikKaydirir { get; init; }
}
