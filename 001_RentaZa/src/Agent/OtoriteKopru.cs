using Microsoft.Win32;

namespace RentaZa.Agent;

/// <summary>
/// OTORITE köprüsü: "otorite:" adres protokolü (HKCU\Software\Classes\otorite, exe "%1" ile açılır)
/// ve %ProgramData%\OTORITE klasörü üzerinden verilen bağlantı isteği. İstek dosyası
/// (baglan.istek) bir cihaz ID'si, şifre dosyası (sifre-&lt;ID&gt;) o cihazın şifresini taşır; ikisi de
/// okunurken alınır (silinir).
/// </summary>
public static class OtoriteKopru
{
    private const string ProtokolAnahtari = @"Software\Classes\otorite";

    private static string Klasor =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "OTORITE");

    public static void ProtokolKaydet(string exePath)
    {
        if (!OperatingSystem.IsWindows()) return;
        using var k = Registry.CurrentUser.CreateSubKey(ProtokolAnahtari);
        k.SetValue("", "URL:otorite Protocol");
        k.SetValue("URL Protocol", "");
        using var komut = k.CreateSubKey(@"shell\open\command");
        komut.SetValue("", $"\"{exePath}\" \"%1\"");
    }

    public static void ProtokolSil()
    {
        if (OperatingSystem.IsWindows()) Registry.CurrentUser.DeleteSubKeyTree(ProtokolAnahtari, throwOnMissingSubKey: false);
    }

    /// <summary>Bekleyen bağlantı isteğinin cihaz ID'si; yoksa null.</summary>
    public static string? IstekOku() => Al(Path.Combine(Klasor, "baglan.istek"));

    /// <summary>Bağlantı isteğini bırakır (çalışan Panel'e devredilen "otorite:" açılışı).</summary>
    public static void IstekYaz(string deviceId)
    {
        Directory.CreateDirectory(Klasor);
        File.WriteAllText(Path.Combine(Klasor, "baglan.istek"), deviceId);
    }

    /// <summary>Bu cihaz için bırakılan şifre; yoksa null.</summary>
    public static string? ElAl(string deviceId)
    {
        var rakam = new string(deviceId.Where(char.IsDigit).ToArray());
        return rakam.Length == 0 ? null : Al(Path.Combine(Klasor, "sifre-" + rakam));
    }

    /// <summary>Ayarlar kalarak kaldırıldı işareti (kaldirildi, zamanıyla).</summary>
    public static void Kaldirildi()
    {
        Directory.CreateDirectory(Klasor);
        File.WriteAllText(Path.Combine(Klasor, "kaldirildi"), DateTime.UtcNow.ToString("O"));
    }

    private static string? Al(string yol)
    {
        try
        {
            if (!File.Exists(yol)) return null;
            var metin = File.ReadAllText(yol).Trim();
            File.Delete(yol);
            return metin.Length == 0 ? null : metin;
        }
        catch { return null; }
    }
}
