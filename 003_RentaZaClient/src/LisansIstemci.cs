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
    public async Task<LicenseStatusResponse> StatusAsync(string deviceId)
    {
        try
        {
            using var m = new HttpRequestMessage(HttpMethod.Get, Base + "/license/status?device=" + Uri.EscapeDataString(deviceId));
            if (!string.IsNullOrEmpty(UyeToken)) m.Headers.Authorization = new("Bearer", UyeToken);
            var r = await Http.SendAsync(m);
            return await r.Content.ReadFromJsonAsync<LicenseStatusResponse>() ?? Offline();
        }
        catch { return Offline(); }
    }

    private static LicenseStatusResponse Offline() => new() { Ok = true, Tur = "DENEME", Aktif = true, KalanSaniye = -1, Mesaj = null };
}
