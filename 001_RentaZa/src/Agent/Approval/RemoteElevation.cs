using Microsoft.Win32;
using RentaZa.Agent.Interop;

namespace RentaZa.Agent.Approval;

/// <summary>
/// Yönetici yetkisiyle açılışta başlatma: oturum açılınca en yüksek yetkiyle çalışan "RentaZa"
/// zamanlanmış görevi (schtasks.exe) ve onunla yinelenen HKCU Run değeri "RentaZa".
/// </summary>
public static class RemoteElevation
{
    private const string GorevAdi = "RentaZa";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>Görev var mı; exePath verilmişse görevin bu exe'yi başlatması da aranır.</summary>
    public static bool HasAutoStartElevatedTask(string? exePath)
    {
        if (!OperatingSystem.IsWindows()) return false;
        var (kod, xml) = Komut.Calistir("schtasks.exe", $"/Query /TN \"{GorevAdi}\" /XML");
        return kod == 0 && (string.IsNullOrEmpty(exePath) || xml.Contains(exePath, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Görevi (yeniden) yazar; yönetici yetkisi ister. Başarılıysa true.</summary>
    public static bool EnsureAutoStartElevatedTask(string exePath, string? arg)
    {
        if (!OperatingSystem.IsWindows()) return false;
        var komut = "\\\"" + exePath + "\\\"" + (string.IsNullOrEmpty(arg) ? "" : " " + arg);
        var kullanici = Environment.UserDomainName + "\\" + Environment.UserName;
        return Komut.Calistir("schtasks.exe",
            $"/Create /F /TN \"{GorevAdi}\" /TR \"{komut}\" /SC ONLOGON /RL HIGHEST /IT /RU \"{kullanici}\"").Kod == 0;
    }

    public static void RemoveAutoStartElevatedTask()
    {
        if (OperatingSystem.IsWindows()) Komut.Calistir("schtasks.exe", $"/Delete /F /TN \"{GorevAdi}\"");
    }

    /// <summary>Görev açılışı üstlendiğinde HKCU Run değerini siler, uygulama iki kez açılmasın.</summary>
    public static void TemizleCiftHkcuRunKaydi()
    {
        if (!OperatingSystem.IsWindows()) return;
        using var k = Registry.CurrentUser.OpenSubKey(RunKey, true);
        k?.DeleteValue(GorevAdi, throwOnMissingValue: false);
    }
}
