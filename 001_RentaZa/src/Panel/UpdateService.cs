/*
 * Checks a remote manifest for a newer version, downloads and SHA-256-verifies its zip, extracts
 * it into a per-version staging folder, and has the staged RentaZa.exe replace the installed
 * files. The interactive path runs LaunchApply and then RunApplyUpdate inside the staged process;
 * the service path runs ServiceCheckAndStage, LaunchApplyService and then RunApplyServiceUpdate.
 * Both paths back up the install folder, copy the stage over it with RentaZa.exe written last, and
 * restore the backup if writing fails or the new build does not stay up. A marker file brackets
 * each write so RecoverIfNeeded can clean up after an interrupted run, and TakePendingError reads
 * failure notes once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using RentaZa.Agent.Service;
using RentaZa.Core.Wire;
using System.Threading;
using System.Threading.Tasks;

namespace RentaZa.Panel;

/// Basit panel-içi güncelleme: manifest kontrol, zip indir+doğrula, dosyaları yedekleyip değiştir.
public static class UpdateService
{
    /// <summary>
    /// A single client, created once, serves both the manifest requests and the zip download.
    /// </summary>
    static readonly HttpClient Http = DnsCozucu.UretHttpClient(TimeSpan.FromMinutes(10));
    /// <summary>
    /// Process name that StopAgentService uses to kill leftover agent processes; the sc commands
    /// below spell the service name out directly.
    /// </summary>
    const string AgentServiceName = "RentaZaAgent";

    /// <summary>
    /// Resolved per account, so a process running as SYSTEM and the user's panel work under
    /// different RentaZa roots, with separate logs, markers and error notes.
    /// </summary>
    static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RentaZa");
    static string DownloadDir => Path.Combine(Root, "download");
    static string StagingDir => Path.Combine(Root, "staging");
    static string BackupDir => Path.Combine(Root, "backup");
    /// <summary>
    /// Holds the install path. It is written before each copy attempt and deleted on success or
    /// rollback, so its presence at start-up means an apply was interrupted (see RecoverIfNeeded).
    /// </summary>
    static string MarkerPath => Path.Combine(Root, "update.state");
    /// <summary>
    /// Folder of the running executable. In the panel this is the install folder, but inside an
    /// applier started from a stage it is the stage folder, so the apply methods take the install
    /// folder as a parameter instead.
    /// </summary>
    static string InstallDir => Path.GetDirectoryName(Environment.ProcessPath)!;
    static string LogPath => Path.Combine(Root, "update.log");
    /// <summary>
    /// Note left for the user when an apply is aborted or rolled back; TakePendingError returns it
    /// and deletes it.
    /// </summary>
    static string ErrorNotePath => Path.Combine(Root, "update-error.txt");
    /// Bu süreçte hazırlanan paketin çözümlenmiş stage kökü (yoksa HazirStage en yeni hazırlığı bulur).
    static string? _resolvedStage;

    public static void Log(string msg)
    {
        // Each line carries the process id because the panel, the applier and its elevated
        // relaunch can all append to the same log.
        var satir = $"{DateTime.Now:dd.MM.yyyy HH:mm:ss} [{Environment.ProcessId}] {msg}\r\n";
        // Logging is best-effort: an unwritable or locked log is ignored so that it never aborts
        // an update step.
        try
        {
            Directory.CreateDirectory(Root);
            File.AppendAllText(LogPath, satir);
        }
        catch { }
        // Oturum-0 (servis) süreci ayrıca servis günlüğüne yazar.
        try
        {
            if (Process.GetCurrentProcess().SessionId == 0)
            {
                var svcLog = Path.Combine(RentaZa.Agent.AgentConfig.ConfigDir, "service-update.log");
                Directory.CreateDirectory(RentaZa.Agent.AgentConfig.ConfigDir);
                File.AppendAllText(svcLog, satir);
            }
        }
        catch { }
    }

    /// Son güncelleme girişiminden kalan hata notunu bir kez oku-sil (panel açılışında tahtaya).
    public static string? TakePendingError()
    {
        // Collects both notes. When both hold text they are joined with a blank line, user-path
        // note first; null means neither exists or both are blank.
        string? ilk = null;
        // Not iki yerde olabilir: kullanıcı-yolu (ErrorNotePath) ve servis-yolu
        // (GuncellemeKoordinasyon.HataNotuYolu). Bulunanlar birleştirilir.
        foreach (var yol in new[] { ErrorNotePath, RentaZa.Agent.Service.GuncellemeKoordinasyon.HataNotuYolu })
        {
            try
            {
                if (!File.Exists(yol)) continue;
                var m = File.ReadAllText(yol);
                // The note is deleted before its content is checked, so a blank note is removed
                // too and never shows up on a later start-up.
                File.Delete(yol);
                if (!string.IsNullOrWhiteSpace(m)) ilk = ilk == null ? m : ilk + "\r\n\r\n" + m;
            }
            catch { }
        }
        return ilk;
    }

    /// Çalışan paketin sürümü ilan edilen (beklenen) sürümle örtüşmeli; beklenen yoksa kontrol yapılmaz.
    static bool SurumUyusuyor(string? beklenen, out string aciklama)
    {
        aciklama = "";
        if (string.IsNullOrWhiteSpace(beklenen)) return true;
        if (Version.TryParse(beklenen, out var m) &&
            Version.TryParse(RentaZa.Agent.AppBuild.Version, out var p) && m == p) return true;
        aciklama = $"Güncelleme paketi ilan edilen sürümle uyuşmuyor (manifest {beklenen}, paket {RentaZa.Agent.AppBuild.Version}). " +
                   "Sunucudaki zip/manifest çifti kontrol edilmeli.";
        return false;
    }

    /// <summary>
    /// Returns the manifest only when its version parses and is strictly newer than the running
    /// build. Network and JSON failures, a missing version or url, and an equal or older version
    /// all give null, so callers cannot tell "unreachable" from "up to date".
    /// </summary>
    public static async Task<UpdateManifest?> CheckAsync()
    {
        try
        {
            // Property names are matched case-insensitively, so the manifest may use camelCase or
            // PascalCase keys.
            var m = JsonSerializer.Deserialize<UpdateManifest>(
                await Http.GetStringAsync("https://updates.example/Indir/RentaZa".TrimEnd('/') + "/manifest.json").ConfigureAwait(false),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (m is null || string.IsNullOrWhiteSpace(m.Version) || string.IsNullOrWhiteSpace(m.Url)) return null;
            if (!Version.TryParse(m.Version, out var remote) || !Version.TryParse(RentaZa.Agent.AppBuild.Version, out var local)) return null;
            // Example: remote 2.1.0 against local 2.0.9 returns the manifest; 2.1.0 against 2.1.0
            // returns null.
            return remote > local ? m : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Result of a manual check. Unreachable covers network and JSON failures and also a manifest
    /// lacking a version or url.
    /// </summary>
    public enum ManualCheck { UpToDate, Available, Unreachable }

    /// Elle kontrol: CheckAsync'ten farklı olarak sunucuya ulaşılamamasını "güncel" durumundan ayırt eder.
    public static async Task<(ManualCheck durum, UpdateManifest? manifest)> CheckManualAsync()
    {
        try
        {
            var m = JsonSerializer.Deserialize<UpdateManifest>(
                await Http.GetStringAsync("https://updates.example/Indir/RentaZa".TrimEnd('/') + "/manifest.json").ConfigureAwait(false),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // An incomplete manifest is reported as Unreachable rather than as up to date.
            if (m is null || string.IsNullOrWhiteSpace(m.Version) || string.IsNullOrWhiteSpace(m.Url))
                return (ManualCheck.Unreachable, null);
            // A version that cannot be parsed, by contrast, is reported as UpToDate.
            if (!Version.TryParse(m.Version, out var remote) || !Version.TryParse(RentaZa.Agent.AppBuild.Version, out var local))
                return (ManualCheck.UpToDate, null);
            return remote > local ? (ManualCheck.Available, m) : (ManualCheck.UpToDate, null);
        }
        catch { return (ManualCheck.Unreachable, null); }
    }

    /// Paketi indirip hazırlar — uygulamaz; uygulama ayrı bir aksiyon (LaunchApply / LaunchApplyService).
    /// Manifestte sha256 yoksa güncelleme reddedilir; doğrulanmamış paket hazırlanmaz.
    public static async Task<bool> DownloadAndStageAsync(UpdateManifest m, Action<double, string>? progress, string? hintZipPath = null)
    {
        // Steps: refuse when there is no hash; reuse a hinted or earlier zip if its SHA-256
        // matches, otherwise download and verify it; empty the staging folder; extract into a new
        // s_<version>_<ticks> folder; resolve the root and require the three core files. Every
        // failure is logged and returns false instead of throwing.
        try
        {
            if (string.IsNullOrWhiteSpace(m.Sha256))
            {
                Log("İndir/hazırla İPTAL: manifestte sha256 yok (sürüm " + m.Version + ") — doğrulanmamış paket uygulanmaz.");
                return false;
            }
            // The manifest hash is only trimmed. The comparisons below ignore case, so upper- or
            // lower-case hex in the manifest both match Convert.ToHexString's upper-case output.
            var beklenenSha = m.Sha256.Trim();
            Directory.CreateDirectory(DownloadDir);
            // The zip is named per version, so a file left by an earlier run for the same version
            // can be reused once its hash checks out.
            var zipPath = Path.Combine(DownloadDir, "RentaZa-" + m.Version + ".zip");
            // Önceden indirilmiş paket verildiyse ağdan çekme —
            // aynı SHA ile doğrulanır; uyuşmazsa normal akış ağdan indirir.
            bool zipHazir = false;
            if (!string.IsNullOrWhiteSpace(hintZipPath) && File.Exists(hintZipPath))
            {
                try
                {
                    // The copy is skipped when the hint already is the target path, because a file
                    // cannot be copied onto itself.
                    if (!Path.GetFullPath(hintZipPath).Equals(Path.GetFullPath(zipPath), StringComparison.OrdinalIgnoreCase))
                        File.Copy(hintZipPath, zipPath, true);
                    // A hint that fails the hash is deleted from the download folder. That is the
                    // copy, or the hint itself when it was already the target path. The network
                    // download below then takes over.
                    if (File.Exists(zipPath) && Sha256Hex(zipPath).Equals(beklenenSha, StringComparison.OrdinalIgnoreCase))
                    {
                        zipHazir = true;
                        Log("Ön-indirilen paket SHA-256 doğrulandı, yeniden indirilmedi (sürüm " + m.Version + ").");
                    }
                    else SafeDeleteFile(zipPath);
                }
                catch (Exception ex) { Log("Ön-indirilen paket kopyalanamadı (" + ex.Message + ") → sunucudan indirilecek."); SafeDeleteFile(zipPath); }
            }
            // Mevcut zip varsa önce SHA'sını doğrula — doğruysa yeniden indirme
            else if (File.Exists(zipPath))
            {
                try
                {
                    if (Sha256Hex(zipPath).Equals(beklenenSha, StringComparison.OrdinalIgnoreCase))
                    {
                        zipHazir = true;
                        Log("Mevcut zip SHA-256 doğrulandı, yeniden indirilmedi (sürüm " + m.Version + ").");
                    }
                    else SafeDeleteFile(zipPath);
                }
                catch { SafeDeleteFile(zipPath); }
            }
            if (!zipHazir)
            {
                // ResponseHeadersRead lets the body stream to disk in 80 KiB chunks instead of
                // being buffered in memory. A non-success status throws and ends in the outer
                // catch, which returns false.
                using var resp = await Http.GetAsync(m.Url!, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
                resp.EnsureSuccessStatusCode();
                // -1 when the server sends no Content-Length; progress then reports megabytes read
                // instead of a percentage.
                var total = resp.Content.Headers.ContentLength ?? -1;
                await using var src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false);
                // The file is closed at the end of this block, before Sha256Hex reopens it for
                // reading.
                await using (var dst = File.Create(zipPath))
                {
                    var buf = new byte[81920];
                    long read = 0;
                    int n;
                    while ((n = await src.ReadAsync(buf).ConfigureAwait(false)) > 0)
                    {
                        await dst.WriteAsync(buf.AsMemory(0, n)).ConfigureAwait(false);
                        read += n;
                        // Example: 5,242,880 of 20,971,520 bytes gives 25.0, shown as 25%. With no
                        // length, 3,145,728 bytes read shows 3 MB, from integer division by
                        // 1,048,576.
                        var pct = total > 0 ? read * 100.0 / total : 0;
                        progress?.Invoke(pct, total > 0 ? Loc.T("Update_DownloadingPct", (int)pct) : Loc.T("Update_DownloadingMB", read / 1048576));
                    }
                }

                progress?.Invoke(100, Loc.T("Update_Verifying"));
                // Verification runs only after the whole file is written. A mismatch deletes the
                // zip, so the next attempt downloads afresh.
                var sha = Sha256Hex(zipPath);
                if (!sha.Equals(beklenenSha, StringComparison.OrdinalIgnoreCase))
                {
                    // Only the first 12 hex characters of each hash are logged. The manifest value
                    // is clipped to its own length if it is shorter; the computed hash is always
                    // 64 characters.
                    Log($"İndir/hazırla İPTAL: SHA-256 uyuşmuyor (manifest {beklenenSha[..Math.Min(12, beklenenSha.Length)]}…, indirilen {sha[..12]}…). Bozuk/eksik yükleme.");
                    SafeDeleteFile(zipPath);
                    return false;
                }
            }

            progress?.Invoke(100, Loc.T("Update_Preparing"));
            // Runs before extraction, so HazirStage in another process normally finds only the
            // folder created below. Any s_ folder that could not be removed stays, and HazirStage
            // picks the newest by creation time.
            HazirlikKlasorunuBosalt(StagingDir);                                          // önceki hazırlık klasörünü boşalt
            // Sürüm-ayrı hazırlık klasörü: önceki hazırlıktan kilitli kalan dosyalar yeni sürümü engellemesin.
            var sAd = new string((m.Version ?? "v").Where(c => char.IsLetterOrDigit(c) || c == '.' || c == '-').ToArray());
            // The low 20 bits of the tick count (0 to 1,048,575) vary the name between attempts
            // for the same version, for example s_1.2.3_734211.
            var stage = Path.Combine(StagingDir, $"s_{sAd}_{Environment.TickCount64 & 0xFFFFF}");
            Directory.CreateDirectory(stage);
            ZipFile.ExtractToDirectory(zipPath, stage, overwriteFiles: true);             // dosya-başı üzerine yaz
            // ResolveStageRoot descends at most one level, and only when exactly one top folder
            // holds RentaZa.exe. The field is process-wide and set only here; in any other process
            // it is null and HazirStage finds the newest prepared folder.
            _resolvedStage = ResolveStageRoot(stage);
            // All three core files must exist at the resolved root. Otherwise the missing names
            // are logged and false is returned, and the extracted folder is left in place.
            var eksik = new[] { "RentaZa.exe", "RentaZa.dll", "RentaZa.Core.dll" }
                .Where(d => !File.Exists(Path.Combine(_resolvedStage, d))).ToArray();
            bool basarili = eksik.Length == 0;
            Log(basarili ? "İndir+hazırla tamam (sürüm " + m.Version + ")."
                         : $"İndir/hazırla İPTAL: pakette eksik dosya: {string.Join(", ", eksik)} (sürüm {m.Version}).");
            return basarili;
        }
        catch (Exception ex) { Log("İndir/hazırla HATA: " + ex.GetType().Name + ": " + ex.Message); return false; }
    }

    /// Zip'te RentaZa.exe kök seviyede olmayabilir (tek alt klasör) — gerçek stage köküne çözümle.
    static string ResolveStageRoot(string dir) =>
        File.Exists(Path.Combine(dir, "RentaZa.exe")) ? dir
        : (Directory.GetDirectories(dir).Length == 1 && File.Exists(Path.Combine(Directory.GetDirectories(dir)[0], "RentaZa.exe"))
            ? Directory.GetDirectories(dir)[0] : dir);

    /// Uygulanacak stage kökü: bu süreçte hazırlanan, yoksa StagingDir altındaki en yeni s_* hazırlığı
    /// (paket hep sürüm-ayrı alt klasöre açılır), o da yoksa StagingDir.
    static string HazirStage() => _resolvedStage
        ?? (Directory.Exists(StagingDir)
            ? Directory.GetDirectories(StagingDir, "s_*").OrderBy(Directory.GetCreationTimeUtc).Select(ResolveStageRoot).LastOrDefault()
            : null)
        ?? StagingDir;

    /// Ön planda hazırlanan paketi SYSTEM servisine teslim eder; servis dosyaları yerinde değiştirir
    /// (UAC olmadan). Yalnız servis çalışıyor ve bu kurulumdan çalışıyorsa denenir; servis kısa sürede
    /// onaylamazsa false döner ve çağıran yerel uygulama yoluna düşer.
    public static async Task<bool> TryHandoffToServiceAsync(string version)
    {
        try
        {
            // Handoff happens only when the service is running and registered from this install
            // folder; otherwise the caller applies locally.
            if (!CanHandoffToService()) return false;
            uint oturumId = (uint)Process.GetCurrentProcess().SessionId;
            // İndirilmiş zip varsa servise bildir; servis yeniden indirmez.
            var zipYolu = Path.Combine(DownloadDir, "RentaZa-" + version + ".zip");
            // The zip already downloaded for this version is offered when present.
            // DownloadAndStageAsync reuses such a hint only after its hash matches the manifest.
            if (!GuncellemeKoordinasyon.HemenGuncellemeIste(oturumId, File.Exists(zipYolu) ? zipYolu : null)) return false;
            // Polls 24 times at 250 ms intervals, giving the service about six seconds to
            // acknowledge. On timeout or error the request is withdrawn through
            // HemenGuncellemeIptal.
            for (int i = 0; i < 24; i++)                                             // 6 sn
            {
                await Task.Delay(250).ConfigureAwait(false);
                if (GuncellemeKoordinasyon.HemenGuncellemeOnaylandiMi())
                {
                    Log($"Güncelleme SYSTEM servisine devredildi (Sıfır-UAC, sürüm={version}, oturum={oturumId}).");
                    return true;
                }
            }
            GuncellemeKoordinasyon.HemenGuncellemeIptal();
            Log("SYSTEM servisi anında-güncelleme devrine yanıt vermedi (eski servis sürümü olabilir) → yerel uygulama yoluna düşülüyor.");
            return false;
        }
        catch (Exception ex)
        {
            GuncellemeKoordinasyon.HemenGuncellemeIptal();
            Log("SYSTEM servis devri hatası: " + ex.Message);
            return false;
        }
    }

    static bool CanHandoffToService()
    {
        if (!RentaZa.Agent.Service.ServiceControl.IsRunning()) return false;
        // Servisin bu kurulum klasöründen çalışıyor olması şart.
        var kurDir = Path.TrimEndingDirectorySeparator(InstallDir);
        // The agent executable must sit next to this process, that is, in the install folder.
        if (!File.Exists(Path.Combine(kurDir, "RentaZaAgent.exe"))) return false;
        // sc qc prints the service configuration. A zero exit code plus output containing this
        // folder (case-insensitive substring) counts as the service running from this install; the
        // exit wait is 3 s.
        var qc = RunSc("qc RentaZaAgent", 3000);
        return qc.Item1 == 0 && qc.Item2.Contains(kurDir, StringComparison.OrdinalIgnoreCase);
    }

    /// Stage'deki yeni sürümü uygulayıcı olarak başlatır; o da kurulumu stage'den günceller.
    public static void LaunchApply(string? expectedVersion = null)
    {
        // _resolvedStage bu süreçte boş olabilir (paketi başka süreç hazırladıysa) — o zaman en yeni hazırlık.
        var stage = HazirStage();
        var apply = Path.Combine(stage, "RentaZa.exe");
        Log($"LaunchApply: {apply} → install={InstallDir} beklenen={expectedVersion}");
        // Passes the install folder, this process id and an optional --expect version.
        // RunApplyUpdate in the new process waits up to 20 s for this process id to exit before
        // copying over its files.
        Process.Start(new ProcessStartInfo
        {
            FileName         = apply,
            Arguments        = $"--apply-update \"{InstallDir}\" {Environment.ProcessId}" + ExpectArg(expectedVersion),
            UseShellExecute  = true,
            WorkingDirectory = stage
        });
    }

    /// <summary>
    /// Example: " 2.0.1 " gives " --expect 2.0.1". Null or blank gives an empty string, which turns
    /// the applier's version check off.
    /// </summary>
    static string ExpectArg(string? v) => string.IsNullOrWhiteSpace(v) ? "" : " --expect " + v.Trim();

    /// <summary>
    /// Runs inside the staged EXE. It waits for the old panel, checks the build against --expect,
    /// stops the agent service (through the OTORITE gate or an elevated relaunch), and backs up and
    /// overwrites the install folder in up to three attempts. It then restarts the service and the
    /// installed app, and rolls back if the new app exits with an error within 15 s.
    /// </summary>
    public static void RunApplyUpdate(string installDir, int oldPid, bool elevated = false, string? expectedVersion = null)
    {
        // The stage is this process's own folder, so the files copied into installDir are the ones
        // this EXE was started from.
        var stage = Path.GetDirectoryName(Environment.ProcessPath)!;
        Directory.CreateDirectory(Root);
        Log($"APPLY başladı. stage={stage} install={installDir} oldPid={oldPid} yönetici={elevated} sürüm={RentaZa.Agent.AppBuild.Version} beklenen={expectedVersion}");

        // A pid of 0, as passed by the elevated relaunch, skips the wait.
        WaitForExit(oldPid, 20000);                                                // eski süreç kapansın
        if (!SurumUyusuyor(expectedVersion, out var sAciklama))
        {
            Log("APPLY İPTAL: " + sAciklama);
            try { File.WriteAllText(ErrorNotePath, sAciklama + "\r\nAyrıntı: " + LogPath); } catch { }
            EskiKurulumuBaslat(installDir, false);                                  // mevcut sürüm geri açılır
            return;
        }
        // This process is skipped inside. Any other RentaZa started from the install folder would
        // keep its files open.
        KillLingeringInstances(installDir, "RentaZa");

        // True when sc query succeeds and prints a STATE line, meaning the agent service is
        // installed.
        bool svcVar = AgentServicePresent();
        // Set once an elevated relaunch has been tried here, so the permission-error path below
        // does not prompt a second time.
        bool zatenYonetici = false;
        if (svcVar && !elevated)
        {
            // Önce OTORITE izin kapısı ile servisi UAC'sız durdurmayı dene; olmazsa yönetici olarak yeniden başlat.
            Log("RentaZaAgent servisi mevcut → önce OTORITE izin kapısı deneniyor.");
            // If the gate cannot stop the service, an elevated copy of this applier is started and
            // waited on. A true result means that copy handled the whole job, so this process
            // returns.
            if (!TryOtoriteServiceControl("stop"))
            {
                Log("OTORITE durduramadı → dosya kilidini açmak için YÖNETİCİ olarak yeniden başlatılıyor.");
                zatenYonetici = true;
                if (RelaunchElevated(installDir, stage, expectedVersion)) return;
                Log("UAC reddedildi → servis durdurulamayabilir, yine de denenecek.");
            }
            else Log("Servis OTORITE üzerinden durduruldu (UAC yok).");
        }

        // Runs even after the gate stopped the service. It also kills leftover RentaZaAgent
        // processes from the install folder so their files are free.
        if (svcVar) StopAgentService(installDir);     // servisi durdur + artık süreçleri temizle

        var exeYolu = Path.Combine(installDir, "RentaZa.exe");
        bool basarili = false, yedekAlindi = false;
        Exception? hata = null;
        // The marker is rewritten at the start of every attempt, while the backup is taken at most
        // once across the attempts.
        for (int deneme = 1; deneme <= 3 && !basarili; deneme++)       // güvenlik yazılımı kilidi açılsın diye yeniden dene
        {
            try
            {
                if (deneme > 1) { Log($"Deneme {deneme}…"); Thread.Sleep(2000); }
                File.WriteAllText(MarkerPath, installDir);
                if (!yedekAlindi)
                {
                    // The previous backup is removed first so files from an older install cannot
                    // reach a rollback.
                    SafeDeleteDir(BackupDir);
                    CopyDir(installDir, BackupDir);                            // başarısızlıkta düzgün geri dönüş için yedek
                    // The backup counts as taken only if RentaZa.exe reached it. Both the rollback
                    // and the start-up watchdog below require this flag, so a backup without the
                    // EXE is not copied back.
                    yedekAlindi = File.Exists(Path.Combine(BackupDir, "RentaZa.exe"));
                    Log($"Yedek alındı (ok={yedekAlindi}).");
                }

                // RentaZa.exe is left out of the bulk copy and written last, through a ".new" file
                // and a rename with overwrite. The target is replaced in one step rather than
                // rewritten in place, and a failure earlier in the attempt leaves the old EXE as
                // it was.
                CopyDir(stage, installDir, skipFileName: "RentaZa.exe");    // kilitli EXE'yi atla
                var yeniYol = exeYolu + ".new";
                File.Copy(Path.Combine(stage, "RentaZa.exe"), yeniYol, overwrite: true);
                File.Move(yeniYol, exeYolu, overwrite: true);              // üzerine yaz

                // A missing or zero-length EXE after the move counts as a failed attempt and leads
                // to a retry.
                if (!File.Exists(exeYolu) || new FileInfo(exeYolu).Length == 0)
                    throw new IOException("Yeni RentaZa.exe doğrulanamadı.");
                basarili = true;
                // Deleted only after the EXE check passes, so an interruption before this point
                // leaves the marker for RecoverIfNeeded.
                File.Delete(MarkerPath);
                Log("APPLY BAŞARILI (dosyalar yazıldı; açılış doğrulaması bekleniyor).");
            }
            catch (Exception ex)
            {
                hata = ex;
                Log($"Deneme {deneme} HATA: {ex.GetType().Name}: {ex.Message}");
            }
        }

        // Only when the last attempt failed with a permission error, in a run that is not elevated
        // and has not tried elevation yet, is one UAC relaunch attempted.
        if (!basarili && !elevated && !zatenYonetici && hata is UnauthorizedAccessException)
        {
            Log("İzin hatası → yönetici olarak yeniden deneniyor (UAC).");
            if (RelaunchElevated(installDir, stage, expectedVersion)) return;        // yönetici süreç işi bitirir
        }

        // Rollback copies the backup over the partly written folder. Files that came only from the
        // stage are not removed.
        if (!basarili)
        {
            Log("APPLY BAŞARISIZ → geri alma.");
            try { if (yedekAlindi) CopyDir(BackupDir, installDir); } catch (Exception ex) { Log("Geri alma hatası: " + ex.Message); }
            try { File.Delete(MarkerPath); } catch { }
            try
            {
                // With the service present and no elevation, the note tells the user the
                // background service will finish the update. Otherwise it carries the exception
                // message, the install folder and the log path.
                var neden = svcVar && !elevated
                    ? "Bu bilgisayarda standart kullanıcı kısıtlaması açık olduğu için manuel kurulum yönetici iznine takıldı.\r\n" +
                      "Arka planda çalışan RentaZa servisi güncellemeyi şifre gerekmeden otomatik olarak tamamlayacaktır."
                    : $"Güncelleme uygulanamadı: {hata?.Message ?? "bilinmeyen hata"}\r\n" +
                      $"Kurulum klasörü: {installDir}\r\nAyrıntı: {LogPath}";
                File.WriteAllText(ErrorNotePath, neden);
            }
            catch { }
        }

        // The service is restarted whatever the outcome; the installed app gets --updated only on
        // success.
        if (svcVar) StartAgentService();
        var konsol = EskiKurulumuBaslat(installDir, basarili);
        // Açılış-doğrulama gözcüsü: yeni sürüm 15 sn içinde hata koduyla çıkarsa yedekten geri al.
        if (basarili && konsol != null && yedekAlindi)
        {
            try
            {
                // WaitForExit is true only if the app exits within 15 s, so a zero exit or a
                // still-running app counts as a good start. Example: exit code 1 logs as
                // 0x00000001 and triggers the restore.
                if (konsol.WaitForExit(15000) && konsol.ExitCode != 0)
                {
                    Log($"AÇILIŞ ÇÖKTÜ: yeni sürüm {konsol.ExitCode} (0x{konsol.ExitCode:X8}) ile çıktı → yedekten GERİ ALINIYOR.");
                    // The service is stopped around the restore, as it was around the first copy,
                    // and started again afterwards.
                    if (svcVar) StopAgentService(installDir);
                    CopyDir(BackupDir, installDir);
                    if (svcVar) StartAgentService();
                    try { File.WriteAllText(ErrorNotePath, $"Yeni sürüm ({RentaZa.Agent.AppBuild.Version}) açılışta hata verdi (çıkış kodu 0x{konsol.ExitCode:X8}); önceki sürüme geri dönüldü.\r\nAyrıntı: {LogPath}"); } catch { }
                    EskiKurulumuBaslat(installDir, false);
                }
                else Log("Açılış doğrulandı (15 sn içinde hata çıkışı yok).");
            }
            catch (Exception gz) { Log("Açılış gözcüsü hatası: " + gz.Message); }
            finally { konsol.Dispose(); }
        }
    }

    /// Kurulu RentaZa.exe'yi yeniden başlatır (güncellendiyse --updated ile).
    static Process? EskiKurulumuBaslat(string installDir, bool applied)
    {
        try
        {
            // Shell-executed from the install folder. On failure the error is logged and null is
            // returned, which also skips the start-up watchdog in RunApplyUpdate.
            var p = Process.Start(new ProcessStartInfo
            {
                FileName         = Path.Combine(installDir, "RentaZa.exe"),
                Arguments        = applied ? "--updated" : "",
                UseShellExecute  = true,
                WorkingDirectory = installDir
            });
            Log($"Kurulum yeniden başlatıldı (güncellendi={applied}, pid={p?.Id}).");
            return p;
        }
        catch (Exception ex) { Log("Yeniden başlatma hatası: " + ex.Message); return null; }
    }

    /// Servis yolu (SYSTEM): kontrol + indir + doğrula + stage, sonra servis uygulayıcısını başlat.
    /// Aktif oturum varsa ve forceNow değilse uygulama sonraki periyoda ertelenir.
    public static async Task ServiceCheckAndStage(bool forceNow = false, uint reopenSessionId = 0, string? hintZipPath = null)
    {
        Log($"SERVİS: güncelleme kontrolü başladı (forceNow={forceNow}, oturum={reopenSessionId}).");
        // Null covers both "up to date" and "unreachable". Either way the console is reopened in
        // the requested session, if one was given.
        var m = await CheckAsync().ConfigureAwait(false);
        if (m is null)
        {
            Log("SERVİS: güncel ya da sunucuya ulaşılamadı.");
            KonsoluGeriAcGerekirse(InstallDir, reopenSessionId, false);
            return;
        }
        Log("SERVİS: yeni sürüm " + m.Version + " bulundu — hazırlanıyor.");
        // No progress callback is passed here; the service path has no UI to report to.
        var ok = await DownloadAndStageAsync(m, null, hintZipPath).ConfigureAwait(false);
        if (!ok) { Log("SERVİS: indir/stage başarısız."); KonsoluGeriAcGerekirse(InstallDir, reopenSessionId, false); return; }
        // Without forceNow, a busy session defers the apply. The staged package is kept for the
        // next period, and the console is not reopened in that case.
        if (!forceNow && GuncellemeKoordinasyon.HerhangiMesgul(out var nedeniS))
        {
            Log("SERVİS: aktif oturum var (" + nedeniS + ") → uygulama ertelendi (sonraki periyot).");
            return;                                               // servis sonraki periyotta yeniden dener
        }
        // The apply itself happens in a separate process started from the stage's RentaZa.exe.
        LaunchApplyService(InstallDir, m.Version, forceNow, reopenSessionId);
    }

    /// Servis uygulayıcısını (stage'deki RentaZa.exe --apply-service-update) pencere olmadan başlatır.
    static void LaunchApplyService(string installDir, string? expectedVersion, bool forceNow = false, uint reopenSessionId = 0)
    {
        var stage = HazirStage();
        var apply = Path.Combine(stage, "RentaZa.exe");
        // Example: forceNow with session 3 gives " --force-now --reopen-session 3". Session 0 or
        // uint.MaxValue adds no reopen argument.
        var extraArgs = (forceNow ? " --force-now" : "") + (reopenSessionId > 0 && reopenSessionId != uint.MaxValue ? $" --reopen-session {reopenSessionId}" : "");
        Log($"SERVİS uygula: {apply} → install={installDir} beklenen={expectedVersion}{extraArgs}");
        // Uygulayıcı sessizce erken çıkarsa fark etmek için günlük boyutu önceden ölçülür.
        long logOncesi = 0;
        // The log size before the start lets the check below tell whether the applier wrote
        // anything at all.
        try { if (File.Exists(LogPath)) logOncesi = new FileInfo(LogPath).Length; } catch { }
        var surec = Process.Start(new ProcessStartInfo
        {
            FileName         = apply,
            Arguments        = $"--apply-service-update \"{installDir}\"" + ExpectArg(expectedVersion) + extraArgs,
            UseShellExecute  = false,                      // arkaplan: pencere/konsol yok
            CreateNoWindow   = true,
            WorkingDirectory = stage
        });
        // Erken-çıkış teşhisi: hata kodu ya da günlükte artış yoksa uyarı yaz.
        try
        {
            // Waits 2.5 s. If the applier has already exited with a non-zero code, or without
            // growing the log, a warning is logged. An applier still running is left alone.
            if (surec != null && surec.WaitForExit(2500))
            {
                long logSonrasi = logOncesi;
                try { if (File.Exists(LogPath)) logSonrasi = new FileInfo(LogPath).Length; } catch { }
                if (surec.ExitCode != 0 || logSonrasi <= logOncesi)
                    Log($"SERVİS UYARI: staging uygulayıcı erken sonlandı (kod=0x{surec.ExitCode:X8}/{surec.ExitCode}, günlükArtışı={logSonrasi - logOncesi}) — güvenlik yazılımı/Otorite engellemiş olabilir.");
            }
        }
        catch { }
    }

    /// Erken dönüş dalında, geri açma istenen oturumda konsolu yeniden başlatır.
    static void KonsoluGeriAcGerekirse(string installDir, uint reopenSessionId, bool applied)
    {
        // 0 and uint.MaxValue both mean "no session to reopen in", matching the check in
        // LaunchApplyService.
        if (reopenSessionId == 0 || reopenSessionId == uint.MaxValue) return;
        var exe = Path.Combine(installDir, "RentaZa.exe");
        if (!File.Exists(exe)) return;
        var ok = GuncellemeKoordinasyon.KullaniciOturumundaBaslat(reopenSessionId, $"\"{exe}\"" + (applied ? " --updated" : ""), installDir);
        Log($"Konsol erken dönüşte oturum {reopenSessionId}'de geri açıldı={ok}.");
    }

    /// SYSTEM servisi içinde: açık konsolları kapat, dosyaları yerinde değiştir, servisi yeniden başlat,
    /// kapanan konsolları kendi oturumlarında geri aç.
    /// forceNow = aktif oturum olsa bile uygula. reopenSessionId = uygulamadan sonra konsolun ayrıca açılacağı oturum.
    public static void RunApplyServiceUpdate(string installDir, string? expectedVersion = null, bool forceNow = false, uint reopenSessionId = 0)
    {
        // As in RunApplyUpdate, the stage is this process's own folder.
        var stage = Path.GetDirectoryName(Environment.ProcessPath)!;
        Directory.CreateDirectory(Root);
        Log($"SERVİS APPLY başladı. stage={stage} install={installDir} sürüm={RentaZa.Agent.AppBuild.Version} beklenen={expectedVersion} forceNow={forceNow} oturum={reopenSessionId}");
        // This path waits for no old pid. The version check comes first, and a mismatch leaves its
        // note at the service-side path.
        if (!SurumUyusuyor(expectedVersion, out var sAciklama))
        {
            Log("SERVİS APPLY İPTAL: " + sAciklama);
            try { File.WriteAllText(GuncellemeKoordinasyon.HataNotuYolu, sAciklama); } catch { }
            KonsoluGeriAcGerekirse(installDir, reopenSessionId, false);
            return;
        }
        // Checked again because time has passed since staging. Without forceNow, a busy session
        // leaves everything untouched and the service running.
        if (!forceNow && GuncellemeKoordinasyon.HerhangiMesgul(out var nedeniS))
        {
            Log("SERVİS APPLY ERTELENDİ: aktif oturum var (" + nedeniS + "). Servis kesilmedi.");
            return;
        }

        // 1) Açık konsolların düzgün kapanmasını iste; oturumları sonra geri açmak için sakla.
        var konsolOturumlari = GuncellemeKoordinasyon.KonsolOturumlari(installDir, "RentaZa");
        if (konsolOturumlari.Length > 0)
        {
            Log("Açık konsol var (oturum: " + string.Join(",", konsolOturumlari) + ") → düzgün kapanma isteniyor.");
            // After the close request, polls once a second for up to 20 s until no console
            // remains; any that remain are killed below.
            GuncellemeKoordinasyon.BekliyorIsaretle();
            for (int i = 0; i < 20 && GuncellemeKoordinasyon.KonsolOturumlari(installDir, "RentaZa").Length > 0; i++)
                Thread.Sleep(1000);
        }
        // The set removes duplicates, so a reopen session that already had a console is reopened
        // only once.
        var oturumKumesi = new HashSet<uint>(konsolOturumlari);
        if (reopenSessionId > 0 && reopenSessionId != uint.MaxValue) oturumKumesi.Add(reopenSessionId);
        var acilacakOturumlar = oturumKumesi.ToArray();
        // The service and any remaining consoles are stopped before copying so their files are not
        // held open during the overwrite.
        StopAgentService(installDir);                 // servisi durdur + artık süreçleri temizle
        KillLingeringInstances(installDir, "RentaZa"); // kalan konsol süreçleri

        var exeYolu = Path.Combine(installDir, "RentaZa.exe");
        bool basarili = false, yedekAlindi = false;
        Exception? hata = null;
        for (int deneme = 1; deneme <= 3 && !basarili; deneme++)
        {
            try
            {
                if (deneme > 1) { Log($"SERVİS deneme {deneme}…"); Thread.Sleep(2000); }
                File.WriteAllText(MarkerPath, installDir);
                if (!yedekAlindi)
                {
                    SafeDeleteDir(BackupDir);
                    CopyDir(installDir, BackupDir);                 // başarısızlıkta düzgün geri dönüş için yedek
                    // In this path the backup is judged by RentaZaAgent.exe rather than RentaZa.exe.
                    yedekAlindi = File.Exists(Path.Combine(BackupDir, "RentaZaAgent.exe"));
                    Log($"SERVİS yedek alındı (ok={yedekAlindi}).");
                }
                CopyDir(stage, installDir, skipFileName: "RentaZa.exe"); // uygulayıcının kendi EXE'si ayrı yazılır
                var yeniYol = exeYolu + ".new";
                File.Copy(Path.Combine(stage, "RentaZa.exe"), yeniYol, overwrite: true);
                File.Move(yeniYol, exeYolu, overwrite: true);
                // In this path an attempt succeeds when the agent EXE exists in the install folder
                // after the copy.
                if (!File.Exists(Path.Combine(installDir, "RentaZaAgent.exe")))
                    throw new IOException("RentaZaAgent.exe doğrulanamadı.");

                basarili = true;
                File.Delete(MarkerPath);
                Log("SERVİS APPLY: dosyalar yazıldı (servis doğrulaması bekleniyor).");
            }
            catch (Exception ex)
            {
                hata = ex;
                Log($"SERVİS deneme {deneme} HATA: {ex.GetType().Name}: {ex.Message}");
            }
        }
        // Text for the service-side error note; it stays null when the update succeeded and the
        // service came up.
        string? servisHata = null;
        if (!basarili)
        {
            Log("SERVİS APPLY BAŞARISIZ (" + (hata?.Message) + ") → geri alma.");
            try { if (yedekAlindi) CopyDir(BackupDir, installDir); } catch (Exception ex) { Log("Geri alma hatası: " + ex.Message); }
            try { File.Delete(MarkerPath); } catch { }
            servisHata = $"Otomatik güncelleme uygulanamadı: {hata?.Message ?? "bilinmeyen hata"}";
        }

        // 2) Servisi yeniden başlat; yeni sürüm servis olarak ayakta kalmazsa yedekten geri dön.
        StartAgentService();
        // Waits up to 30 s for a RUNNING state that still holds 3 s later. A new build that does
        // not stay up is rolled back and the service is started again from the backup.
        bool ayakta = ServisCalisiyorBekle(30000);
        if (basarili && !ayakta && yedekAlindi)
        {
            Log("SERVİS DOĞRULAMA BAŞARISIZ: yeni sürüm servis olarak çalışmadı → yedekten GERİ ALINIYOR.");
            StopAgentService(installDir);
            try { CopyDir(BackupDir, installDir); } catch (Exception ex) { Log("Geri alma hatası: " + ex.Message); }
            StartAgentService();
            ayakta = ServisCalisiyorBekle(30000);
            // After the restore the update counts as failed, so consoles are reopened without
            // --updated.
            basarili = false;
            servisHata = $"Yeni sürüm ({RentaZa.Agent.AppBuild.Version}) servis olarak başlatılamadı; önceki sürüme geri dönüldü.";
        }
        Log($"SERVİS yeniden başlatıldı (güncellendi={basarili}, çalışıyor={ayakta}).");
        if (servisHata != null)
        {
            try { File.WriteAllText(RentaZa.Agent.Service.GuncellemeKoordinasyon.HataNotuYolu, servisHata + "\r\nAyrıntı: " + LogPath); } catch { }
        }

        // 3) Kapatılan konsolları kendi oturumlarında geri aç.
        GuncellemeKoordinasyon.BekliyorKaldir();
        foreach (var oturum in acilacakOturumlar)
        {
            var acildi = GuncellemeKoordinasyon.KullaniciOturumundaBaslat(oturum, $"\"{exeYolu}\"" + (basarili ? " --updated" : ""), installDir);
            Log($"Konsol oturum {oturum}'de geri açıldı={acildi}.");
        }
        // Backup, stage and download folders are removed whatever the outcome, so after a failed
        // run the next attempt downloads the zip again.
        SafeDeleteDir(BackupDir);
        SafeDeleteDir(StagingDir);
        SafeDeleteDir(DownloadDir);
    }

    static bool ServisCalisiyorBekle(int timeoutMs)
    {
        // The deadline uses the monotonic tick count. Example: 30000 polls sc query about once a
        // second until 30 s pass. The first RUNNING is confirmed by a second query 3 s later, and
        // that second answer is final.
        long son = Environment.TickCount64 + timeoutMs;
        while (Environment.TickCount64 < son)
        {
            var q = RunSc("query RentaZaAgent", 5000);
            if (q.Item1 == 0 && q.Item2.Contains("RUNNING", StringComparison.OrdinalIgnoreCase))
            {
                Thread.Sleep(3000);                                  // hemen çökerse yakalansın (anlık RUNNING yetmesin)
                var q2 = RunSc("query RentaZaAgent", 5000);
                return q2.Item1 == 0 && q2.Item2.Contains("RUNNING", StringComparison.OrdinalIgnoreCase);
            }
            Thread.Sleep(1000);
        }
        return false;
    }

    static bool RelaunchElevated(string installDir, string stage, string? expectedVersion)  // true ise yönetici süreç işi bitirdi
    {
        try
        {
            // Restarts this same EXE with the runas verb and pid 0, so the elevated copy skips the
            // wait. Declining the UAC prompt makes Process.Start throw, which gives false.
            var psi = new ProcessStartInfo
            {
                FileName         = Environment.ProcessPath!,
                Arguments        = $"--apply-update \"{installDir}\" 0 --elevated" + ExpectArg(expectedVersion),
                UseShellExecute  = true,
                Verb             = "runas",                       // UAC
                WorkingDirectory = stage
            };
            // Blocks until the elevated process exits. True means only that it started; its own
            // outcome is in the log and the error note.
            Process.Start(psi)?.WaitForExit();
            return true;
        }
        catch (Exception ex) { Log("UAC yükseltme reddedildi/başarısız: " + ex.Message); return false; }
    }

    static (int, string) RunSc(string args, int waitMs = 15000)
    {
        try
        {
            var psi = new ProcessStartInfo("sc", args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
            using var p = Process.Start(psi)!;
            // Output and error text are joined and returned with the exit code. A failure to start
            // sc gives (-1, "").
            var cikti = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit(waitMs);
            return (p.ExitCode, cikti);
        }
        catch (Exception ex) { Log("sc " + args + " hata: " + ex.Message); return (-1, ""); }
    }

    /// <summary>
    /// Present means the query succeeds and prints STATE. Stopped means the query fails (a missing
    /// service included) or prints STOPPED.
    /// </summary>
    static bool AgentServicePresent() { var q = RunSc("query RentaZaAgent", 5000); return q.Item1 == 0 && q.Item2.Contains("STATE", StringComparison.OrdinalIgnoreCase); }
    static bool AgentServiceStopped() { var q = RunSc("query RentaZaAgent", 5000); return q.Item1 != 0 || q.Item2.Contains("STOPPED", StringComparison.OrdinalIgnoreCase); }

    static void StopAgentService(string installDir)
    {
        Log("RentaZaAgent servisi durduruluyor…");
        RunSc("stop RentaZaAgent");
        // Polls every 500 ms, at most 30 times (about 15 s plus query time), until the service
        // reports STOPPED.
        for (int i = 0; i < 30 && !AgentServiceStopped(); i++) Thread.Sleep(500);
        Log($"Servis durdu={AgentServiceStopped()}.");
        KillLingeringInstances(installDir, AgentServiceName);  // durdurmanın kapatmadığı artık süreçleri temizle
        Thread.Sleep(500);
    }

    static void StartAgentService()
    {
        Log("RentaZaAgent servisi yeniden başlatılıyor…");
        // A non-zero sc exit falls back to the OTORITE gate; the gate's result is not checked
        // here.
        if (RunSc("start RentaZaAgent").Item1 != 0)
        {
            // sc start yetkisiz/başarısız → OTORITE izin kapısı denenir.
            Log("sc start yetkisiz veya başarısız → OTORITE izin kapısı deneniyor.");
            TryOtoriteServiceControl("start");
        }
    }

    /// OTORITE izin kapısı üzerinden RentaZaAgent servisini durdur/başlat: istek dosyası yazılır,
    /// yanıt dosyası en çok 10 sn beklenir. Kapı etkin değilse false.
    static bool TryOtoriteServiceControl(string action)   // action: "stop" | "start"
    {
        try
        {
            var commonRoot = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var dir = Path.Combine(Path.Combine(commonRoot, "OTORITE"), "exec");
            var alive = Path.Combine(dir, "agent.alive");
            if (!File.Exists(alive)) return false;                       // kapı yok → yok say
            // The gate counts as live only if agent.alive was written within the last 30 s.
            if ((DateTime.UtcNow - File.GetLastWriteTimeUtc(alive)).TotalSeconds > 30) return false;
            Directory.CreateDirectory(dir);
            var req = Path.Combine(dir, "svc-ctl.req");
            var res = Path.Combine(dir, "svc-ctl.res");
            // A stale response is deleted first so it cannot be read as the answer to this
            // request.
            try { if (File.Exists(res)) File.Delete(res); } catch { }
            // Request format: the action on the first line and the service name on the second.
            File.WriteAllText(req, action + "\r\nRentaZaAgent");
            for (int i = 0; i < 40; i++)                                  // en çok 10 sn
            {
                Thread.Sleep(250);
                // A reply counts only once the request file has disappeared and a response exists.
                // A response starting with "ok" means success.
                if (!File.Exists(req) && File.Exists(res))
                {
                    var cevap = File.ReadAllText(res).Trim();
                    Log("OTORITE servis yanıtı (" + action + "): " + cevap);
                    return cevap.StartsWith("ok", StringComparison.OrdinalIgnoreCase);
                }
            }
            Log("OTORITE servis yanıtı gelmedi.");
            return false;
        }
        catch (Exception ex) { Log("OTORITE servis kapısı hata: " + ex.Message); return false; }
    }
    static void KillLingeringInstances(string installDir, string procName)
    {
        // Example: with install folder C:\Apps\RentaZa, processes whose EXE sits in that folder or
        // below it (C:\Apps\RentaZa\sub) match. C:\Apps\RentaZa2 does not, because the prefix ends
        // with a separator.
        var kok = Path.TrimEndingDirectorySeparator(installDir);
        var onek = kok + Path.DirectorySeparatorChar;
        foreach (var p in Process.GetProcessesByName(procName))
        {
            try
            {
                // Skips this process, so an applier running from inside the given folder does not
                // kill itself.
                if (p.Id == Environment.ProcessId) continue;
                // A process whose path cannot be read is left running.
                string? yol = null; try { yol = p.MainModule?.FileName; } catch { }
                var dir = yol == null ? null : Path.GetDirectoryName(yol);
                if (dir != null && (dir.Equals(kok, StringComparison.OrdinalIgnoreCase) || dir.StartsWith(onek, StringComparison.OrdinalIgnoreCase)))
                {
                    Log($"Artık süreç kapatılıyor: pid={p.Id} ({yol})");
                    // Kills the whole process tree and waits up to 10 s for it to exit.
                    p.Kill(entireProcessTree: true);
                    p.WaitForExit(10000);
                }
            }
            catch { }
            finally { p.Dispose(); }
        }
    }

    /// <summary>
    /// Removes the stage, backup and download folders and then the marker. In the code shown it is
    /// reached through RecoverIfNeeded.
    /// </summary>
    public static void CleanupAfterUpdate()
    {
        SafeDeleteDir(StagingDir);
        SafeDeleteDir(BackupDir);
        SafeDeleteDir(DownloadDir);
        try { if (File.Exists(MarkerPath)) File.Delete(MarkerPath); } catch { }
    }

    /// Hafif açılış temizliği: güncelleme yarım kaldıysa (işaretleme dosyası kaldıysa) yedeği/stage'i sil.
    public static void RecoverIfNeeded()
    {
        // Only the marker triggers cleanup; the install folder is not restored from the backup
        // here.
        try { if (File.Exists(MarkerPath)) CleanupAfterUpdate(); } catch { }
    }

    static void WaitForExit(int pid, int timeoutMs)
    {
        // Zero or a negative pid means there is nothing to wait for.
        if (pid <= 0) return;
        // A pid that no longer exists makes GetProcessById throw; that is ignored and treated as
        // already exited.
        try { Process.GetProcessById(pid).WaitForExit(timeoutMs); } catch { }
    }

    static string Sha256Hex(string path)
    {
        using var sha = SHA256.Create();
        using var fs = File.OpenRead(path);
        // Hashes the file as a stream and returns 64 upper-case hex characters.
        return Convert.ToHexString(sha.ComputeHash(fs));
    }

    /// Hazırlık klasörünü boşalt: önce oradan çalışan süreçleri kapat, klasörü silmeyi dene;
    /// silinemezse dosyaları tek tek sil, kilitli olanları *.eski_<damga> adına taşı.
    static void HazirlikKlasorunuBosalt(string dir)
    {
        // Processes started from the folder are killed first so their files are not locked during
        // deletion.
        if (Directory.Exists(dir)) KillLingeringInstances(dir, "RentaZa");
        SafeDeleteDir(dir);
        if (!Directory.Exists(dir))
            return;

        var tasinan = 0;
        // The counter and stamp are shared by the recursive helper. The stamp is the low 20 bits
        // of the tick count, so app.dll might become app.dll.eski_48213.
        var damga = Environment.TickCount64 & 0xFFFFF;

        // Özyinelemeli: önce dosyalar, sonra alt klasörler.
        void KlasorTemizle(string klasor)
        {
            string[] dosyalar;
            try { dosyalar = Directory.GetFiles(klasor); } catch { return; }
            foreach (var f in dosyalar)
            {
                // Deletion is tried first; only a file that cannot be deleted is renamed aside.
                try { File.Delete(f); continue; } catch { }
                var ad = Path.GetFileName(f);
                if (ad.Contains(".eski_", StringComparison.OrdinalIgnoreCase)) continue;   // zaten taşınmış
                try { File.Move(f, Path.Combine(klasor, $"{ad}.eski_{damga}")); tasinan++; } catch { }
            }
            string[] altlar;
            try { altlar = Directory.GetDirectories(klasor); } catch { return; }
            foreach (var alt in altlar)
            {
                // Subfolders are emptied depth-first and then removed if possible; failures stay
                // silent.
                KlasorTemizle(alt);
                SafeDeleteDir(alt);
            }
        }
        KlasorTemizle(dir);                                                             // kilitli dosya(lar) .eski_ olarak kalır
        if (tasinan > 0) Log($"Staging temizliği: kilitli {tasinan} dosya *.eski_{damga} adına taşındı.");
    }


    /// <summary>
    /// Recursive delete with every failure swallowed. Callers that need the result check
    /// Directory.Exists afterwards, as HazirlikKlasorunuBosalt does.
    /// </summary>
    static void SafeDeleteDir(string dir) { try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { } }
    static void SafeDeleteFile(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }

    /// <summary>
    /// Recursive copy that overwrites existing files and never deletes extra files at the target.
    /// skipFileName applies at every depth, so a same-named file in a subfolder is skipped as well.
    /// </summary>
    static void CopyDir(string src, string dst, string? skipFileName = null)
    {
        Directory.CreateDirectory(dst);
        foreach (var f in Directory.GetFiles(src))
        {
            var name = Path.GetFileName(f);
            // Kilitli olduğu için *.eski_ adına taşınmış dosyalar kopyalanmaz.
            if (name.Contains(".eski_", StringComparison.OrdinalIgnoreCase)) continue;
            if (skipFileName != null && name.Equals(skipFileName, StringComparison.OrdinalIgnoreCase)) continue;
            File.Copy(f, Path.Combine(dst, name), overwrite: true);
        }
        foreach (var d in Directory.GetDirectories(src))
        {
            var ad = Path.GetFileName(d);
            CopyDir(d, Path.Combine(dst, ad), skipFileName);
        }
    }
}
