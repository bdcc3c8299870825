namespace RentaZa.Core.Protocol;

/// <summary>Üyenin kayıtlı cihaz/grup ağacı (GET/POST /connections).</summary>
public sealed record ConnectionsData
{
    public List<ConnGroup> Groups { get; init; } = new();
    /// <summary>TreeCodec.ListeCoz ile Groups gibi okunur, bu yüzden aynı türdedir.</summary>
    public List<ConnGroup> Devices { get; init; } = new();
}

public sealed record ConnGroup
{
    public string Id { get; init; } = "";
    public string? Name { get; init; }
    public List<ConnItem> Items { get; init; } = new();
}

public sealed record ConnItem
{
    public string Id { get; init; } = "";
    public string DeviceId { get; init; } = "";
    public string Label { get; init; } = "";
}
