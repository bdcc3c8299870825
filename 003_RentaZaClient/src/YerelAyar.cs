/*
 * Holds this machine's persisted identity and preferences as one JSON-serialized object: a device
 * ID, an auth key, a six-digit rotating PIN, an optional permanent password, member login data and
 * a recent-connections list. Yukle reads the file or creates a fresh identity, fills in any
 * missing credentials through KimlikDoldur and writes the result back, so callers get an instance
 * whose PIN and SRP salt/verifier pairs are ready. Each verifier is derived from DeviceId plus a
 * slot name, so DeviceId must be set before any SRP setup. The history, password and member
 * methods save through Kaydet once they change state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RentaZa.Core.Security;

namespace RentaZa.Client;

/// <summary>
/// Bu makinenin bulutta görünen kimliği. Sabit cihaz ID + şifreler.
/// Sunucuya ham şifre gitmez — sadece SRP salt + verifier.
/// </summary>
public sealed class YerelAyar
{
    /// <summary>Sabit sayısal cihaz ID. İlk açılışta üretilir.</summary>
    public string DeviceId { get; set; } = "";

    /// <summary>Bağlantı anahtarı. Cihaz başına bir kez üretilir.</summary>
    public string AuthKey { get; set; } = "";

    /// <summary>6-haneli DÖNEMLİ şifre (PIN).</summary>
    public string AccessPassword { get; set; } = "";

    /// <summary>
    /// Base64 SRP salt and verifier for the PIN, rebuilt by SrpKur whenever the PIN is regenerated.
    /// </summary>
    public string AccessSaltB64 { get; set; } = "";
    public string AccessVerifierB64 { get; set; } = "";

    /// <summary>
    /// Sabit parola (en az 6 karakter).
    /// Sunucuya asla ham hali gitmez; salt + verifier gider.
    /// </summary>
    public string? PermPassword { get; set; }

    /// <summary>
    /// Salt and verifier for the permanent password, cleared together with PermPassword by
    /// SabitSifreAyarla.
    /// </summary>
    public string? PermSaltB64 { get; set; }
    public string? PermVerifierB64 { get; set; }
    /// <summary>
    /// Derived from PermPassword on each read and kept out of the JSON; a stored password shorter
    /// than six characters counts as absent.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool SabitSifreVar => !string.IsNullOrEmpty(PermPassword) && PermPassword!.Length >= 6;

    /// <summary>Üyelik bilgisi (e-posta, ad, token).</summary>
    public string? MemberEmail { get; set; }

    public string? MemberName { get; set; }
    public string? MemberToken { get; set; }

    /// <summary>Açılışta otomatik başlat.</summary>
    public bool AutoStart { get; set; }

    /// <summary>Kodlayan uçtaki H.264 varsayılan kalite seviyesi.</summary>
    public int DefaultQualityLevel { get; set; }

    /// <summary>Donanım H.264 kodlamayı kapat.</summary>
    public bool DisableHwEncode { get; set; }

    /// <summary>
    /// A non-blank RENTAZA_CONFIG_DIR overrides the per-OS folder, so tests and portable setups
    /// can point somewhere else.
    /// </summary>
    public static string Klasor => Environment.GetEnvironmentVariable("RENTAZA_CONFIG_DIR") is { } eh && !string.IsNullOrWhiteSpace(eh)
        ? eh
        : OperatingSystem.IsMacOS()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", "RentaZa")
        : OperatingSystem.IsWindows()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RentaZa")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".rentaza");

    /// <summary>
    /// Prefers ayar.json, then the legacy mac-ayar.json if only that exists; when neither exists,
    /// macOS uses the legacy name and other systems use ayar.json. Because saving goes to this same
    /// path, an existing legacy file keeps being used.
    /// </summary>
    private static string Yol
    {
        get
        {
            var ayar = Path.Combine(Klasor, "ayar.json");
            var eski = Path.Combine(Klasor, "mac-ayar.json");
            if (File.Exists(ayar)) return ayar;
            if (File.Exists(eski)) return eski;
            return OperatingSystem.IsMacOS() ? eski : ayar;
        }
    }

    public static YerelAyar Yukle()
    {
        try
        {
            // Any exception while reading or parsing, and any file whose DeviceId is empty, falls
            // through to building a new identity with a new DeviceId.
            if (File.Exists(Yol))
            {
                var a = JsonSerializer.Deserialize<YerelAyar>(File.ReadAllText(Yol));
                if (a != null && !string.IsNullOrEmpty(a.DeviceId))
                {
                    a.KimlikDoldur();
                    // Writing back right after loading persists any credentials that KimlikDoldur
                    // just filled in.
                    a.Kaydet();
                    return a;
                }
            }
        }
        catch { }
        var yeni = new YerelAyar { DeviceId = DeviceSecurity.GenerateDeviceId() };
        yeni.KimlikDoldur();
        yeni.Kaydet();
        return yeni;
    }

    /// <summary>
    /// Order matters: the auth key comes first, then the PIN. An existing PIN with no verifier only
    /// gets a new salt and verifier, while a missing PIN is regenerated, which also saves. The
    /// permanent-password pair is rebuilt only when that password has at least six characters and
    /// either half of the pair is missing.
    /// </summary>
    public void KimlikDoldur()
    {
        if (string.IsNullOrEmpty(AuthKey)) AuthKey = DeviceSecurity.GenerateAuthKey();
        if (string.IsNullOrEmpty(AccessPassword)) SifreYenile();
        else if (string.IsNullOrEmpty(AccessVerifierB64)) SrpKur(AccessPassword);
        if (SabitSifreVar && (string.IsNullOrEmpty(PermSaltB64) || string.IsNullOrEmpty(PermVerifierB64)))
            SrpPermKur(PermPassword!);
    }

    public string SifreYenile()
    {
        // The upper bound is exclusive, so the PIN always falls between 100000 and 999999: six
        // digits with no leading zero.
        AccessPassword = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
        SrpKur(AccessPassword);
        Kaydet();
        return AccessPassword;
    }

    /// <summary>Sabit parola ayarla veya sil.</summary>
    public void SabitSifreAyarla(string? yeniSifre)
    {
        if (string.IsNullOrWhiteSpace(yeniSifre))
        {
            PermPassword = null; PermSaltB64 = null; PermVerifierB64 = null; Kaydet();
            return;
        }
        PermPassword = yeniSifre; SrpPermKur(yeniSifre); Kaydet();
    }

    /// <summary>
    /// The identity combines DeviceId with the "pin" slot, which keeps this verifier apart from the
    /// "perm" one and ties it to the current DeviceId.
    /// </summary>
    private void SrpKur(string password)
    {
        var salt = SrpParams.NewSalt();
        var verifier = SrpParams.NewVerifierGenerator()
            .GenerateVerifier(salt, SrpParams.SlotIdentity(DeviceId, "pin"), Encoding.UTF8.GetBytes(password));
        AccessSaltB64 = SrpParams.ToBase64(salt);
        AccessVerifierB64 = SrpParams.ToBase64(verifier);
    }

    private void SrpPermKur(string password)
    {
        var salt = SrpParams.NewSalt();
        var verifier = SrpParams.NewVerifierGenerator()
            .GenerateVerifier(salt, SrpParams.SlotIdentity(DeviceId, "perm"), Encoding.UTF8.GetBytes(password));
        PermSaltB64 = SrpParams.ToBase64(salt);
        PermVerifierB64 = SrpParams.ToBase64(verifier);
    }

    /// <summary>Girilen şifre, dönemli veya sabit parolaya eşleşiyor mu.</summary>
    public bool SifreDogru(string? girilen)
    {
        // The raw input is compared byte-wise with the stored PIN and then with the permanent
        // password, using FixedTimeEquals once the lengths agree; the permanent password is
        // accepted only while SabitSifreVar holds.
        if (string.IsNullOrEmpty(girilen)) return false;
        var g = Encoding.UTF8.GetBytes(girilen);
        if (!string.IsNullOrEmpty(AccessPassword))
        {
            var a = Encoding.UTF8.GetBytes(AccessPassword);
            if (g.Length == a.Length && CryptographicOperations.FixedTimeEquals(g, a)) return true;
        }
        if (SabitSifreVar)
        {
            var b = Encoding.UTF8.GetBytes(PermPassword!);
            if (g.Length == b.Length && CryptographicOperations.FixedTimeEquals(g, b)) return true;
        }
        return false;
    }

    /// <summary>
    /// Son bağlanılan cihaz listesi (yerel).
    /// En güncel ilk; yinelenenleri başa taşır; sabit üst sınır (12).
    /// </summary>
    public List<string> RecentDeviceIds { get; set; } = new();

    /// <summary>
    /// Cihaz ID → kalıcı takma ad.
    /// </summary>
    public Dictionary<string, string> RecentDeviceLabels { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Bağlantıları aynı pencerede sekmelerde birleştir.</summary>
    public bool MergeConnectionsInTabs { get; set; } = true;

    /// <summary>Açılışta dönemli PIN'i yenile.</summary>
    public bool RenewPinOnStartup { get; set; } = true;

    /// <param name="label">Uzak bilgisayarın adı (isteğe bağlı).</param>
    public void GecmisEkle(string deviceId, string? label = null)
    {
        // Only digits are kept, so "123 456 789" is stored as "123456789"; with fewer than six
        // digits the call does nothing and nothing is saved.
        var temiz = new string((deviceId ?? "").Where(char.IsDigit).ToArray());
        if (temiz.Length < 6) return;
        RecentDeviceIds ??= new List<string>();
        RecentDeviceLabels ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Removing the ID first and then inserting it at index 0 moves a repeat visit to the front
        // without creating a duplicate; the list is then cut to twelve entries, dropping the
        // oldest.
        RecentDeviceIds.RemoveAll(x => string.Equals(x, temiz, StringComparison.Ordinal));
        RecentDeviceIds.Insert(0, temiz);
        if (RecentDeviceIds.Count > 12) RecentDeviceIds.RemoveRange(12, RecentDeviceIds.Count - 12);

        if (!string.IsNullOrWhiteSpace(label))
        {
            var etiket = label.Trim();
            // A label that merely repeats the ID (its digits equal the ID) or is the placeholder
            // "Uzak PC" is ignored, and a blank label leaves any existing alias unchanged.
            if (!string.Equals(new string(etiket.Where(char.IsDigit).ToArray()), temiz, StringComparison.Ordinal) &&
                !string.Equals(etiket, "Uzak PC", StringComparison.OrdinalIgnoreCase))
                RecentDeviceLabels[temiz] = etiket;
        }

        Kaydet();
    }

    /// <summary>Tek kayıt sil (liste + takma ad).</summary>
    public void GecmisCikar(string deviceId)
    {
        var temiz = new string((deviceId ?? "").Where(char.IsDigit).ToArray());
        if (string.IsNullOrEmpty(temiz)) return;
        // Stored entries are also compared by their digits, so an entry saved with separators is
        // still removed.
        RecentDeviceIds?.RemoveAll(x =>
            string.Equals(new string((x ?? "").Where(char.IsDigit).ToArray()), temiz, StringComparison.Ordinal));
        if (RecentDeviceLabels != null)
        {
            foreach (var k in RecentDeviceLabels.Keys.Where(k => string.Equals(k, temiz, StringComparison.OrdinalIgnoreCase)).ToList())
                RecentDeviceLabels.Remove(k);
        }

        Kaydet();
    }

    /// <summary>Takma ad (yerel) — listede gösterim için; yoksa <c>null</c>.</summary>
    public string? GecmisEtiketGetir(string? deviceId)
    {
        var temiz = new string((deviceId ?? "").Where(char.IsDigit).ToArray());
        if (string.IsNullOrEmpty(temiz) || RecentDeviceLabels == null) return null;
        if (RecentDeviceLabels.TryGetValue(temiz, out var e) && !string.IsNullOrWhiteSpace(e))
            return e.Trim();
        // The fallback scan compares keys with OrdinalIgnoreCase directly, so it still finds a
        // match when the dictionary's own comparer differs; a blank alias yields null either way.
        var kv = RecentDeviceLabels.FirstOrDefault(kv => string.Equals(kv.Key, temiz, StringComparison.OrdinalIgnoreCase));
        return string.IsNullOrWhiteSpace(kv.Value) ? null : kv.Value.Trim();
    }

    public void GecmisTemizle()
    {
        RecentDeviceIds = new List<string>();
        RecentDeviceLabels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Kaydet();
    }

    /// <summary>
    /// Serializes every public property except SabitSifreVar with indentation, and overwrites the
    /// file at Yol after making sure the folder exists.
    /// </summary>
    public void Kaydet()
    {
        Directory.CreateDirectory(Klasor);
        File.WriteAllText(Yol, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>Girişten gelen e-posta, ad ve token'ı kalıcılaştır.</summary>
    public void UyeYaz(string email, string ad, string token)
    {
        MemberEmail = email; MemberName = ad; MemberToken = token; Kaydet();
    }
    /// <summary>Çıkışta üyelik bilgisi sil.</summary>
    public void UyeSil()
    {
        MemberEmail = MemberName = MemberToken = null; Kaydet();
    }
}
