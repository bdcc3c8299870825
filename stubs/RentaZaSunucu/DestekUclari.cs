// Stand-in for the real support server (https://rentaza.example/api/tickets/* for the Client's
// TalepIstemci, https://support-api.example/api/{tickets,support}/* for the Panel's SupportClient):
// tickets and live-support chat kept in memory. No operator works here, so only customer messages
// are added.
using System.Security.Cryptography;
using RentaZa.Core.Protocol;

namespace RentaZaSunucu;

public static class DestekUclari
{
    const string Bulunamadi = "Talep bulunamadı.";

    public static void DestekUclariniEkle(this WebApplication app)
    {
        var d = app.Services.GetRequiredService<Depo>();

        app.MapPost("/api/tickets/create", (HttpContext c, TicketCreateRequest r) =>
        {
            // Honeypot: a bot's request gets a success without being stored.
            if (!string.IsNullOrEmpty(r.Website)) return Results.Json(new { ok = true });
            var baslik = (r.Baslik ?? "").Trim();
            var aciklama = (r.Aciklama ?? "").Trim();
            if (baslik.Length == 0 || aciklama.Length == 0) return Hata("Başlık ve açıklama gerekli.");
            if (baslik.Length > 160 || aciklama.Length > 2000) return Hata("Başlık en fazla 160, açıklama en fazla 2000 karakter olabilir.");
            var uye = d.TokenIle(UyelikUclari.Jeton(c));
            var ad = uye != null ? (uye.Ad + " " + uye.Soyad).Trim() : (r.Ad ?? "").Trim();
            var email = uye?.Email ?? (string.IsNullOrWhiteSpace(r.Email) ? null : r.Email.Trim());
            if (ad.Length == 0) return Hata("Ad gerekli.");
            if (email != null && !email.Contains('@')) return Hata("Geçerli bir e-posta adresi girin.");
            lock (d)
            {
                string kod;
                do kod = "TLP-" + RandomNumberGenerator.GetInt32(100000, 1000000);
                while (d.Talepler.Any(t => t.Kod == kod));
                var simdi = DateTime.UtcNow;
                var talep = new Talep
                {
                    Kod = kod,
                    TrackPass = Depo.RastgeleMetin(16),
                    Ozet = new TicketSummaryDto
                    {
                        Kod = kod, Kategori = TalepKategori.Normallestir(r.Kategori!), Oncelik = TalepOncelik.Normallestir(r.Oncelik!),
                        Baslik = baslik, Durum = TalepDurum.Acik, Ad = ad, Email = email, Telefon = r.Telefon,
                        DeviceId = Bos(r.DeviceId), Platform = r.Platform, Surum = r.Surum,
                        OlusturmaUtc = simdi, GuncellemeUtc = simdi, OkunmamisMusteri = 1, SonMesaj = aciklama,
                    },
                };
                talep.Mesajlar.Add(new TicketMessageDto { Id = d.YeniMesajId(), Gonderen = "MUSTERI", Ad = ad, Metin = aciklama, ZamanUtc = simdi });
                d.Talepler.Add(talep);
                return Results.Json(new { ok = true, talep = talep.Ozet });
            }
        });

        app.MapGet("/api/tickets/my", (HttpContext c, string? device) =>
        {
            var uye = d.TokenIle(UyelikUclari.Jeton(c));
            device = Bos(device);
            lock (d)
            {
                var liste = d.Talepler
                    .Where(t => (uye != null && string.Equals(t.Ozet.Email, uye.Email, StringComparison.OrdinalIgnoreCase)) || (device != null && t.Ozet.DeviceId == device))
                    .OrderByDescending(t => t.Ozet.GuncellemeUtc).Select(t => t.Ozet).ToList();
                return Results.Json(new { ok = true, talepler = liste });
            }
        });

        app.MapGet("/api/tickets/track", (HttpContext c, string? code, string? email, string? device) =>
        {
            var uye = d.TokenIle(UyelikUclari.Jeton(c));
            lock (d)
            {
                var t = Bul(d, code, email, device, uye, null);
                if (t is null) return Results.Json(new TicketDetailDto { Ok = false, Error = Bulunamadi });
                // The customer has now seen every support reply.
                t.Ozet = t.Ozet with { OkunmamisDestek = 0 };
                return Results.Json(new TicketDetailDto { Ok = true, Talep = t.Ozet, Mesajlar = [.. t.Mesajlar], TrackPass = t.TrackPass });
            }
        });

        app.MapPost("/api/tickets/reply", (HttpContext c, TicketReplyRequest r) =>
        {
            if (!string.IsNullOrEmpty(r.Website)) return Results.Json(new { ok = true });
            var metin = (r.Metin ?? "").Trim();
            if (metin.Length == 0 || metin.Length > 2000) return Hata("Mesaj boş olamaz ve en fazla 2000 karakter olabilir.");
            var uye = d.TokenIle(UyelikUclari.Jeton(c));
            lock (d)
            {
                var t = Bul(d, r.Kod, r.Email, r.DeviceId, uye, r.TrackPass);
                if (t is null) return Hata(Bulunamadi);
                var m = new TicketMessageDto { Id = d.YeniMesajId(), Gonderen = "MUSTERI", Ad = Bos(r.Ad) ?? t.Ozet.Ad, Metin = metin, ZamanUtc = DateTime.UtcNow };
                t.Mesajlar.Add(m);
                t.Ozet = t.Ozet with
                {
                    Durum = TalepDurum.Yanitlandi, GuncellemeUtc = m.ZamanUtc, SonMesaj = metin,
                    OkunmamisMusteri = t.Ozet.OkunmamisMusteri + 1,
                };
                return Results.Json(new { ok = true, mesaj = m });
            }
        });

        app.MapGet("/api/support/messages", (string? device, long? after) =>
        {
            lock (d)
            {
                var sohbet = Bos(device) is string id && d.DestekSohbet.TryGetValue(id, out var s) ? s : [];
                var yeni = sohbet.Where(m => m.Mesaj.Id > (after ?? 0)).ToList();
                foreach (var m in yeni) m.Okundu = true;
                return Results.Json(new SupportMessagesResponse { Mesajlar = [.. yeni.Select(m => m.Mesaj)] });
            }
        });

        app.MapPost("/api/support/send", (SupportSendRequest r) =>
        {
            var id = Bos(r.DeviceId);
            var metin = (r.Metin ?? "").Trim();
            if (id is null || metin.Length == 0) return Results.Json(new { ok = false, error = "Cihaz kimliği ve mesaj gerekli." }, statusCode: 400);
            lock (d)
            {
                if (!d.DestekSohbet.TryGetValue(id, out var s)) d.DestekSohbet[id] = s = [];
                // The sender's own message counts as read on the customer side.
                s.Add(new DestekMesaji { Okundu = true, Mesaj = new TicketMessageDto { Id = d.YeniMesajId(), Gonderen = "MUSTERI", Ad = Bos(r.Ad), Metin = metin, ZamanUtc = DateTime.UtcNow } });
                return Results.Json(new { ok = true });
            }
        });

        app.MapGet("/api/support/unread", (string? device) =>
        {
            lock (d)
                return Results.Json(new { okunmamis = Bos(device) is string id && d.DestekSohbet.TryGetValue(id, out var s) ? s.Count(m => !m.Okundu) : 0 });
        });
    }

    /// <summary>
    /// The ticket with that code, if the caller shows it is theirs: the owning member's token, the
    /// ticket's e-mail, its device or its track pass. Otherwise null, the same as an unknown code.
    /// </summary>
    static Talep? Bul(Depo d, string? kod, string? email, string? device, Uye? uye, string? trackPass)
    {
        kod = (kod ?? "").Trim().TrimStart('#');
        var t = d.Talepler.FirstOrDefault(x => string.Equals(x.Kod, kod, StringComparison.OrdinalIgnoreCase));
        if (t is null) return null;
        bool Ayni(string? a, string? b) => Bos(a) is string x && string.Equals(x, Bos(b), StringComparison.OrdinalIgnoreCase);
        return Ayni(t.Ozet.Email, uye?.Email) || Ayni(t.Ozet.Email, email) || Ayni(t.Ozet.DeviceId, device)
            || (Bos(trackPass) != null && trackPass == t.TrackPass) ? t : null;
    }

    static string? Bos(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    static IResult Hata(string metin) => Results.Json(new { ok = false, error = metin });
}
