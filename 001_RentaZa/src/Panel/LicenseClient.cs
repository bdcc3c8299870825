/*
 * Talks to the license endpoints over HTTP to look up status, send a usage heartbeat and activate
 * a key. Each request carries the membership token as a Bearer header when one is set. Status and
 * heartbeat turn any exception or null body into a trial response with Aktif true. Activation
 * instead returns Ok false with a localized message.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using RentaZa.Core.Protocol;
using RentaZa.Core.Wire;

namespace RentaZa.Panel;

/// <summary>Lisans durumunu sunucuya sorar. Sunucuya erişilemezse deneme sürümü etkin sayılır —
/// kasıtlı: lisans denetimi çalışan programı asla kilitlememeli.</summary>
public sealed class LicenseClient
{
    /// <summary>
    /// Created by DnsCozucu.UretHttpClient with a 15-second timeout, and shared by all instances
    /// because it is static.
    /// </summary>
    private static readonly HttpClient Http = DnsCozucu.UretHttpClient(TimeSpan.FromSeconds(15));
    /// <summary>
    /// TrimEnd ensures that appending paths such as "/license/status" never produces a double
    /// slash.
    /// </summary>
    static string Base => "https://rentaza.example/api".TrimEnd('/');

    // Üyelik jetonu varsa isteğe eklenir.
    private static void Auth(HttpRequestMessage m)
    {
        var tok = App.MemberToken;
        if (!string.IsNullOrEmpty(tok)) m.Headers.Authorization = new("Bearer", tok);
    }

    public async Task<LicenseStatusResponse> StatusAsync(string deviceId)
    {
        try
        {
            // The device id is escaped so that characters such as & or spaces can't break the
            // query string.
            using var m = new HttpRequestMessage(HttpMethod.Get, Base + "/license/status?device=" + Uri.EscapeDataString(deviceId));
            Auth(m);
            var r = await Http.SendAsync(m);
            // The body is parsed without checking the status code. A JSON null gives Offline(),
            // and a body that fails to parse throws and is caught the same way.
            return await r.Content.ReadFromJsonAsync<LicenseStatusResponse>() ?? Offline();
        }
        catch { return Offline(); }
    }

    public async Task<LicenseStatusResponse> HeartbeatAsync(string deviceId, int seconds)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, Base + "/license/heartbeat")
            { Content = JsonContent.Create(new LicenseHeartbeatRequest { DeviceId = deviceId, Saniye = seconds }) };
            Auth(req);
            var r = await Http.SendAsync(req);
            return await r.Content.ReadFromJsonAsync<LicenseStatusResponse>() ?? Offline();
        }
        catch { return Offline(); }
    }

    public async Task<LicenseStatusResponse> ActivateAsync(string deviceId, string key)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, Base + "/license/activate")
            { Content = JsonContent.Create(new LicenseActivateRequest { DeviceId = deviceId, Anahtar = key }) };
            Auth(req);
            var r = await Http.SendAsync(req);
            return await r.Content.ReadFromJsonAsync<LicenseStatusResponse>()
                   ?? new LicenseStatusResponse { Ok = false, Aktif = false, Mesaj = Loc.T("Err_EmptyResponse") };
        }
        catch (Exception ex)
        {
            // The exception text is appended directly after the localized prefix.
            return new LicenseStatusResponse { Ok = false, Aktif = false, Mesaj = Loc.T("Err_ServerUnreachable") + ex.Message };
        }
    }

    /// <summary>
    /// Builds a new object on each call, so no caller shares an instance with another. KalanSaniye
    /// is -1 and Mesaj is null.
    /// </summary>
    private static LicenseStatusResponse Offline() => new() { Ok = true, Tur = "DENEME", Aktif = true, KalanSaniye = -1, Mesaj = null };
}
