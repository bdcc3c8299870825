using System;
using System.Runtime.InteropServices;
using RentaZa.Core.Protocol;

namespace RentaZa.Mac;

/// <summary>
/// Uzaktan fare ve klavye girişi (macOS CGEvent). Olay gönderebilmek için Erişilebilirlik izni
/// gerekir. macOS dışında hiçbir şey yapmaz.
/// </summary>
public static class MacGiris
{
    private const string AppServices = "/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices";
    private const string CoreGraphics = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    // CGEventType values.
    private const uint SolBas = 1, SolBirak = 2, SagBas = 3, SagBirak = 4, Hareket = 5,
        SolSurukle = 6, SagSurukle = 7, DigerBas = 25, DigerBirak = 26, DigerSurukle = 27;
    private const uint HidTap = 0, SatirBirimi = 1, TiklamaSayisiAlani = 1;
    private const int CiftTiklamaMs = 500;

    [StructLayout(LayoutKind.Sequential)]
    private struct CGPoint { public double X, Y; }

    [DllImport(AppServices)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool AXIsProcessTrusted();
    [DllImport(CoreGraphics)]
    private static extern IntPtr CGEventCreateMouseEvent(IntPtr kaynak, uint tur, CGPoint konum, uint dugme);
    [DllImport(CoreGraphics)]
    private static extern IntPtr CGEventCreateKeyboardEvent(IntPtr kaynak, ushort tus, [MarshalAs(UnmanagedType.I1)] bool basili);
    [DllImport(CoreGraphics)]
    private static extern IntPtr CGEventCreateScrollWheelEvent2(IntPtr kaynak, uint birim, uint tekerSayisi, int teker1, int teker2, int teker3);
    [DllImport(CoreGraphics)]
    private static extern void CGEventSetIntegerValueField(IntPtr olay, uint alan, long deger);
    [DllImport(CoreGraphics)]
    private static extern void CGEventPost(uint tap, IntPtr olay);
    [DllImport(CoreFoundation)]
    private static extern void CFRelease(IntPtr cf);

    private static readonly object Kilit = new();
    /// <summary>Basılı düğmeler (bit 0 sol, 1 sağ, 2 diğer): basılıyken hareket sürükleme olur.</summary>
    private static int _basili;
    private static long _sonTikTick;
    private static int _sonTikDugme = -1, _tikSayisi;

    /// <summary>Bu süreç Erişilebilirlik izni almış mı (AXIsProcessTrusted).</summary>
    public static bool ErisilebilirlikVar => OperatingSystem.IsMacOS() && AXIsProcessTrusted();

    /// <summary>0..65535 konumu, ekranın CoreGraphics nokta sınırlarına çevirir.</summary>
    private static CGPoint Nokta((double X, double Y, double Width, double Height) sinir, int nx, int ny) => new()
    {
        X = sinir.X + Math.Clamp(nx, 0, 65535) / 65535.0 * sinir.Width,
        Y = sinir.Y + Math.Clamp(ny, 0, 65535) / 65535.0 * sinir.Height
    };

    public static void FareHareket((double X, double Y, double Width, double Height) sinir, int nx, int ny)
    {
        if (!OperatingSystem.IsMacOS()) return;
        lock (Kilit)
        {
            var (tur, dugme) = (_basili & 1) != 0 ? (SolSurukle, 0u)
                : (_basili & 2) != 0 ? (SagSurukle, 1u)
                : (_basili & 4) != 0 ? (DigerSurukle, 2u)
                : (Hareket, 0u);
            Gonder(CGEventCreateMouseEvent(IntPtr.Zero, tur, Nokta(sinir, nx, ny), dugme));
        }
    }

    public static void FareDugme((double X, double Y, double Width, double Height) sinir, int nx, int ny, MouseButtonKind tus, bool basili)
    {
        if (!OperatingSystem.IsMacOS()) return;
        var (bit, dugme, bas, birak) = tus switch
        {
            MouseButtonKind.Left => (1, 0u, SolBas, SolBirak),
            MouseButtonKind.Right => (2, 1u, SagBas, SagBirak),
            MouseButtonKind.Middle => (4, 2u, DigerBas, DigerBirak),
            MouseButtonKind.X1 => (4, 3u, DigerBas, DigerBirak),
            _ => (4, 4u, DigerBas, DigerBirak)
        };
        lock (Kilit)
        {
            if (basili)
            {
                // macOS counts double clicks from the click state field, not from timing.
                long simdi = Environment.TickCount64;
                _tikSayisi = _sonTikDugme == (int)dugme && simdi - _sonTikTick < CiftTiklamaMs ? _tikSayisi + 1 : 1;
                _sonTikDugme = (int)dugme;
                _sonTikTick = simdi;
                _basili |= bit;
            }
            else _basili &= ~bit;
            var olay = CGEventCreateMouseEvent(IntPtr.Zero, basili ? bas : birak, Nokta(sinir, nx, ny), dugme);
            if (olay == IntPtr.Zero) return;
            CGEventSetIntegerValueField(olay, TiklamaSayisiAlani, Math.Max(1, _tikSayisi));
            Gonder(olay);
        }
    }

    /// <summary>Windows tekerlek değeri (120 = bir çentik) satır olarak kaydırılır.</summary>
    public static void Tekerlek(int delta)
    {
        if (!OperatingSystem.IsMacOS() || delta == 0) return;
        int satir = delta / 120;
        if (satir == 0) satir = Math.Sign(delta);
        Gonder(CGEventCreateScrollWheelEvent2(IntPtr.Zero, SatirBirimi, 1, satir, 0, 0));
    }

    /// <summary>Windows sanal tuş kodunu macOS tuş koduna çevirip gönderir; karşılığı olmayan tuş yok sayılır.</summary>
    public static void Tus(int sanalTus, bool basili)
    {
        if (!OperatingSystem.IsMacOS()) return;
        int mac = MacTusu(sanalTus);
        if (mac < 0) return;
        Gonder(CGEventCreateKeyboardEvent(IntPtr.Zero, (ushort)mac, basili));
    }

    private static void Gonder(IntPtr olay)
    {
        if (olay == IntPtr.Zero) return;
        CGEventPost(HidTap, olay);
        CFRelease(olay);
    }

    /// <summary>A..Z harfleri (0x41..) için macOS tuş kodları (ANSI düzeni).</summary>
    private static readonly byte[] Harfler =
        { 0, 11, 8, 2, 14, 3, 5, 4, 34, 38, 40, 37, 46, 45, 31, 35, 12, 15, 1, 17, 32, 9, 13, 7, 16, 6 };
    /// <summary>0..9 rakamları (0x30..) için macOS tuş kodları.</summary>
    private static readonly byte[] Rakamlar = { 29, 18, 19, 20, 21, 23, 22, 26, 28, 25 };
    /// <summary>F1..F12 (0x70..) için macOS tuş kodları.</summary>
    private static readonly byte[] FTuslari = { 122, 120, 99, 118, 96, 97, 98, 100, 101, 109, 103, 111 };

    private static int MacTusu(int vk) => vk switch
    {
        >= 0x41 and <= 0x5A => Harfler[vk - 0x41],
        >= 0x30 and <= 0x39 => Rakamlar[vk - 0x30],
        >= 0x70 and <= 0x7B => FTuslari[vk - 0x70],
        0x08 => 51,            // Backspace
        0x09 => 48,            // Tab
        0x0D => 36,            // Enter
        0x10 or 0xA0 => 56,    // Shift
        0xA1 => 60,            // Right Shift
        0x11 or 0xA2 => 59,    // Ctrl
        0xA3 => 62,            // Right Ctrl
        0x12 or 0xA4 => 58,    // Alt = Option
        0xA5 => 61,            // Right Alt
        0x5B or 0x5C => 55,    // Windows = Command
        0x14 => 57,            // Caps Lock
        0x1B => 53,            // Esc
        0x20 => 49,            // Space
        0x21 => 116,           // Page Up
        0x22 => 121,           // Page Down
        0x23 => 119,           // End
        0x24 => 115,           // Home
        0x25 => 123,           // Left
        0x26 => 126,           // Up
        0x27 => 124,           // Right
        0x28 => 125,           // Down
        0x2E => 117,           // Delete
        0xBA => 41,            // ;
        0xBB => 24,            // =
        0xBC => 43,            // ,
        0xBD => 27,            // -
        0xBE => 47,            // .
        0xBF => 44,            // /
        0xC0 => 50,            // `
        0xDB => 33,            // [
        0xDC => 42,            // \
        0xDD => 30,            // ]
        0xDE => 39,            // '
        _ => -1
    };
}
