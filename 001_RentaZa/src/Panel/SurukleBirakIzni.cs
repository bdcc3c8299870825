using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace RentaZa.Panel;

/// <summary>
/// Yönetici olarak çalışan (yükseltilmiş) pencereye daha düşük bütünlük düzeyindeki Gezgin'den dosya
/// bırakılabilsin diye, bırakmanın kullandığı iletileri UIPI süzgecinden geçirir. Süzgeç pencere
/// tutamacına göre çalışır; tutamaç henüz yoksa pencere oluşturulunca uygulanır.
/// </summary>
public static class SurukleBirakIzni
{
    private const uint WM_DROPFILES = 0x0233;
    private const uint WM_COPYDATA = 0x004A;
    private const uint WM_COPYGLOBALDATA = 0x0049;
    private const uint MSGFLT_ALLOW = 1;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool ChangeWindowMessageFilterEx(IntPtr hwnd, uint message, uint action, IntPtr changeFilterStruct);

    public static void Bagla(Window pencere)
    {
        var tutamac = new WindowInteropHelper(pencere).Handle;
        if (tutamac != IntPtr.Zero) { Izinver(tutamac); return; }
        pencere.SourceInitialized += (_, _) => Izinver(new WindowInteropHelper(pencere).Handle);
    }

    private static void Izinver(IntPtr tutamac)
    {
        // Windows dışında ya da eski sürümlerde işlev yoktur; sürükle-bırak o zaman yalnız aynı düzeyde çalışır.
        try
        {
            foreach (var ileti in new[] { WM_DROPFILES, WM_COPYDATA, WM_COPYGLOBALDATA })
                ChangeWindowMessageFilterEx(tutamac, ileti, MSGFLT_ALLOW, IntPtr.Zero);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
    }
}
