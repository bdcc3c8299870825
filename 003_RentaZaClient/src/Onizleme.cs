/*
 * Sets up an optional per-platform preview settings folder, runs a self-test that checks the
 * shared core in a throwaway folder, stores text templates as JSON, and calls the support-ticket
 * HTTP API. Preview setup and the self-test both work by setting the RENTAZA_CONFIG_DIR
 * environment variable, so they must run before any settings are read. The template store builds
 * its file path from YerelAyar.Klasor. TalepIstemci turns network and parsing failures into error
 * results instead of throwing.
 */
using System.Net.Http.Json;
using System.Text.Json;
using RentaZa.Core.Protocol;
using RentaZa.Core.Security;
using RentaZa.Core.Wire;

namespace RentaZa.Client;

/// <summary>
/// Masaüstü (Windows/Linux/macOS) istemcisi için ortak yardımcılar:
/// isteğe bağlı yerel önizleme ortamı ve <c>--self-test</c> doğrulaması.
/// </summary>
public static class PaketDogrulama
{
    /// <summary>
    /// Yerel önizleme modunda mı? Etkinleşince YerelAyar kökü, platforma özel
    /// ayrı bir önizleme klasörüne yönlendirilir (gerçek kurulumla karışmaz).
    /// </summary>
    public static bool OnizlemeModu { get; private set; }

