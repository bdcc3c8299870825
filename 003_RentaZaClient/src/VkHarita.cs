/*
 * Translates key names into Windows virtual-key codes and tells which of those codes must be sent
 * as extended keys. FromAd handles single letters and digits by their character code, then matches
 * longer names exactly against a fixed table that has several aliases per key. IsExtended takes
 * the resulting code, so the two lookups stay independent.
 */
namespace RentaZa.Client;

/// <summary>
/// Tuş adı → Windows Virtual-Key (VK) kodu tablosu.
/// </summary>
public static class VkHarita
{
    /// <summary>Tuş adından (ör. "D0", "NumPad0", "OemPlus") türetilen VK; tanınmazsa null.</summary>
    public static int? FromAd(string? ad)
    {
        if (string.IsNullOrEmpty(ad)) return null;
        // A one-character name is upper-cased and returned as its own character code, which for
        // A–Z and 0–9 equals the VK code: "q" becomes 'Q', which is 0x51, and "7" is 0x37. Any
        // other single character falls through to the table, which has no one-character names, so
        // it yields null.
        if (ad.Length == 1)
        {
            char ch = char.ToUpperInvariant(ad[0]);
            if (ch is >= 'A' and <= 'Z') return ch;
            if (ch is >= '0' and <= '9') return ch;
        }
        // Table matching is exact and case-sensitive, so "escape" or "f1" return null while
        // "Escape" and "F1" resolve; aliases such as "Prior" and "PageUp" share one code.
        return ad switch
        {
            "D0" => 0x30, "D1" => 0x31, "D2" => 0x32, "D3" => 0x33, "D4" => 0x34,
            "D5" => 0x35, "D6" => 0x36, "D7" => 0x37, "D8" => 0x38, "D9" => 0x39,
            "NumPad0" => 0x60, "NumPad1" => 0x61, "NumPad2" => 0x62, "NumPad3" => 0x63, "NumPad4" => 0x64,
            "NumPad5" => 0x65, "NumPad6" => 0x66, "NumPad7" => 0x67, "NumPad8" => 0x68, "NumPad9" => 0x69,
            "Multiply" => 0x6A, "Add" => 0x6B, "Subtract" => 0x6D, "Decimal" => 0x6E, "Divide" => 0x6F,
            "Escape" => 0x1B, "Tab" => 0x09, "CapsLock" => 0x14,
            "LeftShift" or "LeftShiftKey" or "Shift" => 0xA0, "RightShift" or "RightShiftKey" => 0xA1,
            "Control" or "LeftCtrl" or "LeftCtrlKey" => 0xA2, "RightCtrl" or "RightCtrlKey" => 0xA3,
            "LeftAlt" or "Alt" or "LeftAltKey" => 0xA4, "RightAlt" or "RightAltKey" => 0xA5,
            "LWin" or "Meta" => 0x5B, "RWin" => 0x5C, "Apps" => 0x5D,
            "Space" => 0x20, "Return" or "Enter" => 0x0D, "Backspace" or "Back" => 0x08,
            "Del" or "Delete" => 0x2E, "Ins" or "Insert" => 0x2D,
            "Home" => 0x24, "End" => 0x23, "Clear" => 0x0C,
            "Snapshot" or "Print" or "PrintScreen" => 0x2C, "Pause" => 0x13, "NumLock" => 0x90, "Scroll" => 0x91,
            "PageUp" or "Prior" => 0x21, "PageDown" or "Next" => 0x22,
            "Left" => 0x25, "Up" => 0x26, "Right" => 0x27, "Down" => 0x28,
            "F1" => 0x70, "F2" => 0x71, "F3" => 0x72, "F4" => 0x73, "F5" => 0x74, "F6" => 0x75,
            "F7" => 0x76, "F8" => 0x77, "F9" => 0x78, "F10" => 0x79, "F11" => 0x7A, "F12" => 0x7B,
            "OemSemicolon" or "Oem1" => 0xBA,
            "OemPlus" => 0xBB,
            "OemComma" => 0xBC,
            "OemMinus" => 0xBD,
            "OemPeriod" => 0xBE,
            "OemQuestion" or "Oem2" => 0xBF,
            "OemTilde" or "Oem3" => 0xC0,
            "Oem4" or "OemOpenBrackets" => 0xDB, // [
            "OemPipe" or "Oem5" => 0xDC, // \\
            "OemBackslash" or "Oem102" => 0xE2, // 102. tuş (ISO klavyede sol Shift ile Z arası)
            "Oem6" or "OemCloseBrackets" => 0xDD, // ]
            "OemQuotes" or "Oem7" => 0xDE, // '
            _ => null,
        };
    }

    /// <summary>VK, Windows'ta genişletilmiş (extended) tuş olarak gönderilmesi gereken tuşlardan biri mi.</summary>
    public static bool IsExtended(int vk)
    {
        // The set covers navigation keys, Insert, Delete, PrintScreen, the Windows and menu keys,
        // numpad divide, NumLock and the right-hand Ctrl and Alt; left Ctrl and Alt (0xA2, 0xA4)
        // and the numpad digits are not in it.
        return vk is 0x21 or 0x22 or 0x23 or 0x24 or 0x25 or 0x26 or 0x27 or 0x28 or // oku–sayfa
            0x2C or 0x2D or 0x2E or // ins del
            0x5B or 0x5C or 0x5D or // win
            0x6F or 0x90 or // numdiv numlock
            0xA3 or 0xA5; // rctrl ralt
    }
}
