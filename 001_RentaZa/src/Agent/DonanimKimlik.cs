using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace RentaZa.Agent;

/// <summary>
/// Lisansın cihaz kimliği: bu makinenin kimliğinin (Windows'ta MachineGuid, Linux'ta /etc/machine-id)
/// SHA-256 özeti. Yalnız makineye bağlıdır; makine kimliği okunamazsa yerini cihaz ID'si tutar.
/// </summary>
public static class DonanimKimlik
{
    public static string Getir(string deviceId)
    {
        var girdi = MakineKimligi() ?? deviceId;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(girdi))).ToLowerInvariant();
    }

    private static string? MakineKimligi()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // The 64-bit view, so a 32-bit process reads the same value.
                using var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                if (k?.GetValue("MachineGuid") is string guid && guid.Length > 0) return guid;
            }
            else if (File.Exists("/etc/machine-id") && File.ReadAllText("/etc/machine-id").Trim() is { Length: > 0 } id) return id;
        }
        catch { }
        return null;
    }
}
