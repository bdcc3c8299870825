using RentaZa.Agent.Interop;

namespace RentaZa.Agent.Service;

/// <summary>Gözetimsiz erişim hizmeti "RentaZaAgent" (RentaZaAgent.exe --install kurar) kurulu mu, çalışıyor mu.</summary>
public static class ServiceControl
{
    public const string ServiceName = "RentaZaAgent";

    public static bool IsInstalled() =>
        OperatingSystem.IsWindows() && Komut.Calistir("sc.exe", "query " + ServiceName).Kod == 0;

    public static bool IsRunning()
    {
        if (!OperatingSystem.IsWindows()) return false;
        var (kod, cikti) = Komut.Calistir("sc.exe", "query " + ServiceName);
        return kod == 0 && cikti.Contains("RUNNING", StringComparison.OrdinalIgnoreCase);
    }
}
