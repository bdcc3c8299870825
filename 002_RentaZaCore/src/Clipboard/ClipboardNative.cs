/*
 * Declares the Win32 and OLE entry points used for clipboard access, message-only windows, timers
 * and message loops, and adds helpers built on them. A right-click guard deadline lives in a named
 * 8-byte memory map, so one process can set it and another can test it. MenuAcikMi reports true
 * while that deadline is pending or while any menu window can be seen. The other helpers retry
 * opening the clipboard, copy HGLOBAL blocks to and from byte arrays, and build a CF_HDROP block
 * from file paths.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Threading;

namespace RentaZa.Core.Clipboard
{
    /// <summary>Win32 pano, pencere ve menü algılama çağrıları.</summary>
    internal static class ClipboardNative
    {
        /// <summary>
        /// Standard clipboard format ids: ANSI text, UTF-16 text, device-independent bitmap and
        /// dropped-file list.
        /// </summary>
        public const uint CF_TEXT = 1;
        public const uint CF_UNICODETEXT = 13;
        public const uint CF_DIB = 8;
        public const uint CF_HDROP = 15;
        /// <summary>
        /// WM_CLIPBOARDUPDATE is the message a window registered through AddClipboardFormatListener
        /// receives when the clipboard changes.
        /// </summary>
        public const int WM_CLIPBOARDUPDATE = 0x031D;
        public const int WM_TIMER = 0x0113;
        /// <summary>
        /// 0x8029 lies in the application range that starts at WM_APP (0x8000), so it cannot clash
        /// with system messages.
        /// </summary>
        public const int WM_APP_RUN = 0x8029;
        public const int WM_DESTROY = 2;
        /// <summary>
        /// Memory handed to SetClipboardData must be moveable, which is why AllocHGlobal allocates
        /// with this flag.
        /// </summary>
        public const uint GMEM_MOVEABLE = 2;
        public const uint GUI_INMENUMODE = 4;
        public const uint GUI_POPUPMENUMODE = 16;
        public const uint GW_ENABLEDPOPUP = 6;

        /// <summary>
        /// Passed as the parent to CreateWindowEx to make a message-only window, which receives
        /// messages but is never shown.
        /// </summary>
        public static readonly nint HWND_MESSAGE = -3;

        // Sağ tık menüsü koruması süreçler arası paylaşılan bir bellek eşlemesinde tutulur.
        private const string KorumaMapAdi = "Local\\RentaZaMenuKoruma";
        /// <summary>
        /// Guards lazy creation of the map and every read and write through the accessor across
        /// threads of this process.
        /// </summary>
        private static readonly object _korumaLock = new object();
        /// <summary>
        /// Once created, both stay open for the life of the process; an open handle is what keeps
        /// the named mapping alive for other processes.
        /// </summary>
        private static MemoryMappedFile? _korumaMmf;
        private static MemoryMappedViewAccessor? _korumaAcc;

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool AddClipboardFormatListener(nint hwnd);
        [DllImport("user32.dll")]
        public static extern bool RemoveClipboardFormatListener(nint hwnd);
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool OpenClipboard(nint hWndNewOwner);
        [DllImport("user32.dll")]
        public static extern bool CloseClipboard();
        [DllImport("user32.dll")]
        public static extern bool EmptyClipboard();
        [DllImport("user32.dll")]
        public static extern nint GetClipboardData(uint uFormat);
        [DllImport("user32.dll", SetLastError = true)]
        public static extern nint SetClipboardData(uint uFormat, nint hMem);
        [DllImport("user32.dll")]
        public static extern bool IsClipboardFormatAvailable(uint format);
        [DllImport("user32.dll")]
        public static extern uint GetClipboardSequenceNumber();
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern uint RegisterClipboardFormat(string lpszFormat);
        [DllImport("user32.dll")]
        public static extern nuint SetTimer(nint hWnd, nuint nIDEvent, uint uElapse, nint lpTimerFunc);
        [DllImport("user32.dll")]
        public static extern bool KillTimer(nint hWnd, nuint uIDEvent);
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern nint GlobalAlloc(uint uFlags, nuint dwBytes);
        [DllImport("kernel32.dll")]
        public static extern nint GlobalLock(nint hMem);
        [DllImport("kernel32.dll")]
        public static extern bool GlobalUnlock(nint hMem);
        [DllImport("kernel32.dll")]
        public static extern nuint GlobalSize(nint hMem);
        [DllImport("kernel32.dll")]
        public static extern nint GlobalFree(nint hMem);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern uint DragQueryFile(nint hDrop, uint iFile, char[]? lpszFile, uint cch);
        [DllImport("ole32.dll")]
        public static extern int OleInitialize(nint pvReserved);
        [DllImport("ole32.dll")]
        public static extern int OleSetClipboard(IDataObject? pDataObj);
        [DllImport("ole32.dll")]
        public static extern int OleIsCurrentClipboard(IDataObject pDataObj);
        [DllImport("shell32.dll")]
        public static extern int SHCreateStdEnumFmtEtc(uint cfmt, FORMATETC[] afmt, out IEnumFORMATETC ppenumFormatEtc);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern ushort RegisterClassEx(ref WNDCLASSEXW lpwcx);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern nint CreateWindowEx(uint dwExStyle, string lpClassName, string lpWindowName, uint dwStyle,
            int x, int y, int nWidth, int nHeight, nint hWndParent, nint hMenu, nint hInstance, nint lpParam);
        [DllImport("user32.dll")]
        public static extern bool DestroyWindow(nint hWnd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern nint DefWindowProc(nint hWnd, uint msg, nint wParam, nint lParam);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetMessage(out MSG lpMsg, nint hWnd, uint wMsgFilterMin, uint wMsgFilterMax);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern bool PeekMessage(out MSG lpMsg, nint hWnd, uint wMsgFilterMin, uint wMsgFilterMax, uint wRemoveMsg);
        [DllImport("ole32.dll")]
        public static extern void OleUninitialize();
        [DllImport("user32.dll")]
        public static extern bool TranslateMessage(ref MSG lpMsg);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern nint DispatchMessage(ref MSG lpMsg);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern bool PostMessage(nint hWnd, uint msg, nint wParam, nint lParam);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern nint FindWindow(string? lpClassName, string? lpWindowName);
        [DllImport("user32.dll")]
        public static extern bool GetGUIThreadInfo(uint idThread, ref GUITHREADINFO info);
        [DllImport("user32.dll")]
        public static extern nint GetForegroundWindow();
        [DllImport("user32.dll")]
        public static extern nint GetWindow(nint hWnd, uint uCmd);
        [DllImport("user32.dll")]
        public static extern bool IsWindowVisible(nint hWnd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetClassName(nint hWnd, StringBuilder lpClassName, int nMaxCount);
        [DllImport("user32.dll")]
        public static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, nint lParam);
        [DllImport("user32.dll")]
        public static extern void PostQuitMessage(int nExitCode);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern nint GetModuleHandle(string? lpModuleName);

        /// <summary>Sağ tık koruma süresini (en az 400 ms) paylaşılan belleğe yazar.</summary>
        public static void SagTikKorumaYaz(int ms = 1200)
        {
            try
            {
                lock (_korumaLock)
                {
                    if (_korumaMmf == null)
                    {
                        // CreateOrOpen joins an existing map of the same name or creates a new
                        // 8-byte map filled with zeros.
                        _korumaMmf = MemoryMappedFile.CreateOrOpen(KorumaMapAdi, 8);
                        _korumaAcc = _korumaMmf.CreateViewAccessor(0, 8);
                    }
                    // Stores an absolute deadline in TickCount64 milliseconds, which count from
                    // system start and so can be compared across processes; for example ms = 100
                    // is raised to 400, making the deadline now + 400.
                    _korumaAcc!.Write(0, Environment.TickCount64 + Math.Max(400, ms));
                }
            }
            catch { }
        }

        /// <summary>Paylaşılan bellekteki koruma süresi henüz dolmadıysa true.</summary>
        public static bool SagTikKorumaAktif()
        {
            try
            {
                lock (_korumaLock)
                {
                    if (_korumaAcc == null)
                    {
                        // If no process has created the map yet, OpenExisting throws and the catch
                        // returns false; once opened, the accessor is cached and later calls skip
                        // this step.
                        _korumaMmf = MemoryMappedFile.OpenExisting(KorumaMapAdi);
                        _korumaAcc = _korumaMmf.CreateViewAccessor(0, 8);
                    }
                    // A zero-filled map reads as deadline 0, which is already past, so a freshly
                    // created map reports no guard.
                    return Environment.TickCount64 < _korumaAcc.ReadInt64(0);
                }
            }
            catch { return false; }
        }

        // "#32768" menü pencerelerinin sistem sınıfıdır.
        private static bool SinifMenuMi(nint h)
        {
            if (h == IntPtr.Zero) return false;
            var sb = new StringBuilder(64);
            // GetClassName returns the number of characters copied, so zero or less means the call
            // failed or the window is gone.
            if (GetClassName(h, sb, sb.Capacity) <= 0) return false;
            return sb.ToString() == "#32768";
        }

        /// <summary>Herhangi bir açık (görünür) menü penceresi varsa true.</summary>
        public static bool MenuPenceresiAcikMi()
        {
            // cbSize must be set before the call or GetGUIThreadInfo fails; thread id 0 asks for
            // the foreground thread.
            var info = new GUITHREADINFO { cbSize = Marshal.SizeOf<GUITHREADINFO>() };
            if (GetGUIThreadInfo(0, ref info))
            {
                // The checks run from cheapest to costliest and stop at the first hit: the
                // thread's menu flags or menu owner, then the foreground window and its enabled
                // popup, then a top-level #32768 window, then a full window enumeration.
                if ((info.flags & (GUI_INMENUMODE | GUI_POPUPMENUMODE)) != 0 || info.hwndMenuOwner != IntPtr.Zero)
                    return true;
            }

            nint on = GetForegroundWindow();
            if (on != IntPtr.Zero)
            {
                if (SinifMenuMi(on)) return true;
                nint popup = GetWindow(on, GW_ENABLEDPOPUP);
                if (popup != IntPtr.Zero && popup != on && IsWindowVisible(popup) && SinifMenuMi(popup))
                    return true;
            }

            // FindWindow returns only the first matching window, and that one may be hidden, so
            // the enumeration below still runs when it is not visible.
            nint menu = FindWindow("#32768", null);
            if (menu != IntPtr.Zero && IsWindowVisible(menu)) return true;

            bool bulundu = false;
            // Returning false from the callback stops EnumWindows at the first visible menu
            // window.
            EnumWindows((h, _) =>
            {
                if (!IsWindowVisible(h) || !SinifMenuMi(h)) return true;
                bulundu = true;
                return false;
            }, 0);
            return bulundu;
        }

        /// <summary>
        /// Stays true for the whole shared guard period, even after the menu has closed.
        /// </summary>
        public static bool MenuAcikMi() => SagTikKorumaAktif() || MenuPenceresiAcikMi();

        /// <summary>
        /// Another process may be holding the clipboard open; with the defaults this thread sleeps
        /// up to 8 × 40 = 320 ms before giving up with false. After a true result the caller must
        /// call CloseClipboard.
        /// </summary>
        public static bool TryOpenClipboard(nint hwnd, int attempts = 8, int delayMs = 40)
        {
            for (int i = 0; i < attempts; i++)
            {
                if (OpenClipboard(hwnd)) return true;
                Thread.Sleep(delayMs);
            }
            return false;
        }

        public static byte[]? ReadHGlobal(nint hMem)
        {
            // Returns null when the handle cannot be locked; the finally block releases the lock
            // even if the copy throws.
            nint p = GlobalLock(hMem);
            if (p == IntPtr.Zero) return null;
            try
            {
                // GlobalSize may report more than was originally requested, so the array can carry
                // trailing bytes past the stored data; checked makes a block larger than
                // int.MaxValue throw instead of wrapping.
                int boyut = checked((int)GlobalSize(hMem));
                byte[] veri = new byte[boyut];
                Marshal.Copy(p, veri, 0, boyut);
                return veri;
            }
            finally { GlobalUnlock(hMem); }
        }

        public static nint AllocHGlobal(byte[] data)
        {
            // On success the handle comes back unlocked and belongs to the caller, who hands it to
            // SetClipboardData or frees it; on any failure IntPtr.Zero is returned and nothing
            // stays allocated.
            nint h = GlobalAlloc(GMEM_MOVEABLE, (nuint)data.Length);
            if (h == IntPtr.Zero) return IntPtr.Zero;
            nint p = GlobalLock(h);
            if (p == IntPtr.Zero)
            {
                GlobalFree(h);
                return IntPtr.Zero;
            }
            Marshal.Copy(data, 0, p, data.Length);
            GlobalUnlock(h);
            return h;
        }

        /// <summary>DROPFILES başlığı + çift null ile biten UTF-16 yol listesi.</summary>
        public static nint BuildHDrop(IReadOnlyList<string> paths)
        {
            // Counts UTF-16 units: each path plus its null, plus one for the final list
            // terminator. For C:\a and D:\bc this gives 1 + 5 + 6 = 12, so the buffer is 20 + 24 =
            // 44 bytes.
            int karakter = 1;
            foreach (string p in paths) karakter += p.Length + 1;

            // The first 20 bytes form the DROPFILES header: pFiles at 0, the point and the fNC
            // flag left zero, and fWide at 16.
            byte[] buf = new byte[20 + karakter * 2];
            BinaryPrimitives.WriteInt32LittleEndian(buf, 20);            // pFiles
            BinaryPrimitives.WriteInt32LittleEndian(buf.AsSpan(16), 1);  // fWide
            int pos = 20;
            foreach (string p in paths)
            {
                byte[] b = Encoding.Unicode.GetBytes(p);
                b.CopyTo(buf.AsSpan(pos));
                // Skipping 2 bytes leaves the zero-initialized null after each path, and the
                // buffer's last two bytes stay zero as the list terminator.
                pos += b.Length + 2;
            }
            return AllocHGlobal(buf);
        }

        public delegate bool EnumWindowsProc(nint hWnd, nint lParam);

        /// <summary>
        /// Field order and sizes follow the Win32 GUITHREADINFO layout, with the caret RECT
        /// flattened into four ints.
        /// </summary>
        public struct GUITHREADINFO
        {
            public int cbSize;
            public uint flags;
            public nint hwndActive;
            public nint hwndFocus;
            public nint hwndCapture;
            public nint hwndMenuOwner;
            public nint hwndMoveSize;
            public nint hwndCaret;
            public int caretLeft;
            public int caretTop;
            public int caretRight;
            public int caretBottom;
        }

        /// <summary>
        /// Mirrors the Win32 MSG struct; its POINT is split into ptX and ptY, which keeps the same
        /// sequential layout.
        /// </summary>
        public struct MSG
        {
            public nint hwnd;
            public uint message;
            public nint wParam;
            public nint lParam;
            public uint time;
            public int ptX;
            public int ptY;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WNDCLASSEXW
        {
            public uint cbSize;
            public uint style;
            /// <summary>
            /// Marshaled as a native function pointer; the delegate must stay referenced for as
            /// long as the class is registered, or the garbage collector may free it while Windows
            /// still calls it.
            /// </summary>
            public WndProc lpfnWndProc;
            public int cbClsExtra;
            public int cbWndExtra;
            public nint hInstance;
            public nint hIcon;
            public nint hCursor;
            public nint hbrBackground;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string? lpszMenuName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpszClassName;
            public nint hIconSm;
        }

        public delegate nint WndProc(nint hWnd, uint msg, nint wParam, nint lParam);
    }
}
