using System.Diagnostics;
using System.Runtime.InteropServices;

namespace RentaZa.Agent.Service;

/// <summary>
/// Panel ile SYSTEM hizmeti arasında güncelleme devri, %ProgramData%\RentaZa altındaki dosyalarla:
/// Panel "guncelle-simdi.istek" yazar (oturum no ve indirilmiş zip yolu, birer satır), hizmet işi
/// üstlenince isteği silip "guncelle-simdi.onay" bırakır. "guncelleme-bekliyor" açık konsollara
/// kapanmalarını söyler, "oturumlar" ajanın kabul ettiği gelen oturumları (satır başına bir ad)
/// tutar. Hizmetin hata notu da buradadır, çünkü kullanıcı oturumundaki Panel onu okur.
/// </summary>
public static class GuncellemeKoordinasyon
{
    private static string Klasor =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RentaZa");

    private static string IstekYolu => Path.Combine(Klasor, "guncelle-simdi.istek");
    private static string OnayYolu => Path.Combine(Klasor, "guncelle-simdi.onay");
    private static string BekliyorYolu => Path.Combine(Klasor, "guncelleme-bekliyor");
    private static string OturumlarYolu => Path.Combine(Klasor, "oturumlar");

    public static string HataNotuYolu => Path.Combine(Klasor, "servis-guncelleme-hata.txt");

    /// <summary>Hizmetten hemen güncelleme ister; istek yazılamazsa false.</summary>
    public static bool HemenGuncellemeIste(uint sessionId, string? zipPath)
    {
        try
        {
            Directory.CreateDirectory(Klasor);
            // A stale acknowledgement must not answer this request.
            File.Delete(OnayYolu);
            File.WriteAllText(IstekYolu, sessionId + "\n" + zipPath);
            return true;
        }
        catch { return false; }
    }

    /// <summary>Hizmet isteği üstlendi mi; onay bir kez okunur.</summary>
    public static bool HemenGuncellemeOnaylandiMi()
    {
        try
        {
            if (!File.Exists(OnayYolu)) return false;
            File.Delete(OnayYolu);
            return true;
        }
        catch { return false; }
    }

    public static void HemenGuncellemeIptal()
    {
        try { File.Delete(IstekYolu); } catch { }
    }

    /// <summary>Ajanın sahibi, kabul edilmiş gelen oturumlar değişince çağırır (MacAjan.GelenOturumlarDegisti).</summary>
    public static void OturumlariYaz(IReadOnlyList<string> adlar)
    {
        try
        {
            if (adlar.Count == 0) { File.Delete(OturumlarYolu); return; }
            Directory.CreateDirectory(Klasor);
            File.WriteAllLines(OturumlarYolu, adlar);
        }
        catch { }
    }

    /// <summary>Ajana bağlı biri varsa güncelleme ertelenir; neden bağlananların adlarıdır.</summary>
    public static bool HerhangiMesgul(out string reason)
    {
        reason = "";
        try
        {
            if (!File.Exists(OturumlarYolu)) return false;
            var adlar = File.ReadAllLines(OturumlarYolu).Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
            if (adlar.Count == 0) return false;
            reason = adlar.Count + " gelen oturum: " + string.Join(", ", adlar);
            return true;
        }
        catch { return false; }
    }

    /// <summary>Kurulum klasöründen çalışan procName süreçlerinin (bu süreç hariç) oturum numaraları.</summary>
    public static uint[] KonsolOturumlari(string installDir, string procName)
    {
        var kok = Path.TrimEndingDirectorySeparator(installDir);
        var oturumlar = new SortedSet<uint>();
        foreach (var p in Process.GetProcessesByName(procName))
        {
            using (p)
            {
                try
                {
                    if (p.Id == Environment.ProcessId) continue;
                    var dizin = Path.GetDirectoryName(p.MainModule?.FileName);
                    if (string.Equals(dizin, kok, StringComparison.OrdinalIgnoreCase)) oturumlar.Add((uint)p.SessionId);
                }
                catch { }
            }
        }
        return oturumlar.ToArray();
    }

    /// <summary>Güncelleme bekliyor: açık konsollar <see cref="Bekliyor"/>'u görünce kapanır.</summary>
    public static bool Bekliyor => File.Exists(BekliyorYolu);

    public static void BekliyorIsaretle()
    {
        try
        {
            Directory.CreateDirectory(Klasor);
            File.WriteAllText(BekliyorYolu, DateTime.UtcNow.ToString("O"));
        }
        catch { }
    }

    public static void BekliyorKaldir()
    {
        try { File.Delete(BekliyorYolu); } catch { }
    }

    /// <summary>
    /// Komutu o Windows oturumunda, oturum sahibinin hesabıyla ve masaüstünde başlatır. Hizmet
    /// (SYSTEM) olarak çalışmayı gerektirir (WTSQueryUserToken).
    /// </summary>
    public static bool KullaniciOturumundaBaslat(uint sessionId, string commandLine, string workDir)
    {
        if (!OperatingSystem.IsWindows()) return false;
        IntPtr belirtec = IntPtr.Zero, ortam = IntPtr.Zero;
        try
        {
            if (!Yerel.WTSQueryUserToken(sessionId, out belirtec)) return false;
            if (!Yerel.CreateEnvironmentBlock(out ortam, belirtec, false)) ortam = IntPtr.Zero;
            var si = new Yerel.STARTUPINFO { cb = Marshal.SizeOf<Yerel.STARTUPINFO>(), lpDesktop = @"winsta0\default" };
            // CreateProcessAsUser may write into the command line, so it gets its own buffer.
            var komut = new System.Text.StringBuilder(commandLine);
            if (!Yerel.CreateProcessAsUser(belirtec, null, komut, IntPtr.Zero, IntPtr.Zero, false,
                    Yerel.CREATE_UNICODE_ENVIRONMENT, ortam, workDir, ref si, out var pi))
                return false;
            Yerel.CloseHandle(pi.hThread);
            Yerel.CloseHandle(pi.hProcess);
            return true;
        }
        catch { return false; }
        finally
        {
            if (ortam != IntPtr.Zero) Yerel.DestroyEnvironmentBlock(ortam);
            if (belirtec != IntPtr.Zero) Yerel.CloseHandle(belirtec);
        }
    }

    private static class Yerel
    {
        public const uint CREATE_UNICODE_ENVIRONMENT = 0x400;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct STARTUPINFO
        {
            public int cb;
            public string? lpReserved, lpDesktop, lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct PROCESS_INFORMATION
        {
            public IntPtr hProcess, hThread;
            public int dwProcessId, dwThreadId;
        }

        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

        [DllImport("userenv.dll", SetLastError = true)]
        public static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

        [DllImport("userenv.dll", SetLastError = true)]
        public static extern bool DestroyEnvironmentBlock(IntPtr environment);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool CreateProcessAsUser(IntPtr token, string? applicationName, System.Text.StringBuilder commandLine,
            IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint creationFlags, IntPtr environment,
            string currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr handle);
    }
}
