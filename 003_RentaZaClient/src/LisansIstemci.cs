using System.Net.Http.Json;
using RentaZa.Core.Protocol;
using RentaZa.Core.Wire;

namespace RentaZa.Client;

/// <summary>
/// Lisans sunucusunun istemcisi (Panel'deki LicenseClient'ın karşılığı). Uygulamalar yalnızca üyelik
/// jetonunu verir: lisans isteklerinde Bearer olarak gidecek jeton budur.
/// </summary>
public sealed class LisansIstemci
{
    private static readonly HttpClient Http = DnsCozucu.UretHttpClient(TimeSpan.FromSeconds(15));
    private const string Base = "https://rentaza.example/api";

    /// <summary>Oturum açmış üyenin jetonu; misafirde null.</summary>
    public string? UyeToken { get; set; }

    /// <summary>Sunucuya erişilemezse deneme sürümü etkin sayılır (Panel'deki gibi).</summary>
    public Task<LicenseStatusResponse> StatusAsync(string deviceId)
        => SorAsync(new HttpRequestMessage(HttpMethod.Get, Base + "/license/status?device=" + Uri.EscapeDataString(deviceId)));

    /// <summary>Giden oturumlar açıkken geçen saniyeler bildirilir; yanıt güncel durumdur (Panel'deki gibi).</summary>
    public Task<LicenseStatusResponse> HeartbeatAsync(string deviceId, int saniye)
        => SorAsync(new HttpRequestMessage(HttpMethod.Post, Base + "/license/heartbeat")
            { Content = JsonContent.Create(new LicenseHeartbeatRequest { DeviceId = deviceId, Saniye = saniye }) });

    /// <summary>İsteği üye jetonuyla gönderir; yanıt okunamazsa ya da sunucuya erişilemezse Offline döner.</summary>
    private async Task<LicenseStatusResponse> SorAsync(HttpRequestMessage m)
    {
        using (m)
        {
            try
            {
                if (!string.IsNullOrEmpty(UyeToken)) m.Headers.Authorization = new("Bearer", UyeToken);
                var r = await Http.SendAsync(m);
                return await r.Content.ReadFromJsonAsync<LicenseStatusResponse>() ?? Offline();
            }
            catch { return Offline(); }
        }
    }

    private static LicenseStatusResponse Offline() => new() { Ok = true, Tur = "DENEME", Aktif = true, KalanSaniye = -1, Mesaj = null };
}
