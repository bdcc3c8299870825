// Stand-in for the real membership and billing server (https://server.example/api for the Client's
// UyeIstemci, https://membership.example/api for the Panel's MembershipClient): accounts, e-mail
// and reset codes (printed on the console, no mail is sent), two-factor TOTP, address book, device
// claims and package status. Billing answers unpaid unless a test calls Depo.PaketVer.
using OtpNet;
using RentaZa.Core.Protocol;

namespace RentaZaSunucu;

public static class UyelikUclari
{
    record EpostaGovde(string? Email);
    record SifirlaGovde(string? Email, string? Code, string? NewPassword);
    record KodGovde(string? Code);
    record CihazGovde(string? DeviceId, string? Ad);
    record SifreGovde(string? DeviceId, string? Password);

    const string HataliGiris = "E-posta veya şifre hatalı.";

    public static void UyelikUclariniEkle(this WebApplication app)
    {
        var d = app.Services.GetRequiredService<Depo>();
        var api = app.MapGroup("/api");

        api.MapPost("/register", (RegisterRequest r) =>
        {
            var email = (r.Email ?? "").Trim();
            if (!email.Contains('@') || email.Length < 3) return Hata("Geçerli bir e-posta adresi girin.");
            if ((r.Password ?? "").Length < 6) return Hata("Şifre en az 6 karakter olmalı.");
            lock (d)
            {
                if (d.Uyeler.ContainsKey(email)) return Hata("Bu e-posta adresi zaten kayıtlı.");
                var u = new Uye { Email = email, Ad = (r.Ad ?? "").Trim(), Soyad = (r.Soyad ?? "").Trim(), Telefon = r.Telefon };
                Depo.SifreAyarla(u, r.Password!);
                d.Uyeler[email] = u;
                DogrulamaKoduGonder(u);
                return Oturum(d, u);
            }
        });

        api.MapPost("/login", (LoginRequest r) =>
        {
            var email = (r.Email ?? "").Trim();
            if (email.Length == 0 || string.IsNullOrEmpty(r.Password)) return Hata("E-posta ve şifre gerekli.");
            lock (d)
            {
                if (!d.Uyeler.TryGetValue(email, out var u) || !Depo.SifreDogru(u, r.Password)) return Hata(HataliGiris);
                if (u.TotpSir is null) return Oturum(d, u);
                var meydan = Depo.RastgeleMetin(24);
                d.Meydan[meydan] = (u.Email, DateTime.UtcNow.AddMinutes(5));
                // Ok stays false so a caller that checks Ok first cannot take this as a session.
                return Results.Json(new AuthResponse { Ok = false, RequiresTwoFactor = true, Challenge = meydan, Email = u.Email });
            }
        });

        api.MapPost("/login/2fa", (TwoFactorLoginRequest r) =>
        {
            lock (d)
            {
                if (!d.Meydan.TryGetValue(r.Challenge ?? "", out var m) || m.Bitis < DateTime.UtcNow || !d.Uyeler.TryGetValue(m.Email, out var u) || u.TotpSir is null)
                {
                    d.Meydan.Remove(r.Challenge ?? "");
                    return Hata("Doğrulama süresi doldu, yeniden giriş yapın.");
                }
                if (!KodDogru(u.TotpSir, r.Code) && !u.YedekKodlar.Remove((r.Code ?? "").Trim())) return Hata("Doğrulama kodu hatalı.");
                d.Meydan.Remove(r.Challenge!);
                return Oturum(d, u);
            }
        });

        api.MapPost("/forgot-password", (EpostaGovde r) =>
        {
            lock (d)
                if (d.Uyeler.TryGetValue((r.Email ?? "").Trim(), out var u))
                {
                    u.SifirlamaKodu = Depo.AltiHane();
                    u.SifirlamaBitis = DateTime.UtcNow.AddMinutes(15);
                    Console.WriteLine($"[e-posta] {u.Email} şifre sıfırlama kodu: {u.SifirlamaKodu}");
                }
            // Same answer whether or not the address exists.
            return Results.Json(new { ok = true });
        });

        api.MapPost("/reset-password", (SifirlaGovde r) =>
        {
            if ((r.NewPassword ?? "").Length < 6) return Hata("Şifre en az 6 karakter olmalı.");
            lock (d)
            {
                if (!d.Uyeler.TryGetValue((r.Email ?? "").Trim(), out var u) || u.SifirlamaKodu is null
                    || u.SifirlamaBitis < DateTime.UtcNow || u.SifirlamaKodu != (r.Code ?? "").Trim())
                    return Hata("Kod hatalı veya süresi dolmuş.");
                u.SifirlamaKodu = null;
                Depo.SifreAyarla(u, r.NewPassword!);
                // A new password ends every session of the account.
                foreach (var t in d.Oturumlar.Where(o => o.Value == u.Email).Select(o => o.Key).ToList()) d.Oturumlar.Remove(t);
                return Results.Json(new AuthResponse { Ok = true, Email = u.Email, Ad = u.Ad, Soyad = u.Soyad });
            }
        });

        api.MapPost("/verify-email", (HttpContext c, KodGovde r) => Uyeyle(d, c, u =>
        {
            if (u.EmailDogrulandi) return Results.Json(new { ok = true });
            if (u.DogrulamaKodu is null || u.DogrulamaKodu != (r.Code ?? "").Trim()) return Hata("Doğrulama kodu hatalı.");
            u.EmailDogrulandi = true;
            u.DogrulamaKodu = null;
            return Results.Json(new { ok = true });
        }));

        api.MapPost("/verify-email/resend", (HttpContext c) => Uyeyle(d, c, u =>
        {
            if (!u.EmailDogrulandi) DogrulamaKoduGonder(u);
            return Results.Json(new { ok = true });
        }));

        api.MapGet("/me", (HttpContext c) =>
        {
            var token = Jeton(c);
            var u = d.TokenIle(token);
            lock (d)
                return u is null
                    ? Results.Json(new AuthResponse { Ok = false, Error = "Oturum geçersiz." }, statusCode: 401)
                    : Results.Json(Profil(u, token));
        });

        api.MapGet("/2fa/status", (HttpContext c) => Uyeyle(d, c, u => Results.Json(new TwoFactorStatusResponse { Enabled = u.TotpSir != null })));

        api.MapPost("/2fa/setup", (HttpContext c) => Uyeyle(d, c, u =>
        {
            if (u.TotpSir != null) return Results.Json(new TwoFactorSetupResponse { Ok = false, Error = "İki adımlı doğrulama zaten açık." });
            u.BekleyenTotpSir = Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));
            var uri = $"otpauth://totp/RentaZa:{Uri.EscapeDataString(u.Email)}?secret={u.BekleyenTotpSir}&issuer=RentaZa&algorithm=SHA1&digits=6&period=30";
            return Results.Json(new TwoFactorSetupResponse { Ok = true, Secret = u.BekleyenTotpSir, OtpAuthUri = uri });
        }));

        api.MapPost("/2fa/confirm", (HttpContext c, TwoFactorConfirmRequest r) => Uyeyle(d, c, u =>
        {
            if (u.BekleyenTotpSir is null) return Results.Json(new TwoFactorConfirmResponse { Ok = false, Error = "Önce kurulumu başlatın." });
            if (!KodDogru(u.BekleyenTotpSir, r.Code)) return Results.Json(new TwoFactorConfirmResponse { Ok = false, Error = "Doğrulama kodu hatalı." });
            u.TotpSir = u.BekleyenTotpSir;
            u.BekleyenTotpSir = null;
            u.YedekKodlar = Enumerable.Range(0, 8).Select(_ => Depo.AltiHane() + Depo.AltiHane()).ToList();
            return Results.Json(new TwoFactorConfirmResponse { Ok = true, BackupCodes = [.. u.YedekKodlar] });
        }));

        api.MapPost("/2fa/disable", (HttpContext c, DisableTwoFactorRequest r) => Uyeyle(d, c, u =>
        {
            if (!Depo.SifreDogru(u, r.Password)) return Hata("Şifre hatalı.");
            u.TotpSir = u.BekleyenTotpSir = null;
            u.YedekKodlar.Clear();
            return Results.Json(new { ok = true });
        }));

        api.MapGet("/connections", (HttpContext c) => Uyeyle(d, c, u =>
            Results.Json(new { ok = true, groups = u.Baglantilar.Groups, devices = u.Baglantilar.Devices })));

        api.MapPost("/connections", (HttpContext c, ConnectionsData govde) => Uyeyle(d, c, u =>
        {
            u.Baglantilar = govde;
            return Results.Json(new { ok = true });
        }));

        api.MapGet("/mydevices", (HttpContext c) => Uyeyle(d, c, u =>
        {
            var liste = d.Cihazlar.Values.Where(k => k.Sahip == u.Email)
                .Select(k => new { deviceId = k.DeviceId, ad = k.Ad, online = d.Cevrimici?.Invoke(k.DeviceId) ?? false }).ToList();
            // The Client reads a bare array, the Panel an object with "devices".
            return c.Request.Host.Host == "server.example" ? Results.Json(liste) : Results.Json(new { ok = true, devices = liste });
        }));

        api.MapPost("/mydevices/claim", (HttpContext c, CihazGovde r) => Uyeyle(d, c, u =>
        {
            var id = Rakamlar(r.DeviceId);
            if (id.Length == 0) return Hata("invalid", "Cihaz kimliği gerekli.");
            if (d.Cihazlar.TryGetValue(id, out var k) && k.Sahip != u.Email) return Hata("taken", "Bu cihaz başka bir hesaba bağlı.");
            if (!PaketEtkin(u)) return Hata("no_package", "Cihaz eklemek için etkin bir paket gerekli.");
            if (k is null && u.Koltuk is int n && KullanilanKoltuk(d, u) >= n)
                return Hata("seat_limit", "Paketinizin cihaz sınırına ulaşıldı.");
            d.Cihazlar[id] = new CihazKaydi { DeviceId = id, Sahip = u.Email, Ad = (r.Ad ?? "").Trim() };
            return Results.Json(new { ok = true });
        }));

        api.MapGet("/connpw", (HttpContext c, string? deviceId) => Uyeyle(d, c, u =>
            u.BaglantiSifreleri.TryGetValue(Rakamlar(deviceId), out var s)
                ? Results.Json(new { ok = true, password = s })
                : Results.Json(new { ok = false })));

        api.MapPost("/connpw", (HttpContext c, SifreGovde r) => Uyeyle(d, c, u =>
        {
            var id = Rakamlar(r.DeviceId);
            if (id.Length == 0 || string.IsNullOrEmpty(r.Password)) return Hata("Cihaz kimliği ve şifre gerekli.");
            u.BaglantiSifreleri[id] = r.Password;
            return Results.Json(new { ok = true });
        }));

        api.MapGet("/packages/status", (HttpContext c) => Uyeyle(d, c, u =>
        {
            var etkin = PaketEtkin(u);
            return Results.Json(new
            {
                ok = true,
                active = etkin,
                seats = etkin ? u.Koltuk : null,
                period = etkin ? "monthly" : null,
                expiresUtc = etkin ? u.PaketBitis : null,
                usedSeats = KullanilanKoltuk(d, u),
            });
        }));
    }

    /// <summary>Runs <paramref name="is"/> under the store's lock for the bearer's account; 401 without one.</summary>
    static IResult Uyeyle(Depo d, HttpContext c, Func<Uye, IResult> @is)
    {
        var u = d.TokenIle(Jeton(c));
        if (u is null) return Results.Json(new { ok = false, error = "unauthorized" }, statusCode: 401);
        lock (d) return @is(u);
    }

    /// <summary>The bearer token of the request, or null.</summary>
    internal static string? Jeton(HttpContext c)
    {
        var h = c.Request.Headers.Authorization.ToString();
        return h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? h[7..].Trim() : null;
    }

    static IResult Oturum(Depo d, Uye u) => Results.Json(Profil(u, d.OturumAc(u)));

    static AuthResponse Profil(Uye u, string? token) => new()
    {
        Ok = true, Token = token, Email = u.Email, Ad = u.Ad, Soyad = u.Soyad, Telefon = u.Telefon,
        EmailVerified = u.EmailDogrulandi,
    };

    static IResult Hata(string metin) => Results.Json(new AuthResponse { Ok = false, Error = metin });

    static IResult Hata(string kod, string metin) => Results.Json(new { ok = false, error = kod, message = metin });

    static void DogrulamaKoduGonder(Uye u)
    {
        u.DogrulamaKodu = Depo.AltiHane();
        Console.WriteLine($"[e-posta] {u.Email} doğrulama kodu: {u.DogrulamaKodu}");
    }

    /// <summary>RFC 6238: SHA-1, 6 digits, 30-second steps, one step of clock drift either way.</summary>
    static bool KodDogru(string sir, string? kod)
        => new Totp(Base32Encoding.ToBytes(sir)).VerifyTotp((kod ?? "").Trim(), out _, new VerificationWindow(1, 1));

    static bool PaketEtkin(Uye u) => u.Paket && u.PaketBitis > DateTime.UtcNow;

    /// <summary>Devices claimed by the account (each takes a seat).</summary>
    static int KullanilanKoltuk(Depo d, Uye u) => d.Cihazlar.Values.Count(x => x.Sahip == u.Email);

    static string Rakamlar(string? s) => new((s ?? "").Where(char.IsDigit).ToArray());
}
