using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using RentaZa.Core.Protocol;

namespace RentaZa.Panel;

/// <summary>
/// Üyelik sunucusu istemcisi — standart REST (`POST /api/auth/*`, `GET /api/me`).
/// Oturum, kalıcı saklanan Access Token ile sürdürülür; şifre her açılışta
/// sorulmaz. Site deploysuz: uçlar uygulamanın gömülü adresinde sabittir.
/// </summary>
public sealed class MembershipClient
{
    /// <summary>
    /// TrimEnd strips any trailing slash, so paths, which all start with "/", join with a single
    /// slash.
    /// </summary>
    private static string Base => "https://membership.example/api".TrimEnd('/');
    /// <summary>
    /// One static client is shared by every instance and reused across all calls.
    /// </summary>
    private static readonly HttpClient Http = RentaZa.Core.Wire.DnsCozucu.UretHttpClient(
        TimeSpan.FromSeconds(20));   // ilk TLS el sıkışması yavaş (özellikle IPv6’da)

    /// <summary>Yeni üye kaydı. Başarı hâlinde Token dolar (e-posta doğrulamaya hazır).</summary>
    public async Task<AuthResponse> RegisterAsync(RegisterRequest req)
        => await PostAsync("/register", req);

    /// <summary>Oturum açma. Başarı hâlinde Token dolar.</summary>
    public async Task<AuthResponse> LoginAsync(LoginRequest req)
        => await PostAsync("/login", req);

    /// <summary>2FA doğrulama adımı — ilk yanıtın Requires2FA işaretine verilen yanıt.</summary>
    public async Task<AuthResponse> TwoFactorLoginAsync(TwoFactorLoginRequest req)
        => await PostAsync("/login/2fa", req);

    /// <summary>Şifre sıfırlama — e-postaya tek kullanımlık 6 haneli kod gönderir.</summary>
    public async Task ForgotPasswordAsync(string email)
    {
        try
        {
            // Neither the status nor the body is read. Every outcome, including a network error,
            // looks the same to the caller.
            await Http.PostAsJsonAsync(Base + "/forgot-password", new { email });
        }
        catch { /* ağ yok — kullanıcıya yine de her zamanki mesaj gösterilir */ }
    }

    /// <summary>Kodu + yeni şifreyi gönderip şifreyi değiştirir.</summary>
    public async Task<AuthResponse> ResetPasswordAsync(string email, string code, string newPassword)
        => await PostAsync("/reset-password", new { email, code, newPassword });

    /// <summary>6 haneli kodla hesabı doğrular. Başarı: (true, null); hata: (false, hata metni).</summary>
    public async Task<(bool ok, string? error)> VerifyEmailAsync(string token, string code)
    {
        try
        {
            using var msg = new HttpRequestMessage(HttpMethod.Post, Base + "/verify-email");
            msg.Headers.Authorization = new("Bearer", token);
            msg.Content = JsonContent.Create(new { code });
            var resp = await Http.SendAsync(msg);
            var el = await resp.Content.ReadFromJsonAsync<JsonElement>();
            // GetBoolean throws when "ok" is not a boolean, and a non-JSON or non-object body
            // throws too. Both end in the catch with the unreachable message.
            bool ok = el.TryGetProperty("ok", out var o) && o.GetBoolean();
            return (ok, el.TryGetProperty("error", out var e) ? e.GetString() : null);
        }
        catch (Exception ex) { return (false, Loc.T("Err_ServerUnreachable") + ex.Message); }
    }

    /// <summary>Doğrulama kodunu yeniden gönderir (oturum gerekir).</summary>
    public async Task ResendVerificationAsync(string token)
    {
        try
        {
            using var msg = new HttpRequestMessage(HttpMethod.Post, Base + "/verify-email/resend");
            msg.Headers.Authorization = new("Bearer", token);
            await Http.SendAsync(msg);
        }
        catch { /* sessiz */ }
    }

    /// <summary>2FA durumu.</summary>
    public async Task<TwoFactorStatusResponse> TwoFactorStatusAsync(string token)
    {
        try
        {
            using var msg = new HttpRequestMessage(HttpMethod.Get, Base + "/2fa/status");
            msg.Headers.Authorization = new("Bearer", token);
            var resp = await Http.SendAsync(msg);
            // Any failure returns a default-constructed status, so a network error cannot be told
            // apart from that default state.
            return await resp.Content.ReadFromJsonAsync<TwoFactorStatusResponse>() ?? new();
        }
        catch { return new TwoFactorStatusResponse(); }
    }

