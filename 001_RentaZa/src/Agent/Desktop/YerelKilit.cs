using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using RentaZa.Agent.Interop;

namespace RentaZa.Agent.Desktop;

/// <summary>
/// Bilgisayarın başındakine karşı ekran karartma ve giriş dondurma (Windows). İkisi de tüm makineyi
/// etkiler: isteyen oturumlar sayılır, sonuncusu bırakınca kalkar. Karartma, yakalamaya girmeyen
/// (WDA_EXCLUDEFROMCAPTURE, Windows 10 2004 ve sonrası) ve tıklamayı geçiren siyah bir üst pencere;
/// dondurma BlockInput'tur (yönetici hakkı ister). İkisi tek bir iş parçacığında yaşar: pencerenin
/// mesajlarını o işler, BlockInput'u yalnız koyan iş parçacığı kaldırabilir ve giriş donukken yalnız
/// onun SendInput'u geçer; bu yüzden donukken konsolun girişi de oradan gönderilir.
/// </summary>
internal static class YerelKilit
{
    private static readonly object Kilit = new();
    private static readonly ConcurrentQueue<Action> Kuyruk = new();
    private static uint _tid;
    private static nint _pencere;
    private static int _karartan, _donduran;

    public static bool Donuk => Volatile.Read(ref _donduran) > 0;

    /// <summary>Karartmak isteyen oturumları bir artırır ya da azaltır; yapılamazsa nedeni.</summary>
    public static string? Karart(bool acik) => Calistir(() =>
    {
        if (!acik)
        {
            if (--_karartan == 0) Win32.DestroyWindow(_pencere);
            return null;
        }
        if (_karartan > 0)
        {
            _karartan++;
            return null;
        }
        // Daha eski Windows bu değeri WDA_MONITOR sayar: konsol da siyah görürdü.
        if (Environment.OSVersion.Version.Build < 19041) return "Windows 10 sürüm 2004 ya da sonrası gerekir";
        var p = Win32.CreateWindowEx(Win32.WsExTopmost | Win32.WsExTransparent | Win32.WsExToolWindow | Win32.WsExLayered | Win32.WsExNoActivate,
            "STATIC", null, Win32.WsPopup | Win32.SsBlackRect,
            Win32.GetSystemMetrics(Win32.SmXVirtual), Win32.GetSystemMetrics(Win32.SmYVirtual),
            Win32.GetSystemMetrics(Win32.SmCxVirtual), Win32.GetSystemMetrics(Win32.SmCyVirtual), 0, 0, 0, 0);
        if (p == 0) return $"karartma penceresi açılamadı (hata {Marshal.GetLastWin32Error()})";
        if (!Win32.SetWindowDisplayAffinity(p, Win32.WdaExcludeFromCapture))
        {
            var hata = Marshal.GetLastWin32Error();
            Win32.DestroyWindow(p);
            return $"pencere yakalamadan çıkarılamadı (hata {hata})";
        }
        Win32.SetLayeredWindowAttributes(p, 0, 255, Win32.LwaAlpha);
        Win32.ShowWindow(p, Win32.SwShowNa);
        (_pencere, _karartan) = (p, 1);
        return null;
    });

    /// <summary>Dondurmak isteyen oturumları bir artırır ya da azaltır; yapılamazsa nedeni.</summary>
    public static string? Dondur(bool acik) => Calistir(() =>
    {
        if (!acik)
        {
            if (_donduran == 1) Win32.BlockInput(false);
            Volatile.Write(ref _donduran, _donduran - 1);
            return null;
        }
        if (_donduran == 0 && !Win32.BlockInput(true))
        {
            var hata = Marshal.GetLastWin32Error();
            return hata == 5 ? "ajan yönetici olarak çalışmıyor" : $"BlockInput hatası {hata}";
        }
        Volatile.Write(ref _donduran, _donduran + 1);
        return null;
    });

    /// <summary>Giriş donukken SendInput bu iş parçacığından gider, değilse çağıranınkinden.</summary>
    public static void Gonder(Action gonder)
    {
        if (Donuk) Sirala(gonder);
        else gonder();
    }

    private static T Calistir<T>(Func<T> gorev)
    {
        var sonuc = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Sirala(() =>
        {
            try { sonuc.SetResult(gorev()); }
            catch (Exception e) { sonuc.SetException(e); }
        });
        return sonuc.Task.GetAwaiter().GetResult();
    }

    /// <summary>İşi kuyruğa koyar ve iş parçacığını uyandırır; iş parçacığı ilk işte kurulur.</summary>
    private static void Sirala(Action gorev)
    {
        lock (Kilit)
        {
            if (_tid == 0)
            {
                using var hazir = new ManualResetEventSlim();
                new Thread(() => Dongu(hazir)) { IsBackground = true, Name = "YerelKilit" }.Start();
                hazir.Wait();
            }
        }
        Kuyruk.Enqueue(gorev);
        Win32.PostThreadMessage(_tid, Win32.WmApp, 0, 0);
    }

    private static void Dongu(ManualResetEventSlim hazir)
    {
        // PeekMessage gives the thread its message queue, so PostThreadMessage reaches it.
        Win32.PeekMessage(out _, 0, 0, 0, 0);
        _tid = Win32.GetCurrentThreadId();
        hazir.Set();
        while (Win32.GetMessage(out var m, 0, 0, 0) > 0)
        {
            if (m.hwnd == 0 && m.message == Win32.WmApp)
                while (Kuyruk.TryDequeue(out var gorev)) gorev();
            else Win32.DispatchMessage(ref m);
        }
    }
}
