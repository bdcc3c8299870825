namespace RentaZa.Core.Protocol;

/// <summary>Talep kategorisi — kapsamdır; ilgili modüle göre etiketlenir.</summary>
public static class TalepKategori
{
    /// <summary>Teknik servis — donanım/ekstra hizmet, bakım, arıza.</summary>
    public const string TeknikServis = "TEKNIK_SERVIS";

    /// <summary>Geliştirme (bağlı yazılım) — özellik, entegrasyon, hata.</summary>
    public const string Gelistirme = "GELISTIRME";

    /// <summary>Lisans & ödeme — satın alma, tanımlama, nakit/banka akışı.</summary>
    public const string LisansOdeme = "LISANS_ODEME";

    /// <summary>Ham metni enum'a çevirir — bilinmeyen → <see cref="TeknikServis"/>
    /// (tolerant; desteğe ulaşmak önce).</summary>
    public static string Normallestir(string s) => (s ?? "").Trim().ToUpperInvariant() switch
    {
        Gelistirme or "FEATURE" or "DEV" => Gelistirme,
        LisansOdeme or "BILLING" or "LICENSE" => LisansOdeme,
        _ => TeknikServis,
    };

    /// <summary>Etiket (form/UI için TR).</summary>
    public static string Etiket(string s) => Normallestir(s) switch
    {
        Gelistirme => "Geliştirme Talebi",
        LisansOdeme => "Lisans & Ödeme",
        _ => "Teknik Servis Talebi",
    };
}

/// <summary>Öncelik — soft hint; crmTask.oncelik'e yazılır.</summary>
public static class TalepOncelik
{
    /// <summary>
    /// Stored codes are uppercase ASCII, so Normallestir compares them after Trim and
    /// ToUpperInvariant; a new level must also be added to the switch below, or it falls back to
    /// Normal.
    /// </summary>
    public const string Normal = "NORMAL";
    /// <summary>
    /// The Normallestir switch checks Acil before Yuksek, but each input matches only one arm, so
    /// the order has no effect.
    /// </summary>
    public const string Yuksek = "YUKSEK";
    public const string Acil = "ACIL";

    /// <summary>Ham → enum (bilinmeyen → Normal).</summary>
    public static string Normallestir(string s) => (s ?? "").Trim().ToUpperInvariant() switch
    {
        Acil or "URGENT" or "CRITICAL" => Acil,
        Yuksek or "HIGH" => Yuksek,
        _ => Normal,
    };
}

/// <summary>Talep yaşam döngüsü durumu — operatör panelinden geçirilir.</summary>
public static class TalepDurum
{
    /// <summary>Yeni açıldı; henüz operatör incelemedi.</summary>
    public const string Acik = "ACIK";

    /// <summary>Operatör inceliyor (alındı, üzerinde çalışılıyor).</summary>
    public const string Inceleniyor = "INCELENIYOR";

    /// <summary>Müşteri tarafından cevaplandı (yeni yanıt geldi, operatör henüz
    /// okuyup yanıtlamadı). Otomatik akış.</summary>
    public const string Yanitlandi = "YANITLANDI";

    /// <summary>Çözüldü — kapandı.</summary>
    public const string Cozuldu = "COZULDU";

    /// <summary>Ham → durum (bilinmeyen → ACIK).</summary>
    public static string Normallestir(string s) => (s ?? "").Trim().ToUpperInvariant() switch
    {
        Inceleniyor or "IN_PROGRESS" => Inceleniyor,
        Yanitlandi or "ANSWERED" => Yanitlandi,
        Cozuldu or "RESOLVED" or "CLOSED" => Cozuldu,
        _ => Acik,
    };
}

/// <summary>Talep oluşturma girdisi — KimlikCtx + kapsam + başlık + açıklama.</summary>
public sealed record TicketCreateRequest
{
    /// <summary>
    /// These defaults are the same values Normallestir returns for unknown text, so a request that
    /// omits the field gets the same fallback.
    /// </summary>
    public string Kategori { get; init; } = TalepKategori.TeknikServis;
    /// <summary>
    /// Holds whatever the client sends; TalepOncelik.Normallestir maps "URGENT" or "CRITICAL" to
    /// ACIL, "HIGH" to YUKSEK and anything else, null included, to NORMAL.
    /// </summary>
    public string Oncelik { get; init; } = TalepOncelik.Normal;
    /// <summary>Kısa konu (en fazla 160).</summary>
    public string Baslik { get; init; } = "";
    /// <summary>Detay / gelen metin (en fazla 2000).</summary>
    public string Aciklama { get; init; } = "";
    /// <summary>Müşteri ad/firma (login yoksa zorunlu; varsa KimlikCtx öncelikli).</summary>
    public string? Ad { get; init; }
    /// <summary>Müşteri e-posta (dolu ise backend'de format denetlenir).</summary>
    public string? Email { get; init; }
    /// <summary>Müşteri telefon.</summary>
    public string? Telefon { get; init; }
    /// <summary>
    /// Device, platform and version are optional client details; a null value is allowed and
    /// nothing here fills it in.
    /// </summary>
    public string? DeviceId { get; init; }
    public string? Platform { get; init; }
    public string? Surum { get; init; }

    /// <summary>Mobil/desktop istemcisinin çözdüğü anti-spam proof-of-work
    /// token'ı — <c>GET /api/public/challenge</c> cevabındaki <c>token</c>.</summary>
    public string? ChallengeToken { get; init; }

    /// <summary>PoW çözümü: <c>sha256(token + ":" + answer)</c> hex'i
    /// <see cref="ChallengeToken"/>'ın difficulty kadar sıfırla başlaması
    /// gerekir.</summary>
    public string? ChallengeAnswer { get; init; }

    /// <summary>Honeypot — formda gizli alan; insan doldurmaz, bot ekler.
    /// Doluysa back-end sessizce başarı döndürür ama kayıt düşmez.</summary>
    public string? Website { get; init; }
}