    /// <summary>
    /// <c>--preview</c>/<c>--onizleme</c> argümanı verildiyse (ya da önizleme zorunluysa)
    /// önizleme kök dizinini ayarlar.
    /// </summary>
    public static void OnizlemeOrtaminiHazirla(string[] args, string platformKodu, bool zorunluOnizleme = false)
    {
        // When zorunluOnizleme is true, the check stops before args is enumerated; otherwise
        // either flag turns preview on, whatever its letter case.
        if (!zorunluOnizleme && !args.Any(a => string.Equals(a, "--preview", StringComparison.OrdinalIgnoreCase) || string.Equals(a, "--onizleme", StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        // The flag is set even when the user already supplied RENTAZA_CONFIG_DIR; only the default
        // folder is skipped then.
        OnizlemeModu = true;
        // Kullanıcı özellikle farklı bir önizleme kökü vermediyse platforma özel
        // varsayılan ver; böylece her platform (Windows/macOS/Linux) kendi kimliğiyle
        // ilerler ve aynı gerçek profilden *birlikte* kullanıldığında bile karışmaz.
        if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("RENTAZA_CONFIG_DIR")))
        {
            var baz = OperatingSystem.IsWindows()
                ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
                : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // On Windows the folder is visible under LocalApplicationData; elsewhere it is a
            // hidden dot folder in the home directory with a lower-cased code, e.g. platform code
            // "Linux" gives ~/.rentaza-onizleme-linux.
            var onizlemeKlasoru = OperatingSystem.IsWindows()
                ? "RentaZa-Onizleme-" + platformKodu
                : ".rentaza-onizleme-" + platformKodu.ToLowerInvariant();
            // This changes the variable only for the running process, so later reads of the
            // settings root in this process see the preview folder.
            Environment.SetEnvironmentVariable("RENTAZA_CONFIG_DIR", Path.Combine(baz, onizlemeKlasoru));
        }
    }

    /// <summary>
    /// Only the exact token "--self-test" counts, in any letter case; a variant such as
    /// "--selftest" does not start the test.
    /// </summary>
    public static bool SelfTestIstendiMi(string[] args) =>
        System.Linq.Enumerable.Any(args, a => string.Equals(a, "--self-test", StringComparison.OrdinalIgnoreCase));

    /// <summary>Ortak çekirdek + YerelAyar + şablon deposu doğrulaması (platformdan bağımsız).</summary>
    public static int CalistirSelfTest(string platformAdi, Func<string>? ekYerelTest = null)
    {
        // The folder name takes the first 8 of the 32 hex digits of a new GUID, so parallel runs
        // are unlikely to share a folder.
        var testKlasoru = Path.Combine(Path.GetTempPath(), "rentaza-selftest-" + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            // The override is set before YerelAyar and SablonDeposu are touched, so their settings
            // and templates go to this empty folder rather than a real profile.
            Environment.SetEnvironmentVariable("RENTAZA_CONFIG_DIR", testKlasoru);
            Directory.CreateDirectory(testKlasoru);

            // After the round trip only DeviceId is compared, so this check confirms the encoder
            // and decoder agree on at least that field.
            var mesaj = new HelloMessage { Role = ClientRole.Support, DisplayName = "SelfTest", DeviceId = "123456789", Platform = platformAdi.ToLowerInvariant(), AppVersion = "1.19.86" };
            var paket = Codec.EncodeControl(ControlType.Hello, mesaj);
            var cozuldu = Codec.DecodeControl<HelloMessage>(paket);
            if (cozuldu.DeviceId != "123456789")
            {
                throw new InvalidOperationException("Protokol Codec doğrulaması başarısız.");
            }

            // Creating the handshake with a password must yield a public value A; nothing is sent
            // anywhere.
            var istemci = new SrpClientHandshake("TestSifre123!");
            if (istemci.A is null)
            {
                throw new InvalidOperationException("SRP-6a el sıkışması başlatılamadı.");
            }

            using var destekci = new SessionCrypto();
            using var musteri = new SessionCrypto();
            // Each side derives its key from the other's exported public key and the same string,
            // as a real pair would; the unwrap below returns the original bytes only if both ends
            // derived matching keys.
            destekci.DeriveKey(musteri.ExportPublicKey(), "123456");
            musteri.DeriveKey(destekci.ExportPublicKey(), "123456");
            var sifrelenmis = destekci.WrapPeer("RentaZa-E2E-Test"u8.ToArray());
            // A null result from UnwrapPeer is treated as a decryption failure, not as empty data.
            var cozulen = musteri.UnwrapPeer(sifrelenmis) ?? throw new InvalidOperationException("SessionCrypto E2E şifre çözme başarısız.");
            if (System.Text.Encoding.UTF8.GetString(cozulen) != "RentaZa-E2E-Test")
            {
                throw new InvalidOperationException("SessionCrypto E2E veri bütünlüğü hatası.");
            }

            // With no platform-specific test, or one that returns null, the summary line reports
            // native=SKIP.
            var yerel = ekYerelTest?.Invoke() ?? "SKIP";

            // Loading from the fresh empty folder must produce a non-blank DeviceId, which checks
            // that first-run identity creation works.
            var ayar = YerelAyar.Yukle();
            if (string.IsNullOrWhiteSpace(ayar.DeviceId))
            {
                throw new InvalidOperationException("YerelAyar kimlik üretimi başarısız.");
            }

            // Saving exactly one record and reading back a count of 1 checks the whole write/read
            // path; Kaydet reports a failed write by returning false.
            if (!SablonDeposu.Kaydet(new List<SablonKaydi> { new() { Id = "t1", Baslik = "Test", Metin = "Deneme", Gizli = true, Enter = true } })
                || SablonDeposu.Yukle().Count != 1)
            {
                throw new InvalidOperationException("SablonDeposu okuma/yazma başarısız.");
            }

            var motor = new KonsolMotor();
            // The engine is built and disposed synchronously only to prove it starts and shuts
            // down; an exception here counts as a failure.
            motor.DisposeAsync().AsTask().GetAwaiter().GetResult();

            Console.WriteLine(
                $"SELF_TEST_OK platform={platformAdi} rid={System.Runtime.InteropServices.RuntimeInformation.RuntimeIdentifier} " +
                $"os=\"{System.Runtime.InteropServices.RuntimeInformation.OSDescription.Trim()}\" version=1.19.86 " +
                $"native={yerel} crypto=OK motor=OK"
            );
            // Exit code 0 means every check passed. The first check that throws skips the rest and
            // leads to exit code 1.
            return 0;
        }
        catch (Exception hata)
        {
            Console.Error.WriteLine($"SELF_TEST_FAIL platform={platformAdi}: {hata.GetType().Name}: {hata.Message}");
            return 1;
        }
        finally
        {
            try
            {
                // Cleanup errors are swallowed so they never change the exit code already chosen.
                if (Directory.Exists(testKlasoru)) Directory.Delete(testKlasoru, true);
            }
            catch { }
        }
    }
}

/// <summary>
/// Because System.Text.Json keeps initializer values for missing properties, a stored record
/// without Gizli or Enter loads with both set to true.
/// </summary>
public sealed class SablonKaydi
{
    public string Id { get; set; } = "";
    public string Baslik { get; set; } = "";
    public string Metin { get; set; } = "";
    public bool Gizli { get; set; } = true;
    public bool Enter { get; set; } = true;
}

public static class SablonDeposu
{
    /// <summary>
    /// The path is rebuilt on every access, so a change to YerelAyar.Klasor takes effect on the
    /// next load or save.
    /// </summary>
    private static string DosyaYolu => Path.Combine(YerelAyar.Klasor, "sablonlar.json");