    /// <summary>2FA kurulum başlangıcı — sır ve şema linki.</summary>
    public async Task<TwoFactorSetupResponse> TwoFactorSetupAsync(string token)
    {
        try
        {
            using var msg = new HttpRequestMessage(HttpMethod.Post, Base + "/2fa/setup");
            msg.Headers.Authorization = new("Bearer", token);
            var resp = await Http.SendAsync(msg);
            // A JSON null body gives the empty-response error instead of a null result.
            return (await resp.Content.ReadFromJsonAsync<TwoFactorSetupResponse>())
                   ?? new() { Ok = false, Error = Loc.T("Err_EmptyResponse") };
        }
        catch (Exception ex) { return new() { Ok = false, Error = Loc.T("Err_ServerUnreachable") + ex.Message }; }
    }

    /// <summary>2FA kurulum onayı. Başarıda kurtarma kodları döner.</summary>
    public async Task<TwoFactorConfirmResponse> TwoFactorConfirmAsync(string token, string code)
    {
        try
        {
            using var msg = new HttpRequestMessage(HttpMethod.Post, Base + "/2fa/confirm");
            msg.Headers.Authorization = new("Bearer", token);
            msg.Content = JsonContent.Create(new TwoFactorConfirmRequest { Code = code });
            var resp = await Http.SendAsync(msg);
            return (await resp.Content.ReadFromJsonAsync<TwoFactorConfirmResponse>())
                   ?? new() { Ok = false, Error = Loc.T("Err_EmptyResponse") };
        }
        catch (Exception ex) { return new() { Ok = false, Error = Loc.T("Err_ServerUnreachable") + ex.Message }; }
    }

    /// <summary>2FA'yı kapatır; şifreyle korumalı.</summary>
    public async Task<(bool ok, string? error)> TwoFactorDisableAsync(string token, string password)
    {
        try
        {
            using var msg = new HttpRequestMessage(HttpMethod.Post, Base + "/2fa/disable");
            msg.Headers.Authorization = new("Bearer", token);
            msg.Content = JsonContent.Create(new DisableTwoFactorRequest { Password = password });
            var resp = await Http.SendAsync(msg);
            var el = await resp.Content.ReadFromJsonAsync<JsonElement>();
            // Same rule as email verification: only a boolean true "ok" counts, and a malformed
            // body ends in the catch.
            bool ok = el.TryGetProperty("ok", out var o) && o.GetBoolean();
            return (ok, el.TryGetProperty("error", out var e) ? e.GetString() : null);
        }
        catch (Exception ex) { return (false, Loc.T("Err_ServerUnreachable") + ex.Message); }
    }

    /// <summary>
    /// Hesap silme ön izlemesi — sunucu tarafı. Alanlar yalnızca <c>admin</c> hesaplar için
    /// anlamlı; alt kullanıcı (<c>altHesapMi</c>) silemez.
    /// </summary>
    public async Task<(bool ok, string email, int altKullanici, int cihaz, bool altHesapMi, bool ikiAdimli)>
        HesapSilmeOnizlemeAsync(string token)
    {
        try
        {
            using var msg = new HttpRequestMessage(HttpMethod.Get, Base + "/account/delete-preview");
            msg.Headers.Authorization = new("Bearer", token);
            var resp = await Http.SendAsync(msg);
            var el = await resp.Content.ReadFromJsonAsync<JsonElement>();
            bool ok = el.TryGetProperty("ok", out var o) && o.GetBoolean();
            // On refusal or failure every field is empty, zero or false. Callers cannot tell a
            // network error from a refused preview.
            if (!ok) return (false, "", 0, 0, false, false);
            return (true,
                    el.TryGetProperty("email", out var e) ? e.GetString() ?? "" : "",
                    el.TryGetProperty("altKullanici", out var ak) ? ak.GetInt32() : 0,
                    el.TryGetProperty("cihaz", out var c) ? c.GetInt32() : 0,
                    el.TryGetProperty("altHesapMi", out var a) && a.GetBoolean(),
                    el.TryGetProperty("ikiAdimli", out var f) && f.GetBoolean());
        }
        catch { return (false, "", 0, 0, false, false); }
    }

