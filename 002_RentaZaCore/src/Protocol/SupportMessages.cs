namespace RentaZa.Core.Protocol;

/// <summary>GET /support/messages?device=&amp;after= yanıtı: Id'si after'dan büyük mesajlar.</summary>
public sealed record SupportMessagesResponse
{
    public List<TicketMessageDto> Mesajlar { get; init; } = new();
}

/// <summary>POST /support/send gövdesi.</summary>
public sealed record SupportSendRequest
{
    public string DeviceId { get; init; } = "";
    public string Metin { get; init; } = "";
    public string Ad { get; init; } = "";
    public string? Email { get; init; }
}
