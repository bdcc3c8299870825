/*
 * Registers the installed program in the current user's Windows uninstall list and carries out its
 * removal. KaydiTazele writes the uninstall entry only when the process runs from the per-user
 * install folder under LocalApplicationData, and it points both uninstall commands back at the
 * main exe with --uninstall. Kaldir has the agent remove its service from an elevated process,
 * kills processes started from the install folder, and deletes the shortcuts, the registry entry
 * and the protocol registration. It optionally deletes the data and config folders, then leaves
 * deletion of the install folder to a delayed cmd process and exits. Nearly every step catches its
 * own exceptions, so one failed step does not stop the rest.
 */
using System.IO;
using System.Diagnostics;
using Microsoft.Win32;

namespace RentaZa.Panel;

/// <summary>Kaldırma mantığı. Windows'un "Programlar ve Özellikler" listesi ile komut satırındaki
/// `RentaZa.exe --uninstall` aynı kodu kullanır. İki mod vardır: genel kaldırmada ayarlar kalır, tam
/// kaldırmada veri klasörü de silinir.</summary>
public static class KaldirmaServisi
{
    /// <summary>
    /// Key under HKEY_CURRENT_USER that both KaydiTazele and Kaldir use, so registration and
    /// removal act on the same single entry.
    /// </summary>
    private const string KayitYolu = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\RentaZa";
    private static string KurulumKlasoru => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "RentaZa");
    private static string AnaExe => Path.Combine(KurulumKlasoru, "RentaZa.exe");

    private static bool KurulumdanCalisiyor()
    {
        try
        {
            // BaseDirectory ends with a separator, so it is trimmed before the comparison, which
            // ignores case. Any exception counts as not running from the install folder.
            return string.Equals(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar), KurulumKlasoru, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>Kurulum klasöründen çalışılıyorsa uygulamayı Windows'un standart kaldırma listesine kaydeder
    /// ya da kaydı günceller.</summary>
    public static void KaydiTazele()
    {
        // A copy run from any other folder leaves the registry untouched.
        if (!KurulumdanCalisiyor()) return;
        try
        {
            // CreateSubKey opens the key if it already exists, so repeated calls overwrite the
            // same values and never add a second entry.
            using var k = Registry.CurrentUser.CreateSubKey(KayitYolu);
            if (k == null) return;
            k.SetValue("DisplayName", "RentaZa");
            k.SetValue("DisplayVersion", RentaZa.Agent.AppBuild.Version);
            k.SetValue("Publisher", "TaldaVo Bilişim");
            // The ",0" suffix selects the first icon resource inside the exe.
            k.SetValue("DisplayIcon", AnaExe + ",0");
            k.SetValue("InstallLocation", KurulumKlasoru);
            k.SetValue("UninstallString", $"\"{AnaExe}\" --uninstall");
            k.SetValue("QuietUninstallString", $"\"{AnaExe}\" --uninstall --quiet");
            k.SetValue("URLInfoAbout", "https://rentaza.example");
            // Both DWORD flags set to 1 tell Windows to offer only removal, with no modify or
            // repair action.
            k.SetValue("NoModify", 1, RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            try
            {
                long boyut = 0;
                // Sums the size of every file under the install folder, including subfolders, and
                // stores the total in KiB. For example, 52,428,800 bytes / 1024 = 51,200. If a
                // file can't be read, only the size is skipped and the values written above stay.
                foreach (var f in Directory.EnumerateFiles(KurulumKlasoru, "*", SearchOption.AllDirectories))
                    boyut += new FileInfo(f).Length;
                k.SetValue("EstimatedSize", (int)(boyut / 1024), RegistryValueKind.DWord);
            }
            catch { }
            // Protocol registration has its own catch, so a failure here still leaves the
            // uninstall entry in place.
            try { RentaZa.Agent.OtoriteKopru.ProtokolKaydet(AnaExe); } catch { }
        }
        catch { }
    }

    /// <summary>
    /// With ayarlariDaSil true, the shared data folder and the config directory are also deleted;
    /// with false, they stay and OtoriteKopru.Kaldirildi is called instead. The method never
    /// returns, because it ends with Environment.Exit(0).
    /// </summary>
    public static void Kaldir(bool ayarlariDaSil)
    {
        // Servis kuruluysa ajan yönetici yetkisiyle kendi servisini kaldırır.
        try
        {
            var agentExe = Path.Combine(KurulumKlasoru, "RentaZaAgent.exe");
            if (File.Exists(agentExe) && ServisKurulu())
            {
                // The runas verb starts the agent elevated through a UAC prompt. If the user
                // declines, Process.Start throws and the catch moves on to the next step.
                using var p = Process.Start(new ProcessStartInfo
                {
                    FileName = agentExe, Arguments = "--uninstall", UseShellExecute = true,
                    Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden,
                    WorkingDirectory = KurulumKlasoru
                });
                // Waits at most 60 seconds for the agent to remove the service, then continues
                // whether or not it finished.
                p?.WaitForExit(60000);
            }
        }
        catch { }

        // Çalışan süreçler kapanmadan dosyalar silinemez. Sadece bu kurulumun yolundakiler — başkası da aynı
        // adı taşıyan bir uygulama çalıştırıyor olabilir.
        foreach (var ad in new[] { "RentaZa", "RentaZaAgent" })
            foreach (var p in Process.GetProcessesByName(ad))
            {
                try
                {
                    // Skips the current process so that the uninstaller does not kill itself
                    // before the cleanup below runs.
                    if (p.Id == Environment.ProcessId) continue;
                    // Reading MainModule can throw for processes this one can't open; the catch
                    // skips such processes and leaves them running.
                    var yol = p.MainModule?.FileName;
                    // entireProcessTree also ends child processes, so none of them keeps files in
                    // the folder open.
                    if (yol != null && yol.StartsWith(KurulumKlasoru, StringComparison.OrdinalIgnoreCase)) p.Kill(entireProcessTree: true);
                }
                catch { }
                finally { p.Dispose(); }
            }

        try { StartupManager.SetEnabled(false); } catch { }
        foreach (var k in new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.Programs)
        })
        {
            try { File.Delete(Path.Combine(k, "RentaZa.lnk")); } catch { }
        }

        // throwOnMissingSubKey false makes an entry that is already gone a no-op.
        try { Registry.CurrentUser.DeleteSubKeyTree(KayitYolu, throwOnMissingSubKey: false); } catch { }

        try { RentaZa.Agent.OtoriteKopru.ProtokolSil(); } catch { }

        // The data folder sits under CommonApplicationData, shared by all users, apart from the
        // per-user install folder.
        var veriKlasoru = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RentaZa");
        if (ayarlariDaSil)
        {
            try { Directory.Delete(veriKlasoru, true); } catch { }
            // Panel'in ayarları (ayar.json, agent.json, kayıtlar) kullanıcı ayar klasöründedir.
            try { Directory.Delete(RentaZa.Agent.AgentConfig.ConfigDir, true); } catch { }
        }
        else
        {
            // Genel kaldırma: ayarlar kalır, kaldırıldığı ajana bildirilir.
            try { RentaZa.Agent.OtoriteKopru.Kaldirildi(); } catch { }
        }

        // Çalışan exe kendi klasörünü silemez; kısa bir beklemeden sonra cmd klasörü siler.
        try
        {
            // The data folder is added to the cmd line as well, so anything the earlier
            // Directory.Delete left behind is removed again after the wait.
            var veriSil = ayarlariDaSil ? $" & rmdir /s /q \"{veriKlasoru}\"" : "";
            Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/c ping 127.0.0.1 -n 4 > nul & rmdir /s /q \"{KurulumKlasoru}\"" + veriSil,
                UseShellExecute = false, CreateNoWindow = true,
                WorkingDirectory = Path.GetTempPath()
            });
        }
        catch { }

        // Exiting releases this exe's lock on its own folder so that the delayed rmdir can delete
        // it.
        Environment.Exit(0);
    }

    /// <summary>
    /// sc query exits with 0 only when the service exists. If it has not exited within 10 seconds,
    /// HasExited is false and the result is false.
    /// </summary>
    private static bool ServisKurulu()
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo
            {
                FileName = "sc.exe", Arguments = "query RentaZaAgent", UseShellExecute = false,
                CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true
            });
            if (p == null) return false;
            p.WaitForExit(10000);
            return p.HasExited && p.ExitCode == 0;
        }
        catch { return false; }
    }
}