    /// <summary>Hesabı ve tüm verisini kalıcı siler — yanlışlıkla silinmeye karşı ayrı
    /// onay (şifre + varsa doğrulama uygulaması kodu) sunucuda da doğrulanır.</summary>
    public async Task<(bool ok, string? error)> HesabiSilAsync(string token, string password, string? totpCode)
    {
        try
        {
            using var msg = new HttpRequestMessage(HttpMethod.Post, Base + "/account/delete");
            msg.Headers.Authorization = new("Bearer", token);
            // TotpCode is sent as given, null included, for accounts without a second step.
            msg.Content = JsonContent.Create(new DeleteAccountRequest { Password = password, TotpCode = totpCode });
            var resp = await Http.SendAsync(msg);
            var el = await resp.Content.ReadFromJsonAsync<JsonElement>();
            bool ok = el.TryGetProperty("ok", out var o) && o.GetBoolean();
            return (ok, el.TryGetProperty("error", out var e) ? e.GetString() : null);
        }
        catch (Exception ex) { return (false, Loc.T("Err_ServerUnreachable") + ex.Message); }
    }

    /// <summary>Şifre değiştirme (oturum gerekir); 401'de oturum süresi doldu hatası döner.</summary>
    public async Task<AuthResponse> ChangePasswordAsync(string token, ChangePasswordRequest req)
    {
        try
        {
            using var msg = new HttpRequestMessage(HttpMethod.Post, Base + "/change-password");
            msg.Headers.Authorization = new("Bearer", token);
            msg.Content = JsonContent.Create(req);
            var resp = await Http.SendAsync(msg);
            // 401 is handled before the body is read. Any other status is passed through as
            // whatever AuthResponse its body holds.
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
                return Fail(Loc.T("Err_SessionExpired"));
            return await resp.Content.ReadFromJsonAsync<AuthResponse>() ?? Fail(Loc.T("Err_EmptyResponse"));
        }
        catch (Exception ex) { return Fail(Loc.T("Err_ServerUnreachable") + ex.Message); }
    }

    /// <summary>
    /// Kalıcı token ile oturumu dener (<c>GET /api/me</c>). <c>serverKnows</c> yalnızca
    /// sunucu kesin bir cevap verdiğinde <c>true</c> olur; ağ / geçici hatada <c>false</c>
    /// döner. Başarısız ilk denemeden sonra bir kez daha denenir.
    /// </summary>
    public async Task<(AuthResponse resp, bool serverKnows)> MeAsync(string token)
    {
        const int toplamDeneme = 2;
        // At most two requests are made per call, with a 500 ms pause between them.
        for (int deneme = 0; deneme < toplamDeneme; deneme++)
        {
            // Geçici ağ hatası (istisna) geçersiz oturum sayılmaz.
            try
            {
                using var msg = new HttpRequestMessage(HttpMethod.Get, Base + "/me");
                msg.Headers.Authorization = new("Bearer", token);
                // A body that is not valid JSON throws here and is handled like a network failure.
                // It is retried and never reported as a definite answer. So is a server error
                // (5xx), whatever its body says: it is no verdict on the session.
                var yanit = await Http.SendAsync(msg);
                if ((int)yanit.StatusCode >= 500) throw new HttpRequestException(((int)yanit.StatusCode).ToString());
                var obj = await yanit.Content.ReadFromJsonAsync<AuthResponse>();
                if (obj == null)
                {
                    // A null body gets one retry after 500 ms. On the second attempt it returns
                    // the empty-response error with serverKnows false.
                    if (deneme == 0) { await Task.Delay(500); continue; }
                    return (Fail(Loc.T("Err_EmptyResponse")), false);
                }
                // Any body that deserializes counts as a definite answer, even when its Ok is
                // false. Only a null body, a server error or an exception leaves serverKnows false.
                return (obj, true);           // sunucu kesin cevap verdi
            }
            catch (Exception ex)
            {
                if (deneme == 0) { await Task.Delay(500); }   // bir kez daha dene
                else return (Fail(Loc.T("Err_ServerUnreachable") + ex.Message), false);
            }
        }
        return (Fail(Loc.T("Err_ServerUnreachable")), false);
    }

