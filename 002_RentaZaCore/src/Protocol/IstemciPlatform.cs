namespace RentaZa.Core.Protocol;

/// <summary>Hello ve ScreenInfo'da bildirilen platform kodu.</summary>
public static class IstemciPlatform
{
    /// <summary>Bu makinenin platformu: "mac", "windows" ya da "linux".</summary>
    public static string BuMakine() =>
        OperatingSystem.IsMacOS() ? "mac" : OperatingSystem.IsWindows() ? "windows" : "linux";
}
