/*
 * Wraps the server's account, connection-list, device, password and package endpoints behind async
 * methods that build JSON requests against one base address. Methods that take a token send it as
 * a Bearer header. Failures come back as values rather than exceptions: a failed AuthResponse, a
 * null, an empty list or a false flag. AddConnectionToGroupAsync runs a read-modify-write:
 * GetConnectionsSafeAsync fetches the whole list, the group is changed in memory, and
 * SaveConnectionsAsync posts the full list back. All calls go through one static HttpClient, so
 * every instance shares its connections and settings.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using RentaZa.Core.Protocol;

namespace RentaZa.Client;

/// <summary>Üretim sunucusuyla konuşan istemci (HTTPS).</summary>
public sealed class UyeIstemci
{
    /// <summary>
    /// One client for the whole process, built by the factory with a 20-second value; HttpClient is
    /// safe for concurrent requests, so instances need no own copy.
    /// </summary>
    private static readonly HttpClient Http = Core.Wire.DnsCozucu.UretHttpClient(TimeSpan.FromSeconds(20));
    /// <summary>
    /// Trimming the trailing slash lets every path, which starts with "/", join without a double
    /// slash.
    /// </summary>
    private static string Base => "https://server.example/api".TrimEnd('/');

    public async Task<AuthResponse> RegisterAsync(RegisterRequest req)
      => await PostAsync("/register", req);

    public async Task<AuthResponse> LoginAsync(LoginRequest req)
      => await PostAsync("/login", req);

    public async Task<AuthResponse> TwoFactorLoginAsync(TwoFactorLoginRequest req)
      => await PostAsync("/login/2fa", req);

    public async Task ForgotPasswordAsync(string email)
    {
        // The response and any exception are dropped, so the caller never learns whether the
        // request reached the server.
        try { await Http.PostAsJsonAsync(Base + "/forgot-password", new { email }); } catch { }
    }

    public async Task<AuthResponse> ResetPasswordAsync(string email, string code, string newPassword)
      => await PostAsync("/reset-password", new { email, code, newPassword });

    public async Task<(bool ok, string? error)> VerifyEmailAsync(string token, string code)
    {
        try
        {
            // The code travels in the JSON body and the session token in the Authorization header.
            using var msg = new HttpRequestMessage(HttpMethod.Post, Base + "/verify-email") { Content = JsonContent.Create(new { code }) };
            msg.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            var res = await Http.SendAsync(msg);
            var payload = await res.Content.ReadFromJsonAsync<JsonElement>();
            // Success needs an explicit JSON true; a missing "ok" counts as failure, and a
            // non-boolean value makes GetBoolean throw, which the catch reports as an unreachable
            // server.
            var ok = payload.TryGetProperty("ok", out var o) && o.GetBoolean();
            var err = payload.TryGetProperty("error", out var e) ? e.GetString() : null;
            return (ok, err);
        }
        catch (Exception ex) { return (false, "Sunucuya ulaşılamadı: " + ex.Message); }
    }

    /// <summary>
    /// Oturum anahtarıyla doğrulama. (oturum, geçerli yanıt alındı mı) döner.
    /// </summary>
    public async Task<(AuthResponse? auth, bool ok)> MeAsync(string token)
    {
        try
        {
            using var msg = new HttpRequestMessage(HttpMethod.Get, Base + "/me");
            msg.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            var res = await Http.SendAsync(msg);
            // The body is parsed as an AuthResponse even on non-success status codes. The returned
            // true only means a parsable reply arrived; the session's real validity is in the
            // AuthResponse's own fields. A server error (5xx) is no verdict on the session, so it
            // counts as unreachable whatever its body says.
            if ((int)res.StatusCode >= 500) return (Fail("Sunucuya ulaşılamadı: " + (int)res.StatusCode), false);
            // A 4xx reply still lands here, and the server's own AuthResponse body is handed back
            // with ok true.
            var payload = await res.Content.ReadFromJsonAsync<AuthResponse>();
            if (payload is null) return (Fail("Boş yanıt."), false);
            return (payload, true);
        }
        catch (Exception ex) { return (Fail("Sunucuya ulaşılamadı: " + ex.Message), false); }
    }

    /// <summary>
    /// A network failure and a truly empty account both come back as an empty ConnectionsData here,
    /// so writes must use the Safe variant instead.
    /// </summary>
    public async Task<ConnectionsData> GetConnectionsAsync(string token)
        => await GetConnectionsSafeAsync(token) ?? new ConnectionsData();

    /// <summary>
    /// "Bağlan"a basılmadan önce REST ile güncel mevcut listeyi çekip sonuna
    /// eklemek için kullanılan, paylaşılan okuma. Ağ hatasında null döner
    /// (çağıran bunu "yazmayı iptal et" olarak ele almalı); GetConnectionsAsync
    /// bu durumda boş liste döner.
    /// </summary>
    public async Task<ConnectionsData?> GetConnectionsSafeAsync(string token)
    {
        try
        {
            using var msg = new HttpRequestMessage(HttpMethod.Get, Base + "/connections");
            msg.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            var res = await Http.SendAsync(msg);
            // Null means the read failed; a success whose body is JSON null becomes an empty list
            // instead, so writes can still proceed.
            if (!res.IsSuccessStatusCode) return null;
            return await res.Content.ReadFromJsonAsync<ConnectionsData>() ?? new ConnectionsData();
        }
        catch { return null; }
    }

    public async Task<(bool ok, string? error, string? message)> SaveConnectionsAsync(string token, ConnectionsData data)
    {
        try
        {
            using var msg = new HttpRequestMessage(HttpMethod.Post, Base + "/connections")
            { Content = JsonContent.Create(data) };
            msg.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            var res = await Http.SendAsync(msg);
            // Any non-success status gives the same message, without reading the body for a server
            // error text.
            if (!res.IsSuccessStatusCode) return (false, null, "Sunucu yanıt vermedi.");
            var payload = await res.Content.ReadFromJsonAsync<JsonElement>();
            // Unlike VerifyEmailAsync and ClaimDeviceAsync, a missing "ok" counts as success here,
            // so a 2xx body of {} returns (true, null, null).
            var ok = !payload.TryGetProperty("ok", out var o) || o.GetBoolean();
            var err = payload.TryGetProperty("error", out var e) ? e.GetString() : null;
            var msgOut = payload.TryGetProperty("message", out var m) ? m.GetString() : null;
            return (ok, err, msgOut);
        }
        catch (Exception ex) { return (false, null, "Sunucuya ulaşılamadı: " + ex.Message); }
    }

    /// <summary>
    /// "Bağlan": REST ile güncel mevcut listeyi çek → sonuna ekle → kaydet.
    /// </summary>
    public async Task<(bool ok, string? error, string? message)> AddConnectionToGroupAsync(string token, string groupName, string deviceId, string label)
    {
        var gAd = (groupName ?? "").Trim();
        // Keeps only digits, so "123 456-789" becomes "123456789"; an id with no digits, such as
        // "abc", falls back to its trimmed raw form on the next line.
        var temizId = new string((deviceId ?? "").Where(char.IsDigit).ToArray());
        if (string.IsNullOrEmpty(temizId)) temizId = (deviceId ?? "").Trim();
        if (string.IsNullOrEmpty(gAd) || string.IsNullOrEmpty(temizId))
            return (false, "invalid", "Grup adı ve cihaz kimliği zorunludur.");

        // Without a fresh copy the later save would overwrite the server's list with a stale or
        // empty one; a null read cancels the write.
        var data = await GetConnectionsSafeAsync(token);
        if (data is null)
            return (false, "network", "Sunucudaki grup listesi okunamadı. Lütfen bağlantınızı kontrol edin.");
        // Group names match trimmed and case-insensitively, so "Office " finds an existing
        // "office" instead of creating a duplicate group.
        var grp = data.Groups.FirstOrDefault(g => string.Equals((g.Name ?? "").Trim(), gAd, StringComparison.OrdinalIgnoreCase));
        if (grp is null)
        {
            // A new group gets a dashless GUID id and the trimmed name exactly as the caller typed
            // it.
            grp = new ConnGroup { Id = Guid.NewGuid().ToString("N"), Name = gAd };
            data.Groups.Add(grp);
        }
        // With a blank label the device id doubles as the label, e.g. "123456789".
        var etiket = string.IsNullOrWhiteSpace(label) ? temizId : label.Trim();
        // Stored ids are compared both digit-normalized and raw, so a stored "123 456 789" and a
        // stored non-digit "abc" each match the cleaned id and are not added twice.
        var mevcutIdx = grp.Items.FindIndex(c => string.Equals(new string((c.DeviceId ?? "").Where(char.IsDigit).ToArray()), temizId, StringComparison.OrdinalIgnoreCase)
            || string.Equals(c.DeviceId, temizId, StringComparison.OrdinalIgnoreCase));
        // A new entry gets its own GUID; an existing one keeps its Id and DeviceId, only its label
        // changing.
        if (mevcutIdx < 0)
            grp.Items.Add(new ConnItem { Id = Guid.NewGuid().ToString("N"), DeviceId = temizId, Label = etiket });
        else
            // record (with ...): sablon silinmeden sadece Label guncellenir
            grp.Items[mevcutIdx] = grp.Items[mevcutIdx] with { Label = etiket };
        // The whole list, every group included, is posted back, so changes made on the server
        // since the read would be overwritten.
        return await SaveConnectionsAsync(token, data);
    }

    /// <summary>
    /// Cihazı oturumdaki hesaba bağlar (sahiplenir).
    /// </summary>
    public async Task<(bool ok, string? error, string? message)> ClaimDeviceAsync(string token, string deviceId, string ad)
    {
        try
        {
            // The device id and the name are posted as JSON fields "deviceId" and "ad".
            using var msg = new HttpRequestMessage(HttpMethod.Post, Base + "/mydevices/claim")
            { Content = JsonContent.Create(new { deviceId, ad }) };
            msg.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            var res = await Http.SendAsync(msg);
            var payload = await res.Content.ReadFromJsonAsync<JsonElement>();
            var ok = payload.TryGetProperty("ok", out var o) && o.GetBoolean();
            var err = payload.TryGetProperty("error", out var e) ? e.GetString() : null;
            var msgOut = payload.TryGetProperty("message", out var m) ? m.GetString() : null;
            return (ok, err, msgOut);
        }
        catch (Exception ex) { return (false, null, "Sunucuya ulaşılamadı: " + ex.Message); }
    }

    /// <summary>
    /// ReadFromJsonAsync uses web defaults, so camelCase JSON fields such as "deviceId" bind to
    /// these parameters case-insensitively.
    /// </summary>
    public sealed record MyDevice(string DeviceId, string Ad, bool Online);

    public async Task<List<MyDevice>> MyDevicesAsync(string token)
    {
        try
        {
            using var m = new HttpRequestMessage(HttpMethod.Get, Base + "/mydevices");
            m.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            var res = await Http.SendAsync(m);
            // A failed request and an account with no devices both give an empty list.
            if (!res.IsSuccessStatusCode) return new List<MyDevice>();
            return await res.Content.ReadFromJsonAsync<List<MyDevice>>() ?? new List<MyDevice>();
        }
        catch { return new(); }
    }

    /// <summary>
    /// Bir cihaza daha önce kaydedilmiş doğrulama şifresini getirir. Kayıt yoksa veya
    /// istek başarısız olursa null döner.
    /// </summary>
    public async Task<string?> GetConnPasswordAsync(string token, string deviceId)
    {
        try
        {
            // The id is escaped because it goes into the query string rather than a JSON body.
            using var m = new HttpRequestMessage(HttpMethod.Get, Base + "/connpw?deviceId=" + Uri.EscapeDataString(deviceId));
            m.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            var res = await Http.SendAsync(m);
            if (!res.IsSuccessStatusCode) return null;
            var j = await res.Content.ReadFromJsonAsync<JsonElement>();
            // A password comes back only when "ok" is true and "password" exists; a non-string
            // password throws in GetString and the catch turns it into null.
            return j.TryGetProperty("ok", out var o) && o.GetBoolean() && j.TryGetProperty("password", out var p) ? p.GetString() : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Cihaz için kullanılan bağlantı şifresini sunucuya kaydeder.
    /// </summary>
    public async Task SaveConnPasswordAsync(string token, string deviceId, string password)
    {
        try
        {
            using var m = new HttpRequestMessage(HttpMethod.Post, Base + "/connpw")
                { Content = JsonContent.Create(new { deviceId, password }) };
            m.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            // The response status is never checked, so the caller cannot tell a stored password
            // from a rejected one.
            await Http.SendAsync(m);
        }
        catch { }
    }

    /// <summary>Paket/kota durumu.</summary>
    public sealed record PackageStatus(bool Active, int? Seats, string? Period, DateTime? ExpiresUtc, int UsedSeats);

    public async Task<PackageStatus?> GetPackageStatusAsync(string token)
    {
        try
        {
            using var m = new HttpRequestMessage(HttpMethod.Get, Base + "/packages/status");
            m.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            var r = await Http.SendAsync(m);
            if (!r.IsSuccessStatusCode) return null;
            var j = await r.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>();
            // A body that is JSON but not an object, such as an array or null, is treated like a
            // failed request.
            if (j.ValueKind != System.Text.Json.JsonValueKind.Object) return null;
            var active = j.TryGetProperty("active", out var a) && a.GetBoolean();
            // A missing or non-number "seats" stays null; a non-integer number such as 2.5 makes
            // GetInt32 throw, and the catch discards the whole status.
            int? seats = j.TryGetProperty("seats", out var s) && s.ValueKind == System.Text.Json.JsonValueKind.Number ? s.GetInt32() : null;
            var period = j.TryGetProperty("period", out var pe) ? pe.GetString() : null;
            // The expiry is parsed with DateTime.TryParse under the current culture; a string it
            // cannot parse gives null instead of failing the call.
            DateTime? exp = j.TryGetProperty("expiresUtc", out var ex) && ex.ValueKind == System.Text.Json.JsonValueKind.String && DateTime.TryParse(ex.GetString(), out var d) ? d : null;
            // Unlike seats, a missing "usedSeats" defaults to 0, so the record always has a count.
            var used = j.TryGetProperty("usedSeats", out var u) && u.ValueKind == System.Text.Json.JsonValueKind.Number ? u.GetInt32() : 0;
            return new PackageStatus(active, seats, period, exp, used);
        }
        catch { return null; }
    }

    private async Task<AuthResponse> PostAsync<T>(string yol, T govde)
    {
        try
        {
            // The status code is not checked; error replies with a JSON AuthResponse body reach
            // the caller as is, while a non-JSON body throws and becomes a Fail result.
            var res = await Http.PostAsJsonAsync(Base + yol, govde);
            var payload = await res.Content.ReadFromJsonAsync<AuthResponse>();
            return payload ?? Fail("Boş yanıt.");
        }
        catch (Exception ex) { return Fail("Sunucuya ulaşılamadı: " + ex.Message); }
    }

    /// <summary>
    /// Every local failure is shaped like a server reply, so callers read Ok and Error the same way
    /// in both cases.
    /// </summary>
    private static AuthResponse Fail(string m) => new() { Ok = false, Error = m };
}
