// Stand-in for the real licence server (https://rentaza.example/api/license/*, the Panel's
// LicenseClient): it always refuses. No trial is active and no key is valid, so nothing here can
// unlock the product.
using RentaZa.Core.Protocol;

namespace RentaZaSunucu;

public static class LisansUclari
{
    public static void LisansUclariniEkle(this WebApplication app)
    {
        app.MapGet("/api/license/status", () => Results.Json(Kapali("Deneme süresi etkin değil.")));
        app.MapPost("/api/license/heartbeat", (LicenseHeartbeatRequest _) => Results.Json(Kapali("Deneme süresi etkin değil.")));
        app.MapPost("/api/license/activate", (LicenseActivateRequest _) => Results.Json(Kapali("Lisans anahtarı geçersiz.") with { Ok = false }));
    }

    static LicenseStatusResponse Kapali(string mesaj)
        => new() { Ok = true, Tur = "DENEME", KotaSaniye = 0, KalanSaniye = 0, KullanilanSaniye = 0, Aktif = false, Mesaj = mesaj };
}