    /// <summary>
    /// Any failure, such as a missing file, blank content, the JSON literal null or corrupt JSON,
    /// gives an empty list, so callers cannot tell "no templates" from "unreadable file".
    /// </summary>
    public static List<SablonKaydi> Yukle()
    {
        try
        {
            var yol = DosyaYolu;
            if (!File.Exists(yol)) return new List<SablonKaydi>();
            var json = File.ReadAllText(yol);
            if (string.IsNullOrWhiteSpace(json)) return new List<SablonKaydi>();
            return JsonSerializer.Deserialize<List<SablonKaydi>>(json) ?? new List<SablonKaydi>();
        }
        catch
        {
            return new List<SablonKaydi>();
        }
    }

    /// <summary>Şablonları yazar; yazılamadıysa false.</summary>
    public static bool Kaydet(List<SablonKaydi> liste)
    {
        try
        {
            // The folder is created first so that the first save on a new profile does not fail.
            Directory.CreateDirectory(YerelAyar.Klasor);
            var yol = DosyaYolu;
            var json = JsonSerializer.Serialize(liste, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(yol, json);
            if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS())
            {
                // Limits the file to owner read and write (0600). If this step fails, the save
                // still reports success.
                try { File.SetUnixFileMode(yol, UnixFileMode.UserWrite | UnixFileMode.UserRead); }
                catch { }
            }
            return true;
        }
        catch
        {
            return false;
        }
    }
}

/// <summary>
/// Destek taleplerini HTTP API üzerinden oluşturur, listeler, sorgular ve yanıtlar.
/// </summary>
public sealed class TalepIstemci
{
    /// <summary>
    /// One client is shared by all TalepIstemci instances, built with an 18-second time span.
    /// </summary>
    private static readonly HttpClient Http = DnsCozucu.UretHttpClient(TimeSpan.FromSeconds(18));
    /// <summary>
    /// Trimming a trailing slash keeps joins like Base + "/tickets/create" from producing a double
    /// slash.
    /// </summary>
    private static string Base => "https://rentaza.example/api".TrimEnd('/');

    private static HttpRequestMessage Istek(HttpMethod method, string url, string? token)
    {
        var msg = new HttpRequestMessage(method, url);
        // A null or blank token sends no Authorization header; other tokens are trimmed before use
        // as a Bearer credential.
        if (!string.IsNullOrWhiteSpace(token)) msg.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token.Trim());
        return msg;
    }

