// Stand-in for the real membership and billing server (https://server.example/api for the Client's
// UyeIstemci, https://membership.example/api for the Panel's MembershipClient): accounts, e-mail
// and reset codes (printed on the console, no mail is sent), two-factor TOTP, password change,
// account deletion, address book, device claims and removal, wake requests, package status, and the
// Panel's sub-users with the groups and devices their owner grants them. Billing answers unpaid
// unless a test calls Depo.PaketVer.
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
    record AltKullaniciGovde(string? Ad, string? KullaniciAdi, string? Sifre, bool? Aktif, bool? KendiListesi);
    record ErisimGovde(string? GrupId, string? DeviceId, Guid? GrantId);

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
                // A sub-user signs in with its user name in the e-mail field.
                if (!d.Uyeler.TryGetValue(email, out var u) || !Depo.SifreDogru(u, r.Password)) return Hata(HataliGiris);
                if (u.Ust != null && !u.Aktif) return Hata("Bu kullanıcı devre dışı bırakılmış.");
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
                d.OturumlariKapat(u);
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

        api.MapPost("/change-password", (HttpContext c, ChangePasswordRequest r) => Uyeyle(d, c, u =>
        {
            if (!Depo.SifreDogru(u, r.OldPassword)) return Hata("Mevcut şifre hatalı.");
            if ((r.NewPassword ?? "").Length < 6) return Hata("Şifre en az 6 karakter olmalı.");
            Depo.SifreAyarla(u, r.NewPassword!);
            return Results.Json(Profil(u, null));
        }));

        api.MapGet("/account/delete-preview", (HttpContext c) => Uyeyle(d, c, u => Results.Json(new
        {
            ok = true,
            email = u.Email,
            altKullanici = d.AltKullanicilar(u).Count(),
            cihaz = KullanilanKoltuk(d, u) + d.AltKullanicilar(u).Sum(a => KullanilanKoltuk(d, a)),
            altHesapMi = u.Ust != null,
            ikiAdimli = u.TotpSir != null,
        })));

        api.MapPost("/account/delete", (HttpContext c, DeleteAccountRequest r) => Uyeyle(d, c, u =>
        {
            if (u.Ust != null) return Hata("Alt kullanıcı hesabını yalnız ana hesap silebilir.");
            if (!Depo.SifreDogru(u, r.Password)) return Hata("Şifre hatalı.");
            if (u.TotpSir != null && !KodDogru(u.TotpSir, r.TotpCode)) return Hata("Doğrulama kodu hatalı.");
            d.HesabiKaldir(u);
            return Results.Json(new { ok = true });
        }));

        api.MapPost("/mydevices/remove", (HttpContext c, CihazGovde r) => Uyeyle(d, c, u =>
        {
            if (HesabinCihazi(d, u, r.DeviceId) is not { } k) return Hata("not_found", "Bu cihaz hesabınızda kayıtlı değil.");
            d.Cihazlar.Remove(k.DeviceId);
            return Results.Json(new { ok = true });
        }));

        api.MapPost("/wake", (HttpContext c, CihazGovde r) => Uyeyle(d, c, u =>
        {
            if (HesabinCihazi(d, u, r.DeviceId) is not { } k) return Hata("not_found", "Bu cihaz hesabınızda kayıtlı değil.");
            // Another of the account's devices that is online sends the magic packet; with none
            // online the request waits for one.
            bool yardimci = d.Cihazlar.Values.Any(x => x.Sahip == u.Email && x.DeviceId != k.DeviceId && (d.Cevrimici?.Invoke(x.DeviceId) ?? false));
            return Results.Json(new { ok = true, via = yardimci ? "magic" : "queued" });
        }));

        api.MapGet("/mygrants", (HttpContext c) => Uyeyle(d, c, u =>
        {
            // Only a sub-user has grants: its owner's groups (less the devices left out) and devices.
            var gruplar = new List<object>();
            var cihazlar = new List<object>();
            if (u.Ust != null && d.Uyeler.TryGetValue(u.Ust, out var sahip))
                foreach (var y in u.Yetkiler)
                    if (y.Tur == "GRUP" && Grup(sahip, y.GrupId) is { } g)
                        gruplar.Add(new
                        {
                            id = g.Id,
                            name = g.Name ?? "",
                            items = g.Items.Where(i => !u.Yetkiler.Any(h => h.Tur == "HARIC" && h.GrupId == g.Id && h.CihazId == i.DeviceId))
                                .Select(i => new { deviceId = i.DeviceId, label = i.Label }).ToList(),
                        });
                    else if (y.Tur == "CIHAZ" && Etiket(d, sahip, y.CihazId) is { } etiket)
                        cihazlar.Add(new { deviceId = y.CihazId, label = etiket });
            return Results.Json(new { ok = true, groups = gruplar, devices = cihazlar });
        }));

        api.MapGet("/subusers", (HttpContext c) => Uyeyle(d, c, u => u.Ust != null
            ? AnaHesapDegil()
            : Results.Json(d.AltKullanicilar(u)
                .Select(a => new { id = a.Id, ad = a.Ad, kullaniciAdi = a.Email, aktif = a.Aktif, kendiListesi = a.KendiListesi }).ToList())));

        api.MapPost("/subusers", (HttpContext c, AltKullaniciGovde r) => Uyeyle(d, c, u =>
        {
            if (u.Ust != null) return AnaHesapDegil();
            var ad = (r.Ad ?? "").Trim();
            var kullaniciAdi = (r.KullaniciAdi ?? "").Trim();
            if (ad.Length == 0 || kullaniciAdi.Length < 3 || r.Sifre is { Length: < 6 })
                return Hata("invalid_input", "Ad ve en az 3 karakterli kullanıcı adı gerekli; şifre en az 6 karakter olmalı.");
            if (KoltukHatasi(d, u) is { } hata) return hata;
            if (d.Uyeler.ContainsKey(kullaniciAdi)) return Hata("username_taken", "Bu kullanıcı adı alınmış.");
            // No e-mail to verify: the owner vouches for the sub-user.
            var alt = new Uye { Email = kullaniciAdi, Ad = ad, Ust = u.Email, EmailDogrulandi = true };
            var uretilen = SifreVer(alt, r.Sifre);
            d.Uyeler[kullaniciAdi] = alt;
            return Results.Json(new { ok = true, id = alt.Id, generatedPassword = uretilen });
        }));

        api.MapPost("/subusers/{id:guid}/reset-password", (HttpContext c, Guid id, AltKullaniciGovde r) => AltKullaniciyla(d, c, id, (_, alt) =>
        {
            if (r.Sifre is { Length: < 6 }) return Hata("invalid_input", "Şifre en az 6 karakter olmalı.");
            var uretilen = SifreVer(alt, r.Sifre);
            d.OturumlariKapat(alt);
            return Results.Json(new { ok = true, generatedPassword = uretilen });
        }));

        api.MapPost("/subusers/{id:guid}/active", (HttpContext c, Guid id, AltKullaniciGovde r) => AltKullaniciyla(d, c, id, (u, alt) =>
        {
            if (r.Aktif is not bool aktif) return Hata("invalid_input", "aktif gerekli.");
            // Activating takes a seat again.
            if (aktif && !alt.Aktif && KoltukHatasi(d, u) is { } hata) return hata;
            alt.Aktif = aktif;
            if (!aktif) d.OturumlariKapat(alt);
            return Results.Json(new { ok = true });
        }));

        api.MapPost("/subusers/{id:guid}/own-list", (HttpContext c, Guid id, AltKullaniciGovde r) => AltKullaniciyla(d, c, id, (_, alt) =>
        {
            if (r.KendiListesi is not bool acik) return Hata("invalid_input", "kendiListesi gerekli.");
            alt.KendiListesi = acik;
            return Results.Json(new { ok = true });
        }));

        api.MapDelete("/subusers/{id:guid}", (HttpContext c, Guid id) => AltKullaniciyla(d, c, id, (_, alt) =>
        {
            d.HesabiKaldir(alt);
            return Results.Json(new { ok = true });
        }));

        api.MapGet("/subusers/{id:guid}/access", (HttpContext c, Guid id) => AltKullaniciyla(d, c, id, (_, alt) =>
            Results.Json(new { ok = true, grants = alt.Yetkiler.Select(y => new { id = y.Id, tur = y.Tur, grupId = y.GrupId, cihazId = y.CihazId }).ToList() })));

        api.MapPost("/subusers/{id:guid}/access/grant-group", (HttpContext c, Guid id, ErisimGovde r) => AltKullaniciyla(d, c, id, (u, alt) =>
            Grup(u, r.GrupId) is { } g
                ? YetkiEkle(alt, "GRUP", g.Id, null)
                : Hata("not_found", "Grup bulunamadı.")));

        api.MapPost("/subusers/{id:guid}/access/grant-device", (HttpContext c, Guid id, ErisimGovde r) => AltKullaniciyla(d, c, id, (u, alt) =>
            Etiket(d, u, r.DeviceId) is not null
                ? YetkiEkle(alt, "CIHAZ", null, r.DeviceId)
                : Hata("not_found", "Cihaz bulunamadı.")));

        api.MapPost("/subusers/{id:guid}/access/exclude-device", (HttpContext c, Guid id, ErisimGovde r) => AltKullaniciyla(d, c, id, (u, alt) =>
            Grup(u, r.GrupId) is { } g && g.Items.Any(i => i.DeviceId == r.DeviceId)
                ? YetkiEkle(alt, "HARIC", g.Id, r.DeviceId)
                : Hata("not_found", "Cihaz bu grupta yok.")));

        api.MapPost("/subusers/{id:guid}/access/revoke", (HttpContext c, Guid id, ErisimGovde r) => AltKullaniciyla(d, c, id, (_, alt) =>
        {
            var y = alt.Yetkiler.Find(x => x.Id == r.GrantId);
            if (y is null) return Hata("not_found", "Erişim bulunamadı.");
            alt.Yetkiler.Remove(y);
            // A group's exclusions go with the group.
            if (y.Tur == "GRUP") alt.Yetkiler.RemoveAll(x => x.Tur == "HARIC" && x.GrupId == y.GrupId);
            return Results.Json(new { ok = true });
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
        EmailVerified = u.EmailDogrulandi, IsSubUser = u.Ust != null, Username = u.Ust != null ? u.Email : null,
        OwnList = u.KendiListesi,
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

    /// <summary>
    /// Runs <paramref name="is"/> (owner, sub-user) under the store's lock for the bearer's sub-user
    /// <paramref name="id"/>: 401 without a session, not_main_account for a sub-user's token,
    /// not_found for anyone else's sub-user.
    /// </summary>
    static IResult AltKullaniciyla(Depo d, HttpContext c, Guid id, Func<Uye, Uye, IResult> @is) => Uyeyle(d, c, u =>
    {
        if (u.Ust != null) return AnaHesapDegil();
        var alt = d.AltKullanicilar(u).FirstOrDefault(a => a.Id == id);
        return alt is null ? Hata("not_found", "Alt kullanıcı bulunamadı.") : @is(u, alt);
    });

    static IResult AnaHesapDegil() => Hata("not_main_account", "Bu işlemi yalnız ana hesap yapabilir.");

    /// <summary>
    /// Why the owner cannot add an active sub-user, or null: it needs an active package and a free
    /// seat, the owner taking one.
    /// </summary>
    static IResult? KoltukHatasi(Depo d, Uye u)
    {
        if (!PaketEtkin(u)) return Hata("no_package", "Alt kullanıcı için etkin bir paket gerekli.");
        if (u.Koltuk is int n && d.AltKullanicilar(u).Count(a => a.Aktif) + 1 >= n)
            return Hata("seat_limit", "Paketinizde boş koltuk yok.");
        return null;
    }

    /// <summary>Sets the given password, or a new one when none is given; returns the new one, else null.</summary>
    static string? SifreVer(Uye u, string? sifre)
    {
        var uretilen = sifre is null ? Depo.RastgeleMetin(9) : null;
        Depo.SifreAyarla(u, sifre ?? uretilen!);
        return uretilen;
    }

    /// <summary>Adds the grant unless the sub-user has it already.</summary>
    static IResult YetkiEkle(Uye alt, string tur, string? grupId, string? cihazId)
    {
        if (!alt.Yetkiler.Any(y => y.Tur == tur && y.GrupId == grupId && y.CihazId == cihazId))
            alt.Yetkiler.Add(new Yetki { Tur = tur, GrupId = grupId, CihazId = cihazId });
        return Results.Json(new { ok = true });
    }

    /// <summary>The group of the account's address book with this id, or null.</summary>
    static ConnGroup? Grup(Uye u, string? grupId) => u.Baglantilar.Groups.Find(g => g.Id == grupId);

    /// <summary>
    /// The label of a device in the account's address book, else the name of a device it claimed;
    /// null when it has neither.
    /// </summary>
    static string? Etiket(Depo d, Uye u, string? cihazId)
        => u.Baglantilar.Groups.Concat(u.Baglantilar.Devices).SelectMany(g => g.Items).FirstOrDefault(i => i.DeviceId == cihazId)?.Label
           ?? HesabinCihazi(d, u, cihazId)?.Ad;

    /// <summary>The account's claimed device with this ID, or null.</summary>
    static CihazKaydi? HesabinCihazi(Depo d, Uye u, string? cihazId)
        => d.Cihazlar.TryGetValue(Rakamlar(cihazId), out var k) && k.Sahip == u.Email ? k : null;
}
