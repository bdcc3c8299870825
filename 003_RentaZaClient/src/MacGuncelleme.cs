/*
 * Keeps a macOS app bundle up to date and accepts direct LAN connections for Mac sessions.
 * KontrolAsync fetches a manifest and picks the package for the process architecture.
 * IndirHazirlaAsync downloads it into the indir folder, checks its SHA-256 and unpacks it under
 * hazir. UygulamayiBaslat then launches the unpacked executable with --apply-update, and the
 * running process exits. That helper process runs Uygula, which waits for the old process, backs
 * up and replaces the installed bundle, and reopens it; failures reach the next run through the
 * error file that HataAl reads. MacLanDinleyici accepts TCP connections, reads one control frame
 * and hands the transport to the session found by its id.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using RentaZa.Core.Protocol;
using RentaZa.Core.Wire;

namespace RentaZa.Client;

/// <summary>
/// macOS yerleşik güncelleme: yalnızca bizden yüksek sürüm kabul edilir, paket SHA256 ile doğrulanır.<br/>
/// İndir ve hazırla (guncelleme/indir → guncelleme/hazir); kuruluyu yardımcı süreçte takas
/// (--apply-update).<br/>
/// Çalışma kökü: ~/Library/Application Support/RentaZa/guncelleme.
/// </summary>
public static class MacGuncelleme
{
    /// <summary>
    /// Shared by the manifest request and the package download, so the 15-minute timeout given to
    /// DnsCozucu.UretHttpClient applies to both.
    /// </summary>
    static readonly HttpClient Http = DnsCozucu.UretHttpClient(TimeSpan.FromMinutes(15));

    /// <summary>
    /// Case-insensitive so manifest keys such as "version" or "arm64" bind to the Version and Arm64
    /// properties.
    /// </summary>
    static readonly JsonSerializerOptions JsonOpt = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Raised with progress text during the check, download and apply start; it may fire on a
    /// thread-pool thread because the awaits use ConfigureAwait(false).
    /// </summary>
    public static event Action<string>? Durum;

    /// <summary>
    /// Per-user working root; logs, the error file and all update folders live beneath it, so the
    /// helper process and the next app launch find the same files.
    /// </summary>
    static string Kok => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "Library", "Application Support", "RentaZa", "guncelleme");

    static string IndirKlasor => Path.Combine(Kok, "indir");
    static string HazirKlasor => Path.Combine(Kok, "hazir");
    static string YedekKlasor => Path.Combine(Kok, "yedek");
    static string GunlukYol   => Path.Combine(Kok, "guncelleme.log");
    /// <summary>
    /// Written by the helper when an update is abandoned or fails, and consumed by HataAl on a
    /// later run.
    /// </summary>
    static string HataYol     => Path.Combine(Kok, "guncelleme-hata.txt");

    /// <summary>
    /// Appends one timestamped line tagged with the process id, so entries from the app and from
    /// the --apply-update helper can be told apart in the shared log; any I/O failure is swallowed
    /// so logging cannot interrupt an update step.
    /// </summary>
    public static void Yaz(string msg)
    {
        try
        {
            Directory.CreateDirectory(Kok);
            File.AppendAllText(GunlukYol, $"{DateTime.Now:dd.MM.yyyy HH:mm:ss} [{Environment.ProcessId}] {msg}{Environment.NewLine}");
        }
        catch { /* günlük yazılamıyorsa sessiz */ }
    }

    /// <summary>Uygulanamadıysa --apply-update yardımcısının yazdığı nedeni al (bir kez).</summary>
    public static string? HataAl()
    {
        // The file is deleted after reading, so the reason is reported once; whitespace-only
        // content and any I/O error give null.
        try
        {
            if (!File.Exists(HataYol)) return null;
            var t = File.ReadAllText(HataYol);
            File.Delete(HataYol);
            return string.IsNullOrWhiteSpace(t) ? null : t;
        }
        catch { return null; }
    }

    /// <summary>Bu süreç için doğru paket (x64 / arm64).</summary>
    public static MacGuncellemePaket? BuMimari(MacGuncellemeManifest m) =>
        RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? m.Arm64 : m.X64;

    /// <summary>
    /// Mac’e özel manifest’i denetler; yalnızca mimariye uygun, SÜRÜMÜ BİZDEN YÜKSEK ve SHA256’sı dolu paket varsa manifesti döner.
    /// </summary>
    public static async Task<MacGuncellemeManifest?> KontrolAsync()
    {
        // Any network, HTTP or JSON failure lands in the catch and is reported as no update.
        try
        {
            var json = await Http.GetStringAsync("https://updates.example/Indir/RentaZa/mac/manifest.json").ConfigureAwait(false);
            var m = JsonSerializer.Deserialize<MacGuncellemeManifest>(json, JsonOpt);
            if (m == null || string.IsNullOrWhiteSpace(m.Version)) return null;

            var p = BuMimari(m);
            // An entry without a URL or checksum is rejected here, before any download, because
            // IndirHazirlaAsync needs the checksum to accept the file.
            if (p == null || string.IsNullOrWhiteSpace(p.Url) || string.IsNullOrWhiteSpace(p.Sha256)) return null;

            // Both sides go through Version.TryParse, so an unparsable manifest version yields
            // null; the comparison is numeric per component, e.g. 1.20.0 is newer than 1.19.86
            // even though it sorts lower as text.
            if (!Version.TryParse(m.Version, out var manifestSurum) ||
                !Version.TryParse("1.19.86", out var bizim))
                return null;
            return manifestSurum > bizim ? m : null;
        }
        catch
        {
            return null;
        }
    }

    public static async Task<bool> IndirHazirlaAsync(MacGuncellemeManifest m)
    {
        try
        {
            var paket = BuMimari(m);
            if (paket == null || string.IsNullOrWhiteSpace(paket.Sha256)) { Yaz("İPTAL: bu mimari için paket/sha yok."); return false; }
            Directory.CreateDirectory(IndirKlasor);
            // The file name carries the manifest version, so a rerun for the same version
            // overwrites the earlier download through File.Create.
            var zipYol = Path.Combine(IndirKlasor, "RentaZa-Mac-" + m.Version + ".zip");

            Durum?.Invoke("Güncelleme indiriliyor…");
            // ResponseHeadersRead lets the body stream to disk instead of being buffered in
            // memory; the using block closes the file before it is hashed below.
            using (var cevap = await Http.GetAsync(paket.Url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
            {
                cevap.EnsureSuccessStatusCode();
                await using var src = await cevap.Content.ReadAsStreamAsync().ConfigureAwait(false);
                await using var dst = File.Create(zipYol);
                await src.CopyToAsync(dst).ConfigureAwait(false);
            }

            var gercekHash = Sha256Hex(zipYol);
            // The expected value is trimmed and compared case-insensitively with the lowercase hex
            // digest, so an uppercase checksum in the manifest still matches; on mismatch the zip
            // is deleted and nothing is unpacked.
            if (!gercekHash.Equals(paket.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                // Only the first 12 hex characters of each hash are logged; Math.Min keeps a
                // shorter expected value from throwing.
                Yaz($"İPTAL: SHA uyuşmuyor (beklenen {paket.Sha256[..Math.Min(12, paket.Sha256.Length)]}…, gelen {gercekHash[..12]}…).");
                try { File.Delete(zipYol); } catch { }
                return false;
            }

            Durum?.Invoke("Güncelleme hazırlanıyor…");
            // Clearing hazir keeps older unpacked bundles away from AppBul; if deletion fails, the
            // unpack still goes to a fresh subfolder.
            if (Directory.Exists(HazirKlasor))
                try { Directory.Delete(HazirKlasor, recursive: true); } catch { /* kilitliyse alt klasöre dene */ }

            // The mask keeps the low 20 bits of the tick count, a suffix from 0 to 1048575, so
            // repeated attempts for one version normally get distinct folders.
            var gecici = Path.Combine(HazirKlasor, "s_" + m.Version + "_" + (Environment.TickCount64 & 0xFFFFF));
            Directory.CreateDirectory(gecici);
            ZipFile.ExtractToDirectory(zipYol, gecici, overwriteFiles: true);

            // This checks only the fresh extraction; UygulamayiBaslat later searches all of hazir,
            // where the most recently written matching bundle wins if leftovers remain.
            var yeniApp = AppBul(gecici);
            if (yeniApp == null) { Yaz("İPTAL: pakette RentaZa.app yok."); return false; }
            if (!File.Exists(Path.Combine(yeniApp, "Contents", "MacOS", "RentaZa")))
            { Yaz("İPTAL: RentaZa.app içinde çalıştırılabilir yok."); return false; }

            // Sets the executable bit and strips quarantine now, because UygulamayiBaslat runs
            // this binary directly as the helper.
            CalistirilabilirYap(yeniApp);
            Yaz("İndir+hazırla tamam (sürüm " + m.Version + ").");
            return true;
        }
        catch (Exception ex)
        {
            Yaz("İndir/hazırla HATA: " + ex.GetType().Name + ": " + ex.Message);
            return false;
        }
    }

    /// <summary>Hazırlanan paketteki yürütülebiliri yardımcı olarak başlatır
    /// (--apply-update &lt;kurulu&gt; &lt;eskiPID&gt; --expect &lt;sürüm&gt;).</summary>
    public static bool UygulamayiBaslat(MacGuncellemeManifest m)
    {
        // The helper is the executable inside the newly unpacked bundle, so the swap is carried
        // out by the new version, not the installed one.
        var yeniApp = AppBul(HazirKlasor);
        if (yeniApp == null) return false;
        var yeniMacOS = Path.Combine(yeniApp, "Contents", "MacOS");
        var yardimci = Path.Combine(yeniMacOS, "RentaZa");
        // Throws instead of returning false when the running process is not inside a .app bundle;
        // KontrolIndirUygulaAsync does not catch it.
        var kuruluApp = KuruluApp() ?? throw new InvalidOperationException("Kurulu .app bulunamadı.");

        Yaz("Uygula başlat: " + yardimci + " → " + kuruluApp);
        try
        {
            // ArgumentList passes each argument separately, so paths containing spaces such as
            // Application Support arrive intact; the process id lets the helper wait for this
            // process to exit.
            var psi = new ProcessStartInfo
            {
                FileName = yardimci,
                ArgumentList = { "--apply-update", kuruluApp, Environment.ProcessId.ToString(), "--expect", m.Version },
                UseShellExecute = false
            };
            // The helper is not awaited; the caller exits right after so the bundle can be
            // replaced.
            Process.Start(psi);
            return true;
        }
        catch (Exception ex) { Yaz("Uygula başlatılamadı: " + ex.Message); return false; }
    }

    /// <summary>Yardımcı (--apply-update) modunda çalışır: eski sürecin kapanmasını bekler,
    /// kuruluyu yedekleyip yeni paketle değiştirir ve uygulamayı yeniden açar.</summary>
    public static void Uygula(string kuruluApp, int eskiPid, string beklenen)
    {
        // Runs in the helper, whose built-in version is that of the new package; comparing it with
        // the manifest's expected version stops a package that does not match its manifest from
        // being installed.
        Directory.CreateDirectory(Kok);
        Yaz($"APPLY stage-app kurulu={kuruluApp} oldPid={eskiPid} paket=1.19.86 beklenen={beklenen}");

        // Waits up to 25 seconds for the old process, plus a fixed 400 ms inside BekleCikis,
        // before touching the bundle it ran from.
        BekleCikis(eskiPid, 25000);

        // An empty or unparsable expected version skips the check; only a parsed mismatch aborts,
        // reopening the untouched installed app.
        if (!string.IsNullOrWhiteSpace(beklenen) && Version.TryParse(beklenen, out var bs) && Version.TryParse("1.19.86", out var pk) && bs != pk)
        {
            var neden = $"Paket sürümü uyuşmuyor (manifest {beklenen}, paket 1.19.86).";
            Yaz("APPLY İPTAL: " + neden);
            try { File.WriteAllText(HataYol, neden); } catch { }
            AcApp(kuruluApp); return;
        }

        // In helper mode KuruluApp resolves the bundle this helper runs from, which is the
        // unpacked one under hazir; AppBul is the fallback when the process is not inside a .app.
        var yeniApp = KuruluApp() ?? AppBul(HazirKlasor);
        if (yeniApp == null || !Directory.Exists(yeniApp))
        {
            Yaz("APPLY İPTAL: yeni RentaZa.app yok.");
            try { File.WriteAllText(HataYol, "Güncelleme paketi bozuk (RentaZa.app yok)."); } catch { }
            AcApp(kuruluApp); return;
        }

        // Set just before the installed bundle is first touched; until then there is nothing to roll back.
        bool kuruluDegisti = false;
        try
        {
            // The backup is rebuilt from scratch, so once this succeeds it holds only the bundle
            // as it was just before this swap.
            if (Directory.Exists(YedekKlasor)) Directory.Delete(YedekKlasor, recursive: true);
            Directory.CreateDirectory(YedekKlasor);
            if (Directory.Exists(kuruluApp))
                CopyDir(kuruluApp, Path.Combine(YedekKlasor, "RentaZa.app"));

            // TrimEnd stops a trailing separator from making GetDirectoryName return the bundle
            // itself; staging beside the installed bundle keeps the later Directory.Move on the
            // same volume.
            var stage = Path.Combine(Path.GetDirectoryName(kuruluApp.TrimEnd(Path.DirectorySeparatorChar))!, "RentaZa.app.yeni");
            if (Directory.Exists(stage)) Directory.Delete(stage, recursive: true);
            CopyDir(yeniApp, stage);
            CalistirilabilirYap(stage);

            kuruluDegisti = true;
            // From here the installed bundle may be gone, so a failure in the delete or move
            // triggers the rollback below.
            if (Directory.Exists(kuruluApp)) Directory.Delete(kuruluApp, recursive: true);
            Directory.Move(stage, kuruluApp);
            CalistirilabilirYap(kuruluApp);
            Yaz("APPLY BAŞARILI.");
            AcApp(kuruluApp);
        }
        catch (Exception ex)
        {
            Yaz("APPLY HATA: " + ex.Message);
            // Rollback restores from the backup only once the installed bundle was touched, which
            // happens only after the backup is complete; if the backup or the staging copy failed,
            // the installed bundle is left as it is and only the error file is written.
            try
            {
                var yd = Path.Combine(YedekKlasor, "RentaZa.app");
                if (kuruluDegisti && Directory.Exists(yd))
                {
                    if (Directory.Exists(kuruluApp)) Directory.Delete(kuruluApp, recursive: true);
                    // Restores by copying, not moving, so the backup stays in YedekKlasor.
                    CopyDir(yd, kuruluApp);
                }
            }
            catch { }
            try { File.WriteAllText(HataYol, "Güncelleme uygulanamadı: " + ex.Message); } catch { }
            // As on the earlier exit paths, the installed app is reopened so the user is left with
            // a running client.
            AcApp(kuruluApp);
        }
    }

    /// <summary>Açılışta çağrılır: yeni sürüm varsa indirir, hazırlar, yardımcıyı başlatır
    /// ve süreci kapatır.</summary>
    public static async Task<bool> KontrolIndirUygulaAsync()
    {
        // Non-macOS processes return before any network request.
        if (!OperatingSystem.IsMacOS()) return false;
        var m = await KontrolAsync().ConfigureAwait(false);
        if (m == null) return false;

        Durum?.Invoke("Yeni Mac sürümü: " + m.Version);
        if (!await IndirHazirlaAsync(m).ConfigureAwait(false))
        {
            Durum?.Invoke("Güncelleme indirilemedi.");
            return false;
        }
        if (!UygulamayiBaslat(m)) return false;

        Durum?.Invoke("Güncelleme uygulanıyor, RentaZa yeniden açılacak…");
        // Exiting releases the running bundle so the helper, waiting on this process id, can
        // replace it.
        Environment.Exit(0);
        return true;
    }

    /// <summary>Çalışan süreç kökünden /RentaZa.app/Contents/MacOS/RentaZa → /RentaZa.app.</summary>
    static string? KuruluApp()
    {
        var surec = Environment.ProcessPath;       // .../X.app/Contents/MacOS/RentaZa
        if (string.IsNullOrEmpty(surec)) return null;
        // Three levels up from .../X.app/Contents/MacOS/RentaZa gives .../X.app. If that path does
        // not end in .app, for example when run outside a bundle, the method returns null.
        var app = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(surec)));  // .../X.app
        if (app == null || !app.EndsWith(".app", StringComparison.OrdinalIgnoreCase)) return null;
        return app;
    }

    /// <summary>Klasörde .app arar: kök bir .app ise kendisi, yoksa RentaZa.app, yoksa alt klasörlerdeki en yeni uygun .app.</summary>
    static string? AppBul(string? kok)
    {
        if (string.IsNullOrEmpty(kok) || !Directory.Exists(kok)) return null;
        // A root that is itself a qualifying bundle is returned directly, so callers may pass
        // either a bundle or a folder containing one.
        if (kok.EndsWith(".app", StringComparison.OrdinalIgnoreCase) && File.Exists(Path.Combine(kok, "Contents", "MacOS", "RentaZa")))
            return kok;
        var kesin = Path.Combine(kok, "RentaZa.app");
        // A RentaZa.app directly under the root is taken without checking for the executable.
        if (Directory.Exists(kesin)) return kesin;
        // The search is recursive because the zip may wrap the bundle in extra folders; only .app
        // folders containing the RentaZa executable qualify.
        foreach (var d in Directory.GetDirectories(kok, "*.app", SearchOption.AllDirectories).OrderByDescending(Directory.GetLastWriteTimeUtc))
            if (File.Exists(Path.Combine(d, "Contents", "MacOS", "RentaZa"))) return d;
        return null;
    }

    static void AcApp(string app)
    {
        // /usr/bin/open launches the bundle as a normal app instead of running its executable as a
        // child of this process; failures are only logged.
        try { Process.Start(new ProcessStartInfo { FileName = "/usr/bin/open", UseShellExecute = false, ArgumentList = { app } }); }
        catch (Exception ex) { Yaz("Açılamadı: " + ex.Message); }
    }

    static void CalistirilabilirYap(string app)
    {
        var exe = Path.Combine(app, "Contents", "MacOS", "RentaZa");
        try
        {
            // Each tool gets 3 seconds; errors, including a missing tool, are ignored so the
            // bundle can still be tried.
            Process.Start(new ProcessStartInfo { FileName = "/bin/chmod", UseShellExecute = false, ArgumentList = { "+x", exe } })?.WaitForExit(3000);
            // Gatekeeper karantina özniteliğini .app üzerinden kaldır
            Process.Start(new ProcessStartInfo { FileName = "/usr/bin/xattr", UseShellExecute = false, ArgumentList = { "-dr", "com.apple.quarantine", app } })?.WaitForExit(3000);
        }
        catch { }
    }

    static void BekleCikis(int pid, int ms)
    {
        // If the process is already gone, GetProcessById throws and the catch moves on to the
        // fixed 400 ms pause.
        try { using var p = Process.GetProcessById(pid); if (!p.HasExited) p.WaitForExit(ms); } catch { }
        Thread.Sleep(400);
    }

    /// <summary>
    /// Recursive copy that merges into an existing target, overwriting same-named files without
    /// removing extra files already there.
    /// </summary>
    static void CopyDir(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var f in Directory.GetFiles(from))
            File.Copy(f, Path.Combine(to, Path.GetFileName(f)), overwrite: true);
        foreach (var d in Directory.GetDirectories(from))
            CopyDir(d, Path.Combine(to, Path.GetFileName(d)));
    }

    static string Sha256Hex(string path)
    {
        using var fs = File.OpenRead(path);
        // Lowercase hex of the whole file, 64 characters for SHA-256, the form compared in
        // IndirHazirlaAsync.
        return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
    }
}

