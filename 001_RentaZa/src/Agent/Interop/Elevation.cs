using System.Security.Principal;

namespace RentaZa.Agent.Interop;

/// <summary>Bu süreç yönetici yetkisiyle (UAC yükseltilmiş) mi çalışıyor.</summary>
public static class Elevation
{
    /// <summary>UAC'de süzülmüş belirteçte Administrators grubu etkin değildir; yalnız yükseltilmişte true.</summary>
    public static bool IsElevated
    {
        get
        {
            if (!OperatingSystem.IsWindows()) return false;
            using var kimlik = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(kimlik).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
