using System.Diagnostics;

namespace RentaZa.Agent.Interop;

/// <summary>Pencere açmadan bir Windows aracı (sc.exe, schtasks.exe) çalıştırır.</summary>
internal static class Komut
{
    /// <summary>Çıkış kodu ve çıktı; başlatılamaz ya da süresinde bitmezse -1.</summary>
    public static (int Kod, string Cikti) Calistir(string exe, string argumanlar, int zamanAsimiMs = 10000)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo
            {
                FileName = exe, Arguments = argumanlar, UseShellExecute = false,
                CreateNoWindow = true, RedirectStandardOutput = true
            });
            if (p == null) return (-1, "");
            var cikti = p.StandardOutput.ReadToEndAsync();
            if (!p.WaitForExit(zamanAsimiMs)) return (-1, "");
            return (p.ExitCode, cikti.Result);
        }
        catch { return (-1, ""); }
    }
}
