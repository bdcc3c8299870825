namespace RentaZa.Core.Protocol;

public sealed record NatCandidatesMessage
{
    public string[] Endpoints { get; init; } = [];
    public string NatType { get; init; } = "";
    public string? Mapping { get; init; }
    public string? Filtering { get; init; }
    public int PortStep { get; init; }
}