    /// <summary>
    /// The HTTP status is not checked; the body is parsed either way. A non-JSON error page makes
    /// parsing throw, and that is reported as a connection error.
    /// </summary>
    public async Task<(bool ok, string error, TicketSummaryDto? talep)> OlusturAsync(TicketCreateRequest payload, string? token)
    {
        try
        {
            using var req = Istek(HttpMethod.Post, Base + "/tickets/create", token);
            req.Content = System.Net.Http.Json.JsonContent.Create(payload);
            using var resp = await Http.SendAsync(req);
            var body = await resp.Content.ReadFromJsonAsync<CreateResp>();
            if (body is null) return (false, "Sunucudan geçersiz yanıt alındı.", null);
            return (body.ok, body.error, body.talep);
        }
        catch (Exception ex) { return (false, "Bağlantı hatası: " + ex.Message, null); }
    }

    public async Task<List<TicketSummaryDto>> ListeleAsync(string? deviceId, string? token)
    {
        try
        {
            // The device filter is added only when a non-blank id is given, so otherwise the
            // server decides which tickets to return.
            var query = string.IsNullOrWhiteSpace(deviceId) ? "" : "?device=" + Uri.EscapeDataString(deviceId.Trim());
            using var req = Istek(HttpMethod.Get, Base + "/tickets/my" + query, token);
            using var resp = await Http.SendAsync(req);
            var body = await resp.Content.ReadFromJsonAsync<ListResp>();
            // The ok flag in the response is ignored, and every failure returns an empty list, so
            // errors look the same as having no tickets.
            return body?.talepler ?? new List<TicketSummaryDto>();
        }
        catch { return new List<TicketSummaryDto>(); }
    }

    public async Task<TicketDetailDto> SorgulaAsync(string? code, string? email, string? deviceId, string? token)
    {
        try
        {
            // A null code throws on Trim, and the catch below reports it as a connection error.
            // Every value is escaped before it goes into the query string.
            var query = $"code={Uri.EscapeDataString(code!.Trim())}";
            if (!string.IsNullOrWhiteSpace(email)) query += $"&email={Uri.EscapeDataString(email.Trim())}";
            if (!string.IsNullOrWhiteSpace(deviceId)) query += $"&device={Uri.EscapeDataString(deviceId.Trim())}";
            using var req = Istek(HttpMethod.Get, Base + "/tickets/track?" + query, token);
            using var resp = await Http.SendAsync(req);
            // A JSON null body becomes a failed result with a message, so callers always get an
            // object.
            return await resp.Content.ReadFromJsonAsync<TicketDetailDto>() ?? new TicketDetailDto { Ok = false, Error = "Yanıt okunamadı." };
        }
        catch (Exception ex) { return new TicketDetailDto { Ok = false, Error = "Bağlantı hatası: " + ex.Message }; }
    }

    public async Task<(bool ok, string error, TicketMessageDto? mesaj)> YanitlaAsync(TicketReplyRequest payload, string? token)
    {
        try
        {
            using var req = Istek(HttpMethod.Post, Base + "/tickets/reply", token);
            req.Content = System.Net.Http.Json.JsonContent.Create(payload);
            using var resp = await Http.SendAsync(req);
            var body = await resp.Content.ReadFromJsonAsync<ReplyResp>();
            if (body is null) return (false, "Sunucudan yanıt alınamadı.", null);
            return (body.ok, body.error, body.mesaj);
        }
        catch (Exception ex) { return (false, "Bağlantı hatası: " + ex.Message, null); }
    }

    /// <summary>
    /// ReadFromJsonAsync uses web defaults, which match names case-insensitively, so these
    /// lower-case constructor parameters bind to the response fields of the same names.
    /// </summary>
    private sealed record CreateResp(bool ok, string error, TicketSummaryDto? talep);
    private sealed record ListResp(bool ok, List<TicketSummaryDto> talepler);
    private sealed record ReplyResp(bool ok, string error, TicketMessageDto? mesaj);
}
