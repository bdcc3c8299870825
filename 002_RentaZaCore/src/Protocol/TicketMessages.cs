/*
 * Declares the init-only data records for the ticket protocol: a request to reply to a ticket, a
 * request to change its status, and a detail response that carries a ticket summary plus its
 * messages. Non-nullable strings start empty and the message list starts as an empty list, so a
 * caller that sets nothing still gets non-null values.
 */
namespace RentaZa.Core.Protocol;

public sealed record TicketReplyRequest
{
    public string Kod { get; init; } = "";
    public string Metin { get; init; } = "";
    public string? Ad { get; init; }
    public string? Email { get; init; }
    public string? DeviceId { get; init; }
    public string? TrackPass { get; init; }
    public string? Website { get; init; }
}

public sealed record TicketDetailDto
{
    public bool Ok { get; init; }
    public string? Error { get; init; }
    public TicketSummaryDto? Talep { get; init; }
    /// <summary>
    /// Record equality compares this list by reference, so two details holding equal messages in
    /// separate lists are unequal; each instance gets its own new list.
    /// </summary>
    public List<TicketMessageDto> Mesajlar { get; init; } = [];
    public string? TrackPass { get; init; }
    public string? UyeOzet { get; init; }
}

public sealed record TicketStatusUpdateRequest
{
    public string Kod { get; init; } = "";
    /// <summary>
    /// When Durum is omitted, it falls back to TalepDurum.Inceleniyor, unlike the summary, which
    /// starts at TalepDurum.Acik.
    /// </summary>
    public string Durum { get; init; } = TalepDurum.Inceleniyor;
}

public sealed record TicketSummaryDto
{
    public string Kod { get; init; } = "";
    public string Kategori { get; init; } = TalepKategori.TeknikServis;
    public string Oncelik { get; init; } = TalepOncelik.Normal;
    public string Baslik { get; init; } = "";
    public string Durum { get; init; } = TalepDurum.Acik;
    public string? Ad { get; init; }
    public string? Email { get; init; }
    public string? Telefon { get; init; }
    public string? DeviceId { get; init; }
    public string? Platform { get; init; }
    public string? Surum { get; init; }
    public DateTime OlusturmaUtc { get; init; }
    public DateTime GuncellemeUtc { get; init; }
    public int OkunmamisMusteri { get; init; }
    public int OkunmamisDestek { get; init; }
    public string SonMesaj { get; init; } = "";
}

public sealed record TicketMessageDto
{
    public long Id { get; init; }
    public string Gonderen { get; init; } = "";
    public string? Ad { get; init; }
    public string Metin { get; init; } = "";
    public DateTime ZamanUtc { get; init; }
}