/// <summary>Mac istemcisi için LAN dinleyicisi (TCP:47990): doğrudan gelen bağlantının ilk
/// kontrol çerçevesini alır, oturumu bulur ve <see cref="MacOturum.TryAcceptDirect"/>'e verir.</summary>
public sealed class MacLanDinleyici : IDisposable
{
    /// <summary>
    /// Maps the session id from the first control frame to a session; null means no such session.
    /// </summary>
    private readonly Func<Guid, MacOturum?> _bul;
    private TcpListener? _dinle;
    private CancellationTokenSource? _cts;

    public MacLanDinleyici(Func<Guid, MacOturum?> bul) { _bul = bul; }

    public void Baslat()
    {
        // Listens on every interface; if the port cannot be bound, the listener is reset to null
        // and no accept loop starts, with no error reported.
        try
        {
            _dinle = new TcpListener(IPAddress.Any, 47990);
            _dinle.Start();
            _cts = new CancellationTokenSource();
            _ = Task.Run(() => KabulDongusu(_cts.Token));
        }
        catch
        {
            try { _dinle?.Stop(); } catch { }
            _dinle = null;
        }
    }

    private async Task KabulDongusu(CancellationToken ct)
    {
        // The loop ends when the token is cancelled or AcceptTcpClientAsync throws, as it does
        // after Stop in Dispose.
        while (!ct.IsCancellationRequested && _dinle != null)
        {
            TcpClient istemci;
            try { istemci = await _dinle.AcceptTcpClientAsync(ct).ConfigureAwait(false); }
            catch { break; }   // Stop/Dispose
            // Each connection is handled on its own task so waiting for one client's first frame
            // does not block further accepts.
            _ = Task.Run(() => Isle(istemci, ct));
        }
    }

    private async Task Isle(TcpClient istemci, CancellationToken ct)
    {
        TcpFrameTransport? t = null;
        try
        {
            t = new TcpFrameTransport(istemci);
            var frame = await t.ReceiveFrameAsync(ct).ConfigureAwait(false);
            // Only a control-channel frame can open a direct connection; anything else, including
            // a null result, closes the transport.
            if (frame is not { } k || k.Channel != Channel.Control)
            {
                await t.DisposeAsync();
                return;
            }
            var oturum = _bul(k.SessionId);
            // Ownership of the transport passes to the session only when TryAcceptDirect returns
            // true; otherwise it is disposed here.
            if (oturum == null || !oturum.TryAcceptDirect(t, k.Payload))
                await t.DisposeAsync();
        }
        catch
        {
            try { if (t != null) await t.DisposeAsync(); } catch { }
        }
    }

    public void Dispose()
    {
        // Cancelling first lets the loop condition fail, and Stop then makes the pending accept
        // throw so the loop ends.
        try { _cts?.Cancel(); } catch { }
        try { _dinle?.Stop(); } catch { }
    }
}