    /// <summary>Üyenin cihazlarını/grup hiyerarşisini sunucudan çeker (kaynak gerçek tek).</summary>
    public async Task<ConnectionsData?> GetConnectionsAsync(string token)
    {
        try
        {
            using var msg = new HttpRequestMessage(HttpMethod.Get, Base + "/connections");
            msg.Headers.Authorization = new("Bearer", token);
            var resp = await Http.SendAsync(msg);
            if (!resp.IsSuccessStatusCode) return null;   // bağlantılısınız ama sunucu hatalı
            // Paneldeki HTTP istemcisi katı büyük/küçük harfle okur — güvenli yol JsonElement.
            var root = await resp.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>();
            // A false or missing "ok" returns null, like a non-2xx status or a network failure.
            if (root.TryGetProperty("ok", out var ok) && ok.GetBoolean())
                return new ConnectionsData
                {
                    Groups = TreeCodec.ListeCoz(root, "groups"),
                    Devices = TreeCodec.ListeCoz(root, "devices"),
                };
            return null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Cihaz bu hesaba sahip çıkar (sadece yeni — başkasınınkine 409).
    /// Başarısız: Reason = "taken" / "seatlimit" veya diğer hata kodu.
    /// Ağ hatasında bir kez yeniden denenir.
    /// </summary>
    public async Task<(bool ok, string? reason, string? message)> ClaimDeviceAsync(string token, string deviceId, string ad)
    {
        // Only an exception is retried, once after 500 ms. Any reply whose body parses returns at
        // once, whatever its status.
        for (int deneme = 0; deneme < 2; deneme++)
        {
            try
            {
                using var msg = new HttpRequestMessage(HttpMethod.Post, Base + "/mydevices/claim");
                msg.Headers.Authorization = new("Bearer", token);
                msg.Content = JsonContent.Create(new { deviceId, ad });
                // The status code is not checked, and ok, error and message come only from the
                // body. A refusal is told apart from other failures only by the "error" field.
                var resp = await Http.SendAsync(msg);
                var el = await resp.Content.ReadFromJsonAsync<JsonElement>();
                bool ok = el.TryGetProperty("ok", out var o) && o.GetBoolean();
                return (ok,
                        el.TryGetProperty("error", out var e) ? e.GetString() : null,
                        el.TryGetProperty("message", out var m) ? m.GetString() : null);
            }
            catch (Exception ex)
            {
                if (deneme == 0) { await Task.Delay(500); }   // bir kez daha dene
                else return (false, null, Loc.T("Err_ServerUnreachable") + ex.Message);
            }
        }
        return (false, null, Loc.T("Err_ServerUnreachable"));
    }

    /// <summary>Hesabın sahipli cihaz listesi + çevrimiçi durumu (5 dk pencere).</summary>
    public async Task<List<MyDevice>> MyDevicesAsync(string token)
    {
        try
        {
            using var msg = new HttpRequestMessage(HttpMethod.Get, Base + "/mydevices");
            msg.Headers.Authorization = new("Bearer", token);
            var resp = await Http.SendAsync(msg);
            // The status code is not checked. An error body without "devices" also yields an empty
            // list.
            var el = await resp.Content.ReadFromJsonAsync<JsonElement>();
            var list = new List<MyDevice>();
            // GetProperty throws when an entry lacks deviceId, ad or online. One malformed entry
            // therefore empties the whole list through the catch.
            if (el.TryGetProperty("devices", out var arr))
                foreach (var d in arr.EnumerateArray())
                    list.Add(new MyDevice(
                        d.GetProperty("deviceId").GetString() ?? "",
                        d.GetProperty("ad").GetString() ?? "",
                        d.GetProperty("online").GetBoolean()));
            return list;
        }
        catch { return []; }
    }

    /// <summary>Cihaz bağlantı şifresini sunucudan alır (yalnızca hesap sahibi).</summary>
    public async Task<string?> GetConnPasswordAsync(string token, string deviceId)
    {
        try
        {
            // The device id is escaped because it is placed in the query string.
            using var msg = new HttpRequestMessage(HttpMethod.Get, Base + "/connpw?deviceId=" + Uri.EscapeDataString(deviceId));
            msg.Headers.Authorization = new("Bearer", token);
            var resp = await Http.SendAsync(msg);
            // A non-2xx status, a missing or false "ok", or a missing "password" all give null,
            // the same as a network error.
            if (!resp.IsSuccessStatusCode) return null;
            var el = await resp.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>();
            if (el.TryGetProperty("ok", out var ok) && ok.GetBoolean() &&
                el.TryGetProperty("password", out var p))
                return p.GetString();
            return null;
        }
        catch { return null; }
    }

    /// <summary>Cihaz bağlantı şifresini sunucuya kaydeder (opsiyonel — kullanıcı kaydederse).</summary>
    public async Task SaveConnPasswordAsync(string token, string deviceId, string password)
    {
        try
        {
            using var msg = new HttpRequestMessage(HttpMethod.Post, Base + "/connpw");
            msg.Headers.Authorization = new("Bearer", token);
            msg.Content = JsonContent.Create(new { deviceId, password });
            // The response is ignored, so the caller gets no sign of whether the password was
            // stored.
            await Http.SendAsync(msg);
        }
        catch { /* sessiz geç */ }
    }

    /// <summary>Çevrimdışı hesap cihazını uyandırır.</summary>
    /// <returns>(ok, via, error) — via = "magic" | "queued"; error = hata kodu</returns>
    public async Task<(bool ok, string? via, string? error)> WakeAsync(string token, string deviceId)
    {
        try
        {
            using var msg = new HttpRequestMessage(HttpMethod.Post, Base + "/wake");
            msg.Headers.Authorization = new("Bearer", token);
            msg.Content = JsonContent.Create(new { deviceId });
            // The status code is not checked. ok, via and error are read from whatever JSON comes
            // back, and a missing "ok" means false.
            var resp = await Http.SendAsync(msg);
            var el = await resp.Content.ReadFromJsonAsync<JsonElement>();
            bool ok = el.TryGetProperty("ok", out var okEl) && okEl.GetBoolean();
            var via = el.TryGetProperty("via", out var v) ? v.GetString() : null;
            var error = el.TryGetProperty("error", out var e) ? e.GetString() : null;
            return (ok, via, error);
        }
        catch (Exception ex)
        {
            return (false, null, Loc.T("Err_ServerUnreachable") + ex.Message);
        }
    }

    /// <summary>
    /// Hesabın paket durumu:
    /// <c>Active</c> — paket etkin mi; <c>Seats</c> — eşzamanlı koltuk tavanı (null = sınırsız);
    /// <c>Period</c> — "monthly"/"yearly"/"lifetime" (null = bilinmiyor); <c>ExpiresUtc</c> —
    /// mutlak bitiş zamanı (null = ömür boyu veya eski sunucu); <c>UsedSeats</c> — bu hesabın
    /// sunucuda şu an kullandığı koltuk sayısı.
    /// Sunucu bu alanları göndermiyorsa <see cref="ExpiresUtc"/> null kalır.
    /// </summary>
    public sealed record PackageStatus(bool Active, int? Seats, string? Period, DateTime? ExpiresUtc, int UsedSeats);

    /// <summary>Başka bir hesabın paylaştığı tekil cihaz.</summary>
    public sealed record SharedDeviceInfo(string DeviceId, string Label);

    /// <summary>Başka bir hesabın paylaştığı grup ve içindeki cihazlar.</summary>
    public sealed record SharedGroupInfo(string Id, string Name, List<SharedDeviceInfo> Items);

    /// <summary>Oturum açan hesaba doğrudan paylaşılmış gruplar + tekil cihazlar — bkz. <see cref="GetMyGrantsAsync"/>.</summary>
    public sealed record MyGrantsResult(List<SharedGroupInfo> Groups, List<SharedDeviceInfo> Devices);

    /// <summary>Hesabın paket durumunu üyelik sunucusundan sorgular.</summary>
    public async Task<PackageStatus?> GetPackageStatusAsync(string token)
    {
        try
        {
            using var msg = new HttpRequestMessage(HttpMethod.Get, Base + "/packages/status");
            msg.Headers.Authorization = new("Bearer", token);
            var resp = await Http.SendAsync(msg);
            if (!resp.IsSuccessStatusCode) return null;
            var el = await resp.Content.ReadFromJsonAsync<JsonElement>();
            // A missing or false "ok" returns null, the same result as a network error.
            if (!(el.TryGetProperty("ok", out var ok) && ok.GetBoolean())) return null;
            bool active = el.TryGetProperty("active", out var a) && a.GetBoolean();
            // Seats is read only when it is a JSON number. Null, a missing field or another kind
            // all give null, which the record treats as unlimited.
            int? seats = el.TryGetProperty("seats", out var se) && se.ValueKind == JsonValueKind.Number ? se.GetInt32() : null;
            string? period = el.TryGetProperty("period", out var per) && per.ValueKind == JsonValueKind.String ? per.GetString() : null;
            // GetDateTime accepts ISO 8601 text only. Any other string throws, and the whole
            // status becomes null through the catch.
            DateTime? expires = el.TryGetProperty("expiresUtc", out var ex) && ex.ValueKind == JsonValueKind.String
                ? ex.GetDateTime() : null;
            // usedSeats has no kind check, so a non-number value throws and the whole status comes
            // back null.
            int used = el.TryGetProperty("usedSeats", out var u) ? u.GetInt32() : 0;
            return new PackageStatus(active, seats, period, expires, used);
        }
        catch { return null; }   // ağ/geçici hata → null
    }

    /// <summary>Oturum açan hesaba doğrudan paylaşılmış grupları + tekil cihazları sunucudan çeker.</summary>
    public async Task<MyGrantsResult?> GetMyGrantsAsync(string token)
    {
        try
        {
            using var msg = new HttpRequestMessage(HttpMethod.Get, Base + "/mygrants");
            msg.Headers.Authorization = new("Bearer", token);
            var resp = await Http.SendAsync(msg);
            if (!resp.IsSuccessStatusCode) return null;
            var el = await resp.Content.ReadFromJsonAsync<JsonElement>();
            if (!(el.TryGetProperty("ok", out var ok) && ok.GetBoolean())) return null;

            var groups = new List<SharedGroupInfo>();
            if (el.TryGetProperty("groups", out var gArr) && gArr.ValueKind == JsonValueKind.Array)
                foreach (var g in gArr.EnumerateArray())
                {
                    var items = new List<SharedDeviceInfo>();
                    // The arrays are kind-checked, but each entry uses GetProperty. A missing id,
                    // name, deviceId or label turns the whole result into null.
                    if (g.TryGetProperty("items", out var iArr) && iArr.ValueKind == JsonValueKind.Array)
                        foreach (var it in iArr.EnumerateArray())
                            items.Add(new SharedDeviceInfo(
                                it.GetProperty("deviceId").GetString() ?? "",
                                it.GetProperty("label").GetString() ?? ""));
                    groups.Add(new SharedGroupInfo(
                        g.GetProperty("id").GetString() ?? "",
                        g.GetProperty("name").GetString() ?? "",
                        items));
                }

            var devices = new List<SharedDeviceInfo>();
            // A missing or non-array "devices" gives an empty list, not null.
            if (el.TryGetProperty("devices", out var dArr) && dArr.ValueKind == JsonValueKind.Array)
                foreach (var d in dArr.EnumerateArray())
                    devices.Add(new SharedDeviceInfo(
                        d.GetProperty("deviceId").GetString() ?? "",
                        d.GetProperty("label").GetString() ?? ""));

            return new MyGrantsResult(groups, devices);
        }
        catch { return null; }
    }

    /// <summary>Hesabın sahipli cihaz listesinden bir cihazı siler; silindiyse true.</summary>
    public async Task<bool> RemoveDeviceAsync(string token, string deviceId)
    {
        try
        {
            using var msg = new HttpRequestMessage(HttpMethod.Post, Base + "/mydevices/remove");
            msg.Headers.Authorization = new("Bearer", token);
            msg.Content = JsonContent.Create(new { deviceId });
            // Only an answer with "ok": true counts as removed.
            var el = await (await Http.SendAsync(msg)).Content.ReadFromJsonAsync<JsonElement>();
            return el.TryGetProperty("ok", out var okEl) && okEl.GetBoolean();
        }
        catch { return false; }
    }

    // --- Alt kullanıcı yönetimi ---
    // Yazma uçları "{ ok, error? }" (+ oluşturulan şifre) döner — ortak yardımcıyla işlenir.

    /// <summary>Alt kullanıcı bilgisi (`GET /api/subusers` listesi; şifre/hash dönmez).</summary>
    public sealed record SubUserInfo(Guid Id, string Ad, string KullaniciAdi, bool Aktif, bool KendiListesi);

    /// <summary>Bir ana hesabın bir alt kullanıcıya yaptığı tek bir verili erişim (grup/cihaz) — bkz. <see cref="ListAccessGrantsAsync"/>.</summary>
    public sealed record AccessGrantInfo(Guid Id, string Tur, string? GrupId, string? CihazId);

    /// <summary>Alt kullanıcı yazma uçlarının ortak sonucu — <see cref="SubUserWriteResult.OturumDustu"/> `true` iken çağıran kod oturumu reddetmeli (token iptal edildi/geçersiz).</summary>
    public sealed record SubUserWriteResult(bool Ok, bool OturumDustu, string? Error, string? GeneratedPassword);

    /// <summary>Tüm alt kullanıcıları listeler (`GET /api/subusers`). <c>oturumDustu</c> sunucu 401 döndüğünde <c>true</c> olur.</summary>
    public async Task<(bool oturumDustu, List<SubUserInfo> liste)> ListSubUsersAsync(string token)
    {
        var (oturumDustu, el) = await GetJsonAsync(token, "/subusers");
        var liste = new List<SubUserInfo>();
        // A network failure also lands here, with an empty list and oturumDustu false. It looks
        // the same as an account with no sub-users.
        if (oturumDustu || el.ValueKind != JsonValueKind.Array) return (oturumDustu, liste);
        foreach (var j in el.EnumerateArray())
        {
            // Entries without a parsable Guid id are skipped rather than failing the whole list.
            if (!Guid.TryParse(Metin(j, "id"), out var id)) continue;
            // aktif and kendiListesi are true only for a JSON literal true. A missing field or any
            // other value reads as false.
            liste.Add(new SubUserInfo(
                id,
                Metin(j, "ad") ?? "",
                Metin(j, "kullaniciAdi") ?? "",
                j.TryGetProperty("aktif", out var a) && a.ValueKind == JsonValueKind.True,
                j.TryGetProperty("kendiListesi", out var k) && k.ValueKind == JsonValueKind.True));
        }
        return (false, liste);
    }

    /// <summary>Yeni alt kullanıcı oluşturur; <paramref name="password"/> <c>null</c> ise sunucu şifre üretir ve yalnızca bu çağrının cevabında döndürür.</summary>
    public Task<SubUserWriteResult> CreateSubUserAsync(string token, string ad, string kullaniciAdi, string? password)
        => PostSubUserAsync(token, HttpMethod.Post, "/subusers", new { ad, kullaniciAdi, sifre = password });

    /// <summary>Şifre sıfırlama — yeni şifreyi sunucu üretir, yalnızca bu çağrının cevabında döner.</summary>
    public Task<SubUserWriteResult> ResetSubUserPasswordAsync(string token, Guid id)
        => PostSubUserAsync(token, HttpMethod.Post, $"/subusers/{id}/reset-password", new { sifre = (string?)null });

    /// <summary>Aktif/pasif ayarlar.</summary>
    public Task<SubUserWriteResult> SetSubUserActiveAsync(string token, Guid id, bool aktif)
        => PostSubUserAsync(token, HttpMethod.Post, $"/subusers/{id}/active", new { aktif });

    /// <summary>"Kendi listesi" ayarını açar/kapatır.</summary>
    public Task<SubUserWriteResult> SetSubUserOwnListAsync(string token, Guid id, bool kendiListesi)
        => PostSubUserAsync(token, HttpMethod.Post, $"/subusers/{id}/own-list", new { kendiListesi });

    /// <summary>Alt kullanıcıyı siler.</summary>
    public Task<SubUserWriteResult> DeleteSubUserAsync(string token, Guid id)
        => PostSubUserAsync(token, HttpMethod.Delete, $"/subusers/{id}", null);

    /// <summary>Bir alt kullanıcının mevcut verili erişimlerini listeler (`GET /api/subusers/{id}/access`). <c>oturumDustu</c> sunucu 401 döndüğünde <c>true</c> olur.</summary>
    public async Task<(bool oturumDustu, List<AccessGrantInfo> liste)> ListAccessGrantsAsync(string token, Guid id)
    {
        var (oturumDustu, el) = await GetJsonAsync(token, $"/subusers/{id}/access");
        var liste = new List<AccessGrantInfo>();
        if (oturumDustu || el.ValueKind != JsonValueKind.Object) return (oturumDustu, liste);
        // "ok": false yields an empty list without marking the session dropped, while a missing
        // "ok" is accepted.
        if (el.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.False) return (false, liste);
        if (!el.TryGetProperty("grants", out var arr) || arr.ValueKind != JsonValueKind.Array) return (false, liste);
        foreach (var j in arr.EnumerateArray())
        {
            // Grants without a parsable Guid id are skipped.
            if (!Guid.TryParse(Metin(j, "id"), out var gid)) continue;
            liste.Add(new AccessGrantInfo(gid, Metin(j, "tur") ?? "", Metin(j, "grupId"), Metin(j, "cihazId")));
        }
        return (false, liste);
    }

    /// <summary>Tüm bir grubu verir.</summary>
    public Task<SubUserWriteResult> GrantGroupAsync(string token, Guid id, string grupId)
        => PostSubUserAsync(token, HttpMethod.Post, $"/subusers/{id}/access/grant-group", new { grupId });

    /// <summary>Tek bir cihaza (grup üyeliğinden bağımsız) verir.</summary>
    public Task<SubUserWriteResult> GrantDeviceAsync(string token, Guid id, string deviceId)
        => PostSubUserAsync(token, HttpMethod.Post, $"/subusers/{id}/access/grant-device", new { deviceId });

    /// <summary>Verilen gruptan bir cihazı çıkarır (kara liste).</summary>
    public Task<SubUserWriteResult> ExcludeDeviceAsync(string token, Guid id, string grupId, string deviceId)
        => PostSubUserAsync(token, HttpMethod.Post, $"/subusers/{id}/access/exclude-device", new { grupId, deviceId });

    /// <summary>Bir erişimi geri alır.</summary>
    public Task<SubUserWriteResult> RevokeGrantAsync(string token, Guid id, Guid grantId)
        => PostSubUserAsync(token, HttpMethod.Post, $"/subusers/{id}/access/revoke", new { grantId });

    private async Task<SubUserWriteResult> PostSubUserAsync(string token, HttpMethod method, string path, object? body)
    {
        // Exceptions end with Ok false and the raw exception message, without the localized prefix
        // the other methods add. This includes a non-JSON body, or a JSON root that is not an
        // object, where TryGetProperty throws.
        try
        {
            using var msg = new HttpRequestMessage(method, Base + path);
            msg.Headers.Authorization = new("Bearer", token);
            // With a null body, as for delete, the request carries no content.
            if (body != null) msg.Content = JsonContent.Create(body);
            var resp = await Http.SendAsync(msg);
            // 401 is checked before the body is read. It is the only path that sets OturumDustu,
            // and Error is then the fixed code "session", not a localized text.
            if (resp.StatusCode == HttpStatusCode.Unauthorized) return new(false, true, "session", null);
            var el = await resp.Content.ReadFromJsonAsync<JsonElement>();
            // Ok is true only for a JSON literal true. A string "true", a missing field or any
            // other value gives false.
            return new(
                el.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True,
                false,
                Metin(el, "error"),
                Metin(el, "generatedPassword"));
        }
        catch (Exception ex) { return new(false, false, ex.Message, null); }
    }

    private async Task<(bool oturumDustu, JsonElement el)> GetJsonAsync(string token, string path)
    {
        // A network error returns (false, default), so callers show an empty list rather than a
        // dropped session.
        try
        {
            using var msg = new HttpRequestMessage(HttpMethod.Get, Base + path);
            msg.Headers.Authorization = new("Bearer", token);
            var resp = await Http.SendAsync(msg);
            // The default JsonElement has ValueKind Undefined, which the callers' kind checks
            // reject.
            if (resp.StatusCode == HttpStatusCode.Unauthorized) return (true, default);
            var el = await resp.Content.ReadFromJsonAsync<JsonElement>();
            return (false, el);
        }
        catch { return (false, default); }
    }

    /// <summary>
    /// Returns null unless j is an object holding a string under that name. It is usable on a
    /// default or non-object element, where TryGetProperty alone would throw.
    /// </summary>
    private static string? Metin(JsonElement j, string ad)
        => j.ValueKind == JsonValueKind.Object && j.TryGetProperty(ad, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>Üyenin cihaz/grup hiyerarşisini sunucuya yazar (panelde hesapla senkron için).</summary>
    public async Task<(bool ok, string? reason, string? message)> SaveConnectionsAsync(string token, ConnectionsData data)
    {
        try
        {
            using var msg = new HttpRequestMessage(HttpMethod.Post, Base + "/connections");
            msg.Headers.Authorization = new("Bearer", token);
            msg.Content = JsonContent.Create(data);
            var resp = await Http.SendAsync(msg);
            // Any non-2xx status returns (false, null, null) before the body is read, so the
            // server's reason and message are never seen for those responses.
            if (!resp.IsSuccessStatusCode)
                return (false, null, null);
            var el = await resp.Content.ReadFromJsonAsync<JsonElement>();
            // A missing "ok" field counts as success here, unlike the other calls, which require
            // "ok": true. A non-boolean "ok" throws and ends in the catch as (false, null, null).
            bool ok = !el.TryGetProperty("ok", out var o) || o.GetBoolean();
            var reason = el.TryGetProperty("error", out var err) ? err.GetString() : null;
            var message = el.TryGetProperty("message", out var m) ? m.GetString() : null;
            return (ok, reason, message);
        }
        catch { return (false, null, null); }
    }

    /// <summary>Hesabın sahipli bir cihazı. Online = sunucunun son 5 dk kalp atışı.</summary>
    public sealed record MyDevice(string DeviceId, string Ad, bool Online);

    private static async Task<AuthResponse> PostAsync(string path, object body)
    {
        try
        {
            // No Authorization header is sent, since these calls run before a token exists. Any
            // status is deserialized as AuthResponse, so server-side errors arrive through its Ok
            // and Error.
            var resp = await Http.PostAsJsonAsync(Base + path, body);
            return await resp.Content.ReadFromJsonAsync<AuthResponse>()
                   ?? Fail(Loc.T("Err_EmptyResponse"));
        }
        catch (Exception ex)
        {
            return Fail(Loc.T("Err_ServerUnreachable") + ex.Message);
        }
    }

    /// <summary>
    /// Client-side failures use the same shape as server replies, so callers check Ok and Error the
    /// same way for both.
    /// </summary>
    private static AuthResponse Fail(string err) => new() { Ok = false, Error = err };
}
