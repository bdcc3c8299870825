using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using RentaZa.Core.Protocol;
using RentaZa.Core.Wire;

namespace RentaZa.Panel;

public sealed class SupportClient
{
    /// <summary>
    /// One client is shared by every instance and call; a request that runs past 18 seconds throws
    /// and ends in the calling method's catch.
    /// </summary>
    private static readonly HttpClient Http = DnsCozucu.UretHttpClient(TimeSpan.FromSeconds(18));
    /// <summary>
    /// Trimming the trailing slash keeps the appended "/support/..." and "/tickets/..." paths from
    /// doubling it.
    /// </summary>
    private static string Base => "https://support-api.example/api".TrimEnd('/');

    /// <summary>Tüm çağrılar: Authorization = müşteri oturum (veya panel) tokeni.</summary>
    private static HttpRequestMessage NewReq(HttpMethod method, string url, string? token)
    {
        var b = new HttpRequestMessage(method, url);
        // A blank or whitespace token sends no Authorization header. The chat calls below never
        // send one.
        if (!string.IsNullOrWhiteSpace(token))
            b.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token!.Trim());
        return b;
    }

    public async Task<SupportMessagesResponse> MessagesAsync(string device, long after)
    {
        try
        {
            var r = await Http.GetAsync($"{Base}/support/messages?device={Uri.EscapeDataString(device)}&after={after}");
            // The status code is not checked; an error body that is not this JSON shape throws and
            // yields an empty response.
            return await r.Content.ReadFromJsonAsync<SupportMessagesResponse>() ?? new();
        }
        catch { return new SupportMessagesResponse(); }
    }
    public async Task<bool> SendAsync(string device, string metin, string ad, string? email)
    {
        try
        {
            var r = await Http.PostAsJsonAsync(Base + "/support/send", new SupportSendRequest { DeviceId = device, Metin = metin, Ad = ad, Email = email });
            return r.IsSuccessStatusCode;
        }
        catch { return false; }
    }
    private sealed record UnreadDto(int okunmamis);
    public async Task<int> UnreadAsync(string device)
    {
        // Any failure reads as 0 unread, the same as having none.
        try { var o = await (await Http.GetAsync(Base + "/support/unread?device=" + Uri.EscapeDataString(device))).Content.ReadFromJsonAsync<UnreadDto>(); return o?.okunmamis ?? 0; }
        catch { return 0; }
    }

    // === Talepler ===
    private sealed record TicketCreateRespDto(bool ok, string? error, TicketSummaryDto? talep);
    /// <summary>Oturumdaki müşteri adına yeni talep gönderir. OK + varsa hata mesajı döner.</summary>
    public async Task<(bool ok, string? error, TicketSummaryDto? talep)> CreateTicketAsync(TicketCreateRequest payload, string? token)
    {
        try
        {
            using var req = NewReq(HttpMethod.Post, Base + "/tickets/create", token);
            req.Content = JsonContent.Create(payload);
            using var resp = await Http.SendAsync(req);
            var dto = await resp.Content.ReadFromJsonAsync<TicketCreateRespDto>();
            // Non-success responses are still parsed, so the server's own ok and error pass
            // through. A literal JSON null body gets the invalid-response text.
            return dto is null
                ? (false, "Sunucudan geçersiz yanıt alındı.", null)
                : (dto.ok, dto.error, dto.talep);
        }
        catch (Exception ex) { return (false, "Bağlantı hatası: " + ex.Message, null); }
    }

    private sealed record TicketMyRespDto(bool ok, List<TicketSummaryDto> talepler);
    /// <summary>Cihazın taleplerini döner; <paramref name="deviceId"/> boşsa cihaz parametresi gönderilmez.</summary>
    public async Task<List<TicketSummaryDto>> MyTicketsAsync(string? deviceId, string? token)
    {
        try
        {
            // A blank device id sends no device parameter.
            var q = string.IsNullOrWhiteSpace(deviceId) ? "" : ("?device=" + Uri.EscapeDataString(deviceId.Trim()));
            using var req = NewReq(HttpMethod.Get, Base + "/tickets/my" + q, token);
            using var resp = await Http.SendAsync(req);
            var dto = await resp.Content.ReadFromJsonAsync<TicketMyRespDto>();
            return dto?.talepler ?? new List<TicketSummaryDto>();
        }
        catch { return new List<TicketSummaryDto>(); }
    }

    /// <summary>Takip kodu/e-posta ile talep detayını getirir (gövdesiz GET).</summary>
    public async Task<TicketDetailDto> TrackTicketAsync(string? code, string? email, string? deviceId, string? token)
    {
        try
        {
            // A null code throws here and comes back through the catch as Ok = false with the
            // connection-error text.
            var q = "code=" + Uri.EscapeDataString(code!.Trim());
            if (!string.IsNullOrWhiteSpace(email)) q += "&email=" + Uri.EscapeDataString(email!.Trim());
            if (!string.IsNullOrWhiteSpace(deviceId)) q += "&device=" + Uri.EscapeDataString(deviceId!.Trim());
            using var req = NewReq(HttpMethod.Get, Base + "/tickets/track?" + q, token);
            using var resp = await Http.SendAsync(req);
            return await resp.Content.ReadFromJsonAsync<TicketDetailDto>()
                   ?? new TicketDetailDto { Ok = false, Error = "Yanıt okunamadı." };
        }
        catch (Exception ex) { return new TicketDetailDto { Ok = false, Error = "Bağlantı hatası: " + ex.Message }; }
    }

    private sealed record TicketReplyRespDto(bool ok, string? error, TicketMessageDto? mesaj);
    public async Task<(bool ok, string? error, TicketMessageDto? mesaj)> ReplyTicketAsync(TicketReplyRequest payload, string? token)
    {
        try
        {
            using var req = NewReq(HttpMethod.Post, Base + "/tickets/reply", token);
            req.Content = JsonContent.Create(payload);
            using var resp = await Http.SendAsync(req);
            var dto = await resp.Content.ReadFromJsonAsync<TicketReplyRespDto>();
            return dto is null
                ? (false, "Sunucudan yanıt alınamadı.", null)
                : (dto.ok, dto.error, dto.mesaj);
        }
        catch (Exception ex) { return (false, "Bağlantı hatası: " + ex.Message, null); }
    }

    /// <summary>Taleplerdeki okunmamış destek mesajlarının toplamı.</summary>
    public async Task<int> UnreadTicketsCountAsync(string? deviceId, string? token)
    {
        var liste = await MyTicketsAsync(deviceId, token);
        // Negative unread counts are clamped to zero, so counts 2, -1 and 3 give 5. An empty list,
        // which is also what a failed fetch returns, gives 0.
        int t = 0; foreach (var d in liste) t += Math.Max(0, d.OkunmamisDestek);
        return t;
    }
}
