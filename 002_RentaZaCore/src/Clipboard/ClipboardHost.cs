/*
 * Keeps the Windows clipboard in step with a remote peer, using a dedicated STA thread that owns a
 * hidden message-only window. Local changes are detected by clipboard-update notifications and by
 * a one-second sequence-number poll. They are read as file paths, Unicode text or a DIB, and
 * matches for content this host just wrote are dropped before the rest reach subscribers through
 * Captured; file lists are expanded on the thread pool. Incoming content goes through Apply, which
 * writes text or images, installs a virtual OLE data object, or downloads files into a temp folder
 * and then publishes a real HDROP. Clipboard work from other threads is queued with Post and
 * drained on WM_APP_RUN, and writes that find the clipboard busy are retried by timer.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using RentaZa.Core;
using RentaZa.Core.Protocol;
using static RentaZa.Core.Clipboard.ClipboardNative;

namespace RentaZa.Core.Clipboard;

/// <summary>
/// Clipboard synchronization worker. Runs a Single-Threaded Apartment (STA) message pump
/// to interact with Windows native clipboard APIs (OLE/System clipboard).
/// Monitors local clipboard changes, captures text, images, or file drops,
/// and writes incoming synchronized content.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ClipboardHost : IDisposable
{
    /// <summary>
    /// Standard clipboard format ids. Reads check them in the order HDROP, Unicode text, DIB;
    /// CF_TEXT is only written, as an ANSI companion to Unicode text.
    /// </summary>
    private const uint CF_TEXT = 1;
    private const uint CF_DIB = 8;
    private const uint CF_UNICODETEXT = 13;
    private const uint CF_HDROP = 15;

    /// <summary>
    /// Window messages handled by WndProcImpl; WM_APP_RUN is a private message that tells it to
    /// drain _actions.
    /// </summary>
    private const uint WM_DESTROY = 0x0002;
    private const uint WM_TIMER = 0x0113;
    private const uint WM_CLIPBOARDUPDATE = 0x031D;
    private const uint WM_APP_RUN = 0x8029; // WM_APP + 0x29

    /// <summary>
    /// _ready is set once Run finishes setup, whether it succeeded or not, so the constructor can
    /// return with _hwnd either valid or still zero.
    /// </summary>
    private readonly Thread _thread;
    private readonly ManualResetEventSlim _ready = new(false);
    /// <summary>
    /// Work queued from any thread by Post and run in FIFO order on the STA thread, because
    /// clipboard and OLE calls here are made from the thread that owns _hwnd.
    /// </summary>
    private readonly ConcurrentQueue<Action> _actions = new();
    private readonly bool _materializeFiles;
    private IntPtr _hwnd;
    /// <summary>
    /// Together with _lastWrittenText and _lastWrittenImageHash this forms the echo filter: after a
    /// write, a local capture equal to what was written is dropped for a short time.
    /// </summary>
    private long _suppressUntilTick;
    private string? _lastWrittenText;
    private ulong _lastWrittenImageHash;
    /// <summary>
    /// The virtual data object last installed with OleSetClipboard; it is cleared whenever other
    /// content is written, and Dispose uses it to give up clipboard ownership.
    /// </summary>
    private VirtualFileDataObject? _currentVirtual;
    /// <summary>
    /// Held in a field so the delegate handed to RegisterClassEx stays reachable for the window's
    /// lifetime; otherwise the GC could collect it while native code still calls it.
    /// </summary>
    private ClipboardNative.WndProc? _wndProc;
    private volatile bool _disposed;

    // Root folder under which downloaded clipboard files are staged.
    private readonly string _tempBase;

    /// <summary>
    /// Cancels the materialization in progress; each new StartMaterialize cancels the previous one
    /// before creating its own source.
    /// </summary>
    private CancellationTokenSource? _matCts;
    /// <summary>
    /// Static so every materialize folder in the process gets a unique "pid-counter" name, the
    /// format TryCleanTempBase later parses.
    /// </summary>
    private static int _matCounter;

    /// <param name="materializeFiles">True only for the interactive per-user agent (see ClipboardPump).</param>
    public ClipboardHost(bool materializeFiles = false)
    {
        // The materialize root is computed even when materializeFiles is false, because
        // KendiGeciciYolu compares captured paths against it to recognise this host's own pastes.
        _materializeFiles = materializeFiles;
        _tempBase = MateryalizeKoku();
        if (materializeFiles)
        {
            // Removes folders left by processes that are no longer running before this instance
            // starts adding its own.
            TryCleanTempBase();
            // ProgramData is ACL-locked against ordinary users; the materialize root holds only our own
            // pid-named subdirectories, so it is opened for reading to the Users group.
            if (_tempBase.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), StringComparison.OrdinalIgnoreCase))
                KullaniciOkumasinaAc(_tempBase);
            else
                Directory.CreateDirectory(_tempBase); // user-Temp fallback: their own folder
        }
        // The apartment must be set to STA before Start for OleInitialize and OleSetClipboard to
        // work; IsBackground keeps this thread from holding the process open.
        _thread = new Thread(Run) { IsBackground = true, Name = "RentaZaClipboard" };
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        // Waits at most 3 seconds; if setup failed or was slow, _hwnd is still zero and Post,
        // OkuSimdiAsync and Apply complete without touching the clipboard.
        _ready.Wait(3000);
    }

    /// <summary>True when this process runs as SYSTEM or as an administrator.</summary>
    public static bool YuksekButunluk
    {
        // SYSTEM returns true without a role check; any failure while querying the identity gives
        // false.
        get
        {
            try
            {
                using var id = System.Security.Principal.WindowsIdentity.GetCurrent();
                if (id.IsSystem) return true;
                return new System.Security.Principal.WindowsPrincipal(id)
                    .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }
    }

    /// <summary>
    /// Only a SYSTEM process chooses a different root: the session user's profile Temp when it can
    /// be resolved, else ProgramData\RentaZa\Pano. Any other identity, and any exception, uses the
    /// process temp path plus RentaZaPano.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string MateryalizeKoku()
    {
        try
        {
            using var id = System.Security.Principal.WindowsIdentity.GetCurrent();
            if (id.IsSystem)
            {
                // SYSTEM: prefer the interactive user's own %TEMP%, otherwise fall back to ProgramData.
                string? userTemp = OturumKullanicisininTemp();
                if (userTemp != null)
                    return Path.Combine(userTemp, "RentaZaPano");
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RentaZa", "Pano");
            }
        }
        catch { }
        return Path.Combine(Path.GetTempPath(), "RentaZaPano");
    }

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);
    [DllImport("userenv.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetUserProfileDirectory(IntPtr token, System.Text.StringBuilder path, ref uint size);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr h);

    /// <summary>
    /// Finds the Temp folder of the user logged into this process's session. Session 0, a failed
    /// token query, an empty or missing profile path, or any exception all return null, so the
    /// caller falls back to ProgramData.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string? OturumKullanicisininTemp()
    {
        IntPtr token = IntPtr.Zero;
        try
        {
            uint session = (uint)System.Diagnostics.Process.GetCurrentProcess().SessionId;
            if (session == 0 || !WTSQueryUserToken(session, out token) || token == IntPtr.Zero)
                return null;
            // The first call passes no buffer and only reports the required length in characters
            // into size; the second call fills a buffer of that length.
            uint size = 0;
            GetUserProfileDirectory(token, null!, ref size);
            if (size == 0) return null;
            var sb = new System.Text.StringBuilder((int)size);
            if (!GetUserProfileDirectory(token, sb, ref size)) return null;
            string profile = sb.ToString();
            if (string.IsNullOrWhiteSpace(profile) || !Directory.Exists(profile)) return null;
            // Builds AppData\Local\Temp under the profile and creates it if it does not exist yet.
            string temp = Path.Combine(profile, "AppData", "Local", "Temp");
            Directory.CreateDirectory(temp);
            ClipboardSync.L("pano: materyalize kökü kullanıcı Temp'i (" + temp + ").");
            return temp;
        }
        catch (Exception ex)
        {
            ClipboardSync.L("pano: kullanıcı Temp'i bulunamadı (" + ex.Message.Split('\n')[0] + ") → ProgramData kullanılacak.");
            return null;
        }
        finally
        {
            // The token handle is closed on every path, including the early returns and the
            // exception branch.
            if (token != IntPtr.Zero) CloseHandle(token);
        }
    }

    /// <summary>
    /// Adds an inheritable allow rule for BUILTIN\Users (read, execute, list, synchronize), so
    /// folders and files created under dir later inherit read access. A failure is logged and the
    /// folder keeps its existing ACL.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void KullaniciOkumasinaAc(string dir)
    {
        try
        {
            var di = Directory.CreateDirectory(dir);
            var sec = di.GetAccessControl();
            var users = new System.Security.Principal.SecurityIdentifier(
                System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null); // S-1-5-32-545
            sec.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(users,
                System.Security.AccessControl.FileSystemRights.ReadAndExecute
                    | System.Security.AccessControl.FileSystemRights.ListDirectory
                    | System.Security.AccessControl.FileSystemRights.Synchronize,
                System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                System.Security.AccessControl.PropagationFlags.None,
                System.Security.AccessControl.AccessControlType.Allow));
            di.SetAccessControl(sec);
        }
        catch (Exception ex)
        {
            ClipboardSync.L("pano: materyalize klasörü izinleri verilemedi (" + dir + "): " + ex.Message.Split('\n')[0]);
        }
    }

    // ------------------------------------------------------------- senkron alma

    /// <summary>Starts the shared right-click guard for <paramref name="ms"/> milliseconds.</summary>
    public static void SagTikKorumaBaslat(int ms = 10000) => ClipboardNative.SagTikKorumaYaz(ms);
    public static bool SagTikKorumaAktif() => ClipboardNative.SagTikKorumaAktif();

    /// <summary>
    /// Raised on the STA thread for text and image captures, but on a thread-pool thread for
    /// expanded file lists, so handlers cannot rely on a particular thread.
    /// </summary>
    public event Action<ClipboardCapture>? Captured;

    /// <summary>Şu anki pano sıra numarası.</summary>
    public static uint SimdikiSiraNo() => GetClipboardSequenceNumber();

    /// <summary>
    /// Ertelenen yazının bitmesini bekler (en fazla <paramref name="maxMs"/>).</summary>
    public bool BekleBekleyenYaz(int maxMs = 120)
    {
        // Takes the task of the most recent text or image Apply; returns true at once if it is
        // done, otherwise waits up to maxMs and reports whether it finished. File Applies never
        // replace this task.
        Task son = _sonYazimGorevi;
        if (son.IsCompleted) return true;
        try { return son.Wait(maxMs); } catch { return false; }
    }

    // ------------------------------------------------------------- STA thread

    private uint _suppressSeq = uint.MaxValue;

    /// <summary>
    /// Guards _tempRoots, which the materialize worker adds to from the pool and Dispose drains.
    /// </summary>
    private readonly object _tempLock = new();
    /// <summary>
    /// Folders whose files were published as an HDROP. They are deleted only in Dispose, while
    /// folders from failed runs are removed at once by Vazgec.
    /// </summary>
    private readonly List<string> _tempRoots = new();

    /// <summary>Son <see cref="Apply"/>'in yazma görevi.</summary>
    private volatile Task _sonYazimGorevi = Task.CompletedTask;
    /// <summary>
    /// Sequence number of the last state ReadAndRaise fully handled; uint.MaxValue means none yet.
    /// Comparing against it keeps one state from being read twice.
    /// </summary>
    private uint _sonOkunanSira = uint.MaxValue;

    /// <summary>
    /// Setup runs in order: OLE init, window class, message-only window, update listener, poll
    /// timer. An early return from any step still sets _ready through finally, skips the message
    /// loop and leaves the thread ending with _hwnd zero or unusable.
    /// </summary>
    private void Run()
    {
        try
        {
            // Enables OLE clipboard services on this STA thread (required for virtual data objects).
            OleInitialize(IntPtr.Zero);
            _wndProc = WndProcImpl;
            var wc = new WNDCLASSEXW
            {
                cbSize = (uint)Marshal.SizeOf<WNDCLASSEXW>(),
                lpfnWndProc = _wndProc,
                hInstance = GetModuleHandle(null),
                // Unique class name per instance, so two hosts in the same process don't collide on registration.
                lpszClassName = "RentaZaClip_" + Environment.CurrentManagedThreadId,
            };
            if (RegisterClassEx(ref wc) == 0)
            {
                _ready.Set();
                return;
            }

            // Message-only window.
            _hwnd = CreateWindowEx(0, wc.lpszClassName, "RentaZaClipboard", 0, 0, 0, 0, 0, HWND_MESSAGE, IntPtr.Zero, wc.hInstance, IntPtr.Zero);
            if (_hwnd == IntPtr.Zero)
            {
                _ready.Set();
                return;
            }

            // Bildirim dinleyicisi + her 1 sn'de bir sıra numarası yoklaması (bildirim gelmezse yedek).
            if (!AddClipboardFormatListener(_hwnd))
                ClipboardSync.L("pano: AddClipboardFormatListener BAŞARISIZ (Win32 " +
                    System.Runtime.InteropServices.Marshal.GetLastWin32Error() + ") — yoklama yedeği devrede.");
            else
                ClipboardSync.L("pano: bildirim dinleyicisi + 1 sn sıra no yoklama yedeği hazır.");
            // The 1-second poll timer is started even when the listener was registered, so a
            // change whose notification never arrives is still picked up.
            SetTimer(_hwnd, YoklamaTimer, 1_000, IntPtr.Zero);
            // Seeds _sonSira so the first poll doesn't log the existing content as a missed
            // notification; that poll still reads it once, because _sonOkunanSira starts at
            // uint.MaxValue.
            _sonSira = GetClipboardSequenceNumber();
        }
        finally
        {
            _ready.Set();
        }

        // GetMessage returns 0 after WM_QUIT (posted on WM_DESTROY) and -1 on error, and either
        // value ends the loop and the thread.
        while (GetMessage(out MSG m, IntPtr.Zero, 0, 0) > 0)
        {
            TranslateMessage(ref m);
            DispatchMessage(ref m);
        }
    }

    /// <summary>
    /// Runs only on the STA thread, so the timer ids and counters it changes need no locking.
    /// </summary>
    private nint WndProcImpl(nint hWnd, uint msg, nint wParam, nint lParam)
    {
        switch (msg)
        {
            // A notification does not read immediately: it records the sequence number, resets the
            // retry state and starts a 25 ms debounce; a burst of updates keeps restarting the
            // same timer id.
            case WM_CLIPBOARDUPDATE:
                _okumaIkinciTur = false;
                _bosOkumaDeneme = 0;
                _bildirimSira = GetClipboardSequenceNumber();
                SetTimer(hWnd, OkumaTimer, 25, IntPtr.Zero);
                return 0;
            case WM_TIMER:
                // When the debounce fires and the sequence has moved since the notification, it
                // waits one more 25 ms round, and only once. For example, notified at 40 but
                // seeing 42 at the timer, it reschedules and then reads whatever is present 25 ms
                // later.
                if ((nuint)wParam == OkumaTimer)
                {
                    KillTimer(hWnd, OkumaTimer);
                    uint sira = GetClipboardSequenceNumber();
                    if (!_okumaIkinciTur && sira != 0 && sira != _bildirimSira)
                    {
                        // Sıra beklerken yine değişti: bir tur daha bekle.
                        _okumaIkinciTur = true;
                        _bildirimSira = sira;
                        SetTimer(hWnd, OkumaTimer, 25, IntPtr.Zero);
                        return 0;
                    }
                    _sonSira = sira;
                    // Read exceptions are swallowed so an unexpected clipboard state cannot stop
                    // the message pump.
                    try { ReadAndRaise(); } catch { }
                    return 0;
                }
                if ((nuint)wParam == YazTimer)
                {
                    KillTimer(hWnd, YazTimer);
                    try { DeneBekleyenYaz(); } catch { }
                    return 0;
                }
                // The poll reads only when the sequence is non-zero, not already handled and not
                // this host's own write; the one-time log fires only when the sequence also
                // differs from _sonSira, meaning no notification had reported it.
                if ((nuint)wParam == YoklamaTimer)
                {
                    uint sira = GetClipboardSequenceNumber();
                    if (sira != 0 && sira != _sonOkunanSira && sira != _suppressSeq)
                    {
                        bool yeni = sira != _sonSira;
                        _sonSira = sira;
                        if (yeni && !_yoklamaBildirildi)
                        {
                            _yoklamaBildirildi = true;
                            ClipboardSync.L("pano: değişiklik YOKLAMAYLA yakalandı (bildirim gelmiyor) — bu makinede kopyalananlar yine de karşıya gidecek.");
                        }
                        try { ReadAndRaise(); } catch { }
                    }
                    return 0;
                }
                break;
            // Drains every queued action, each in its own try so one failing action does not
            // discard the ones behind it.
            case WM_APP_RUN:
                while (_actions.TryDequeue(out Action? a))
                {
                    try { a(); } catch { }
                }
                return 0;
            // Posting quit ends the GetMessage loop in Run; the DestroyWindow queued by Dispose
            // leads here.
            case WM_DESTROY:
                PostQuitMessage(0);
                return 0;
        }
        return DefWindowProc(hWnd, msg, wParam, lParam);
    }

    /// <summary>
    /// Timer ids on _hwnd: read debounce and retry, the 1-second poll, and write retry. Calling
    /// SetTimer again with an id replaces the pending timer instead of adding a second one.
    /// </summary>
    private const nuint OkumaTimer = 1;
    private const nuint YoklamaTimer = 2;
    private const nuint YazTimer = 3;

    /// <summary>
    /// The single pending write: its action, completion callback, whether it is an OLE write, and
    /// the retry count shared by menu deferrals and failures.
    /// </summary>
    private Action? _bekleyenYaz;
    private Action? _bekleyenTamam;
    private bool _bekleyenOle;
    private int _yazDeneme;

    /// <summary>
    /// Debounce state for WM_CLIPBOARDUPDATE: whether the extra wait round was already used, and
    /// the sequence number seen when the notification arrived.
    /// </summary>
    private bool _okumaIkinciTur;
    private uint _bildirimSira;

    /// <summary>Son görülen pano sıra numarası.</summary>
    private uint _sonSira;

    /// <summary>Yoklamayla yakalama bir kez loglanır.</summary>
    private bool _yoklamaBildirildi;

    /// <summary>Her pano okumasında artan nesil — arka plan taraması bitince pano değiştiyse eski liste atılır.</summary>
    private int _okumaNesli;
    /// <summary>
    /// Makes the menu-guard deferral log only once per streak; it is reset when a read goes ahead.
    /// </summary>
    private bool _menuKorumaLog;

    /// <summary>Boş okunan panoda yeniden deneme sayacı.</summary>
    private int _bosOkumaDeneme;

    /// <summary>Menü açıkken okuma erteleme sayacı.</summary>
    private int _okumaErtelemeSayisi;
    /// <summary>
    /// Counts OpenClipboard failures in ReadAndRaise; after 10 retries it resets and the state is
    /// left until the next change or poll.
    /// </summary>
    private int _okumaAcmaDeneme;

    /// <summary>Materyalize edilen içeriğin kimliği.</summary>
    private volatile string? _matClipId;

    /// <summary>
    /// Dropped after Dispose or when setup failed; otherwise the action runs later on the STA
    /// thread in posting order.
    /// </summary>
    private void Post(Action a)
    {
        if (_disposed || _hwnd == IntPtr.Zero) return;
        _actions.Enqueue(a);
        PostMessage(_hwnd, WM_APP_RUN, 0, 0);
    }

    /// <summary>
    /// With zorlaMevcutMetin, _sonOkunanSira is reset so already handled content is read again;
    /// ReadAndRaise still returns nothing for this host's own write sequence and may defer for the
    /// menu guard.
    /// </summary>
    public void Denetle(bool zorlaMevcutMetin = false)
    {
        Post(() =>
        {
            try
            {
                if (zorlaMevcutMetin)
                    _sonOkunanSira = uint.MaxValue;
                uint sira = GetClipboardSequenceNumber();
                if (zorlaMevcutMetin || (sira != 0 && sira != _sonOkunanSira && sira != _suppressSeq))
                { _sonSira = sira; ReadAndRaise(); }
            }
            catch { }
        });
    }

    /// <summary>
    /// Panoyu STA iş parçacığında hemen okur. Döner: sıra numarası ve bulunan yerel içerik.
    /// <paramref name="zorla"/> true iken bu sıra daha önce okunmuş olsa bile pano yeniden açılıp okunur.
    /// </summary>
    public System.Threading.Tasks.Task<(uint seq, ClipboardCapture? capture)> OkuSimdiAsync(bool zorla = false)
    {
        // RunContinuationsAsynchronously keeps awaiting code from running inline on the STA thread
        // when the result is set there.
        var tcs = new System.Threading.Tasks.TaskCompletionSource<(uint, ClipboardCapture?)>(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
        // Completes immediately with (0, null) when no window exists, because Post would drop the
        // action and the task would never finish.
        if (_disposed || _hwnd == IntPtr.Zero) { tcs.TrySetResult((0, null)); return tcs.Task; }
        Post(() =>
        {
            try
            {
                // Stops a pending debounce read so it doesn't read the same state again after this
                // direct read.
                KillTimer(_hwnd, OkumaTimer);
                uint sira = GetClipboardSequenceNumber();
                if (sira == 0 || sira == _suppressSeq) { tcs.TrySetResult((sira, null)); return; }
                if (sira != _sonOkunanSira)
                {
                    _sonSira = sira;
                    // A new sequence is read through ReadAndRaise with the menu guard and the
                    // empty-read retry skipped, which also raises Captured and marks the sequence
                    // handled.
                    var kapt = ReadAndRaise(atlaMenuKoruma: true);
                    if (kapt is not null || !zorla) { tcs.TrySetResult((sira, kapt)); return; }
                }
                // The forced path opens the clipboard itself and reads in the same format order,
                // without updating _sonOkunanSira, the echo state or Captured.
                if (!zorla) { tcs.TrySetResult((sira, null)); return; }
                if (!ClipboardNative.TryOpenClipboard(_hwnd, 8, 10)) { tcs.TrySetResult((sira, null)); return; }
                ClipboardCapture? c = null; string[]? kopya = null;
                try
                {
                    if (ClipboardNative.IsClipboardFormatAvailable(CF_HDROP)) { kopya = ReadTopLevelPaths(); }
                    else if (ClipboardNative.IsClipboardFormatAvailable(CF_UNICODETEXT)) { c = ReadText(); }
                    else if (ClipboardNative.IsClipboardFormatAvailable(CF_DIB)) { c = ReadImage(); }
                }
                finally { ClipboardNative.CloseClipboard(); }
                if (c is not null) { tcs.TrySetResult((sira, c)); return; }
                // Paths all inside this host's materialize root are its own paste and yield null;
                // other paths are expanded off the STA thread and the task completes from the
                // pool.
                if (kopya is { Length: > 0 } yollar && !KendiGeciciYolu(yollar))
                {
                    // Dosya ağacı taraması STA iş parçacığının dışında yapılır.
                    _ = System.Threading.Tasks.Task.Run(() =>
                    {
                        try { tcs.TrySetResult((sira, ExpandFiles(yollar))); }
                        catch { tcs.TrySetResult((sira, (ClipboardCapture?)null)); }
                    });
                    return;
                }
                tcs.TrySetResult((sira, null));
            }
            catch { tcs.TrySetResult((0, null)); }
        });
        return tcs.Task;
    }

    /// <summary>
    /// Pano içeriğini okur ve Captured olayını yükseltir (dosya ağacı taraması Task.Run'da).
    /// <paramref name="atlaMenuKoruma"/> true iken menü koruması ve boş okuma yeniden denemesi atlanır.
    /// </summary>
    private ClipboardCapture? ReadAndRaise(bool atlaMenuKoruma = false)
    {
        // While a menu seems open, the read is put off up to 3 times at 120 ms each; the fourth
        // call reads regardless, so the delay is at most about 360 ms.
        if (!atlaMenuKoruma && ClipboardNative.MenuAcikMi() && _okumaErtelemeSayisi < 3)
        {
            // Menü görünür: OpenClipboard çağırma. Birkaç döngü erteleyip sonra dene.
            _okumaErtelemeSayisi++;
            if (!_menuKorumaLog) { _menuKorumaLog = true; ClipboardSync.L("pano: menü/sağ tık koruması — OpenClipboard ertelendi."); }
            SetTimer(_hwnd, OkumaTimer, 120, IntPtr.Zero);
            return null;
        }
        _okumaErtelemeSayisi = 0;
        _menuKorumaLog = false;

        uint sira = GetClipboardSequenceNumber();
        // Nothing is read for sequence 0, for this host's own write, or for a state already
        // handled.
        if (sira == 0 || sira == _suppressSeq || sira == _sonOkunanSira) return null;

        ClipboardCapture? capture = null;
        string[]? fileList = null;
        // If the clipboard can't be opened, it retries every 60 ms up to 10 times, then resets the
        // counter and gives up on this state.
        if (!ClipboardNative.TryOpenClipboard(_hwnd, 12, 15))
        {
            // Pano başka süreçte açık: kısa aralıkla yeniden dene.
            if (_okumaAcmaDeneme++ < 10)
                SetTimer(_hwnd, OkumaTimer, 60, IntPtr.Zero);
            else
                _okumaAcmaDeneme = 0;
            return null;
        }
        _okumaAcmaDeneme = 0;
        // Each successful open raises the generation; the file-expansion task compares against it
        // and discards results made stale by a newer read.
        int nesil = Interlocked.Increment(ref _okumaNesli);
        try
        {
            // Only the first available format is read, in HDROP, Unicode text, DIB order; a copy
            // offering both files and text is treated as files.
            if (ClipboardNative.IsClipboardFormatAvailable(CF_HDROP))
            {
                fileList = ReadTopLevelPaths();
            }
            else if (ClipboardNative.IsClipboardFormatAvailable(CF_UNICODETEXT))
            {
                capture = ReadText();
            }
            else if (ClipboardNative.IsClipboardFormatAvailable(CF_DIB))
            {
                capture = ReadImage();
            }
        }
        finally
        {
            ClipboardNative.CloseClipboard();
        }

        // Sıra artmış ama içerik henüz yayınlanmamış olabilir: birkaç kez yeniden dene.
        if (capture is null && (fileList is null || fileList.Length == 0))
        {
            // An empty read is retried up to 4 times at 45 ms, because the sequence can advance
            // before the owner has placed data. After that, or at once when atlaMenuKoruma is set,
            // the sequence is marked handled so it isn't retried again.
            if (!atlaMenuKoruma && _bosOkumaDeneme++ < 4)
            {
                SetTimer(_hwnd, OkumaTimer, 45, IntPtr.Zero);
                return null;
            }
            _bosOkumaDeneme = 0;
            _sonOkunanSira = sira;
            return null;
        }
        _bosOkumaDeneme = 0;
        _sonOkunanSira = sira;

        if (capture is not null)
        {
            // Echo suppression: compare payload against what we just wrote.
            if (capture.Announce.Kind == "text")
            {
                // Short text is in Announce.Text and long text in EagerData as UTF-8, so both
                // forms are compared with the last written string.
                var txt = capture.Announce.Text ?? (capture.EagerData is not null ? Encoding.UTF8.GetString(capture.EagerData) : null);
                // _suppressUntilTick is the write time plus 500, so matches are dropped up to 1300
                // ms after a write: written at tick 10000, an equal capture at 11200 is dropped,
                // one at 11400 is raised.
                if (txt is not null && string.Equals(txt, _lastWrittenText, StringComparison.Ordinal)
                    && Environment.TickCount64 < _suppressUntilTick + 800) return null;
            }
            else if (capture.Announce.Kind == "image" && capture.EagerData is not null)
            {
                // Images are matched by hashing the captured EagerData against the hash WriteDib
                // stored; a stored 0 means no image and never matches, since HashBytes never
                // returns 0.
                ulong h = HashBytes(capture.EagerData);
                if (h != 0 && h == _lastWrittenImageHash && Environment.TickCount64 < _suppressUntilTick + 800) return null;
            }
            ClipboardSync.L("pano: yerel " + capture.Announce.Kind + " yakalandı.");
            Captured?.Invoke(capture);
            return capture;
        }

        if (fileList != null && fileList.Length > 0)
        {
            // Bizim materyalize kökümüzdeki dosyalar kendi yapıştırmamızın yankısıdır.
            if (KendiGeciciYolu(fileList))
            {
                ClipboardSync.L("pano: HDROP bizim materyalize kökümüzü gösteriyor (yapıştırma yankısı) → duyurulmadı.");
                return null;
            }
            // Snapshot the list: the worker treats it as read-only.
            var snapshot = fileList;
            // Walking directory trees can be slow, so it runs on the pool; the generation check
            // afterwards drops the result if another read happened meanwhile.
            _ = Task.Run(() =>
            {
                try
                {
                    long t0 = Environment.TickCount64;
                    var built = ExpandFiles(snapshot);
                    if (built is not null)
                    {
                        // Tarama sürerken pano değişmiş olabilir.
                        if (Volatile.Read(ref _okumaNesli) != nesil)
                        {
                            ClipboardSync.L($"pano: {built.Announce.Files.Count} girdilik tarama bitti ama pano bu arada değişti → bayat liste atıldı.");
                            return;
                        }
                        ClipboardSync.L($"pano: kopyalanan {built.Announce.Files.Count} girdi {Environment.TickCount64 - t0} ms'de tarandı.");
                        Captured?.Invoke(built);
                    }
                }
                catch { }
            });
        }
        return null;
    }

    /// <summary>
    /// Called with the clipboard open. Index 0xFFFFFFFF asks DragQueryFile for the count; each path
    /// is copied into a 1024-character buffer and zero-length results are skipped.
    /// </summary>
    private static string[] ReadTopLevelPaths()
    {
        IntPtr h = ClipboardNative.GetClipboardData(CF_HDROP);
        if (h == IntPtr.Zero) return Array.Empty<string>();
        uint count = ClipboardNative.DragQueryFile(h, 0xFFFFFFFF, null, 0);
        if (count == 0) return Array.Empty<string>();
        var list = new List<string>((int)count);
        var buf = new char[1024];
        for (uint i = 0; i < count; i++)
        {
            uint len = ClipboardNative.DragQueryFile(h, i, buf, (uint)buf.Length);
            if (len > 0) list.Add(new string(buf, 0, (int)len));
        }
        return list.ToArray();
    }

    /// <summary>
    /// Called with the clipboard open. Decodes UTF-16 and cuts at the first NUL, since the global
    /// block may be larger than the string. Up to InlineTextMax UTF-8 bytes goes inline, up to
    /// MaxEagerBytes goes as EagerData, and anything larger is not captured.
    /// </summary>
    private static ClipboardCapture? ReadText()
    {
        IntPtr h = ClipboardNative.GetClipboardData(CF_UNICODETEXT);
        if (h == IntPtr.Zero) return null;
        byte[]? raw = ClipboardNative.ReadHGlobal(h);
        if (raw is null || raw.Length < 2) return null;
        string text = Encoding.Unicode.GetString(raw);
        int z = text.IndexOf('\0');
        if (z >= 0) text = text.Substring(0, z);
        if (text.Length == 0) return null;
        byte[] utf8 = Encoding.UTF8.GetBytes(text);
        string clipId = Guid.NewGuid().ToString();
        if (utf8.Length <= ClipboardSync.InlineTextMax)
        {
            return new ClipboardCapture
            {
                Announce = new ClipboardAnnounceMessage { ClipId = clipId, Kind = "text", Text = text },
            };
        }
        if (utf8.Length > ClipboardSync.MaxEagerBytes) return null;
        return new ClipboardCapture
        {
            Announce = new ClipboardAnnounceMessage { ClipId = clipId, Kind = "text", DataSize = utf8.Length },
            EagerData = utf8,
        };
    }

    /// <summary>
    /// Called with the clipboard open. Rejects blocks under 40 bytes, the size of a
    /// BITMAPINFOHEADER, or over MaxRawDibBytes, then deflates them; if the compressed data still
    /// exceeds MaxEagerBytes the image is not captured.
    /// </summary>
    private static ClipboardCapture? ReadImage()
    {
        IntPtr h = ClipboardNative.GetClipboardData(CF_DIB);
        if (h == IntPtr.Zero) return null;
        byte[]? raw = ClipboardNative.ReadHGlobal(h);
        if (raw is null || raw.Length < 40 || raw.Length > ClipboardSync.MaxRawDibBytes) return null;
        byte[] deflated = ClipboardSync.Deflate(raw);
        if (deflated.Length > ClipboardSync.MaxEagerBytes) return null;
        return new ClipboardCapture
        {
            Announce = new ClipboardAnnounceMessage
            {
                ClipId = Guid.NewGuid().ToString(),
                Kind = "image",
                DataSize = deflated.Length,
            },
            EagerData = deflated,
        };
    }

    /// <summary>
    /// Her üst düzey girdiyi özyinelemeyle genişletir. Girdi sınırı aşılırsa veya hiç girdi yoksa null.
    /// </summary>
    public static ClipboardCapture? ExpandFiles(IReadOnlyList<string> topLevel)
    {
        // Fills two lists in the same order: entries gets relative names and sizes for the
        // announce, and paths gets the matching absolute paths, so Files[i] and LocalPaths[i]
        // describe the same item. Each directory comes before its children.
        var entries = new List<ClipFileEntry>();
        var paths = new List<string>();
        foreach (string p in topLevel)
        {
            // Trailing separators are trimmed so C:\a\b\ gives the name "b"; a drive root such as
            // C:\ gives an empty name and is skipped.
            if (!AddEntry(entries, paths, p, Path.GetFileName(p.TrimEnd('\\', '/')))) return null;
        }
        if (entries.Count == 0) return null;
        return new ClipboardCapture
        {
            Announce = new ClipboardAnnounceMessage
            {
                ClipId = Guid.NewGuid().ToString(),
                Kind = "files",
                Files = entries,
            },
            LocalPaths = paths.ToArray(),
        };
    }

    /// <summary>Yoldan girdi ekler — erişim hatası sessizce geçilir.</summary>
    private static bool AddEntry(List<ClipFileEntry> entries, List<string> paths, string absPath, string relName)
    {
        // The limit is checked before adding, so at most MaxFileEntries are collected; hitting it
        // returns false, which bubbles up and makes ExpandFiles return null. Paths that are
        // missing or throw are skipped by returning true.
        if (entries.Count >= ClipboardSync.MaxFileEntries) return false;
        if (relName.Length == 0) return true;
        try
        {
            if (Directory.Exists(absPath)) return AddEntry(entries, paths, new DirectoryInfo(absPath), relName);
            if (File.Exists(absPath)) return AddEntry(entries, paths, new FileInfo(absPath), relName);
        }
        catch { }
        return true;
    }

    private static bool AddEntry(List<ClipFileEntry> entries, List<string> paths, FileSystemInfo info, string relName)
    {
        if (entries.Count >= ClipboardSync.MaxFileEntries) return false;
        if (relName.Length == 0) return true;
        try
        {
            // A directory's own entry is added before its children, with names joined by
            // backslash, for example "docs" then "docs\a.txt". If enumeration fails partway,
            // entries already added are kept.
            if (info is DirectoryInfo dir)
            {
                entries.Add(new ClipFileEntry { Name = relName, IsDirectory = true });
                paths.Add(dir.FullName);
                foreach (FileSystemInfo child in dir.EnumerateFileSystemInfos())
                {
                    if (!AddEntry(entries, paths, child, relName + "\\" + child.Name)) return false;
                }
            }
            else if (info is FileInfo file)
            {
                entries.Add(new ClipFileEntry { Name = relName, Size = file.Length });
                paths.Add(file.FullName);
            }
        }
        catch { }
        return true;
    }

    // ------------------------------------------------------------- uzak duyuru

    /// <summary>
    /// Uzaktan gelen duyuruyu panoya koyar. Dosyalar ya diske indirilir (materyalize) ya da
    /// "sanal veri nesnesi" olarak kurulur: gerçek bayt yapıştırma anında <paramref name="pull"/> üzerinden çekilir.
    /// <paramref name="onApplied"/> pano yazımı gerçekten bitince çağrılır.
    /// </summary>
    public void Apply(ClipboardAnnounceMessage ann, byte[]? eagerData, VirtualFileDataObject.PullDelegate? pull, Action? onApplied = null)
    {
        // Can be called from any thread; clipboard work is posted to the STA thread. onApplied
        // runs once the write finishes, is given up, or is replaced by a newer write, and for
        // materialized files it runs right away.
        if (ann.Kind == "files")
        {
            // An empty file list, or one without a pull delegate, completes at once and leaves the
            // clipboard alone.
            if (ann.Files.Count == 0 || pull is null)
            {
                try { onApplied?.Invoke(); } catch { }
                return;
            }
            if (_materializeFiles)
            {
                long toplam = 0;
                // Only file sizes are summed. At or below MaterializeCap the files are downloaded
                // and onApplied fires before the download ends; above it the virtual object path
                // below is used.
                foreach (var f in ann.Files) if (!f.IsDirectory) toplam += f.Size;
                if (toplam <= ClipboardSync.MaterializeCap) // 1 GB'a kadar gerçek dosya
                {
                    StartMaterialize(ann, pull);
                    try { onApplied?.Invoke(); } catch { }
                    return;
                }
                ClipboardSync.L($"pano: dosya toplamı {toplam / 1_048_576} MB > tavan → sanal nesneye düşülüyor (yapıştırma bütünlük bariyerine takılabilir).");
            }
            long tApply = Environment.TickCount64;
            // The virtual object goes through the OLE write path: a failing OleSetClipboard
            // throws, and DeneBekleyenYaz retries it every 60 ms.
            Post(() => YazVeyaErtele(() =>
            {
                var vdo = new VirtualFileDataObject(ann.Files, pull);
                int hr = OleSetClipboard(vdo);
                if (hr != 0)
                {
                    ClipboardSync.L($"pano: OleSetClipboard başarısız (HRESULT=0x{hr:X8}) — yeniden denenecek.");
                    throw new InvalidOperationException("OleSetClipboard");
                }
                // Clears the text and image echo state, because the clipboard now holds neither.
                _currentVirtual = vdo;
                _lastWrittenText = null;
                _lastWrittenImageHash = 0;
                ClipboardSync.L($"pano: {ann.Files.Count} dosyalık uzak içerik panoya kondu (Apply'dan {Environment.TickCount64 - tApply} ms sonra) — Yapıştır artık etkin.");
            }, ole: true, tamam: onApplied));
            return;
        }

        // A fresh completion task replaces _sonYazimGorevi before posting, so BekleBekleyenYaz
        // waits for this write rather than an earlier one.
        var yazimTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _sonYazimGorevi = yazimTcs.Task;

        if (_disposed || _hwnd == IntPtr.Zero)
        {
            yazimTcs.TrySetResult(true);
            try { onApplied?.Invoke(); } catch { }
            return;
        }

        Post(() =>
        {
            // Completes both the task and the caller's callback; every branch below ends by
            // calling it, directly or as the write's completion callback.
            void ApplyTamamlandi()
            {
                yazimTcs.TrySetResult(true);
                try { onApplied?.Invoke(); } catch { }
            }
            switch (ann.Kind)
            {
                case "text":
                    string? text = ann.Text ?? (eagerData is not null ? Encoding.UTF8.GetString(eagerData) : null);
                    if (!string.IsNullOrEmpty(text))
                    {
                        // Aynı metin zaten bizim yazdığımız haliyle panodaysa yeniden yazma.
                        bool ayniMetinPanoda = _bekleyenYaz is null
                            && string.Equals(text, _lastWrittenText, StringComparison.Ordinal)
                            && ClipboardNative.GetClipboardSequenceNumber() == _suppressSeq
                            && ClipboardNative.IsClipboardFormatAvailable(CF_UNICODETEXT);
                        // The rewrite is skipped only when no write is pending, the text equals
                        // the last one written, the current sequence is this host's own write and
                        // Unicode text is present.
                        if (ayniMetinPanoda) ApplyTamamlandi();
                        else WriteText(text, ApplyTamamlandi);
                    }
                    else ApplyTamamlandi();
                    break;
                case "image":
                    if (eagerData is null) { ApplyTamamlandi(); break; }
                    ulong hash = HashBytes(eagerData);
                    // The same skip for images, matching the hash of the incoming deflated bytes
                    // against the last written hash.
                    if (_bekleyenYaz is null && hash != 0 && hash == _lastWrittenImageHash
                        && ClipboardNative.GetClipboardSequenceNumber() == _suppressSeq
                        && ClipboardNative.IsClipboardFormatAvailable(CF_DIB))
                        ApplyTamamlandi(); // aynı görüntü zaten panoda
                    else
                    {
                        // Decompression is capped at MaxRawDibBytes; if it fails or exceeds the
                        // cap, the Apply completes without writing.
                        var dib = ClipboardSync.TryInflate(eagerData, ClipboardSync.MaxRawDibBytes);
                        if (dib is not null) WriteDib(dib, hash, ApplyTamamlandi);
                        else ApplyTamamlandi();
                    }
                    break;
                default:
                    ApplyTamamlandi();
                    break;
            }
        });
    }

    /// <summary>
    /// Mixes each byte by XOR and then multiplies; a result of 0 becomes 1 so that 0 can mean "no
    /// image written" in _lastWrittenImageHash.
    /// </summary>
    private static ulong HashBytes(byte[] data)
    {
        ulong h = 14695981039346656037ul;
        for (int i = 0; i < data.Length; i++) { h ^= data[i]; h *= 1099511628211ul; }
        return h == 0 ? 1 : h;
    }

    // ------------------------------------------------------------- geri yazma: gerçek HDROP

    /// <summary>Tüm yollar bizim <see cref="MateryalizeKoku"/> altındaysa true.</summary>
    private bool KendiGeciciYolu(string[] yollar)
    {
        // A separator is appended to the root, so C:\T\RentaZaPano becomes C:\T\RentaZaPano\ and a
        // sibling such as C:\T\RentaZaPanoX is not counted as inside it. The comparison ignores
        // case, and an empty array returns true.
        string kok = Path.TrimEndingDirectorySeparator(_tempBase) + Path.DirectorySeparatorChar;
        foreach (string y in yollar)
            if (!y.StartsWith(kok, StringComparison.OrdinalIgnoreCase)) return false;
        return true;
    }

    /// <summary>
    /// Dosyaları (klasör ağacıyla) uzaktan diske indirir, doğrular, sonra gerçek HDROP olarak panoya koyar.
    /// İndirme sürerken pano boşaltılır.
    /// </summary>
    private void StartMaterialize(ClipboardAnnounceMessage ann, VirtualFileDataObject.PullDelegate pull)
    {
        // Cancels any earlier download, empties the clipboard on the STA thread so old content
        // isn't pasted during the download, records the clip id for CancelMaterialize, then
        // downloads on the pool.
        _matCts?.Cancel();
        var cts = new CancellationTokenSource();
        _matCts = cts;
        Post(() => YazVeyaErtele(PanoyuBosaltIceride));
        _matClipId = ann.ClipId;
        _ = Task.Run(() => Materialize(ann, pull, cts.Token));
    }

    /// <summary>Süren materyalizasyonu iptal eder (<paramref name="clipId"/> verilmişse yalnız o içerik için).</summary>
    public void CancelMaterialize(string? clipId = null)
    {
        // With a clipId, cancels only if it matches the content being materialized, ignoring case;
        // null cancels whatever is running.
        if (clipId != null && !string.Equals(clipId, _matClipId, StringComparison.OrdinalIgnoreCase)) return;
        try { _matCts?.Cancel(); } catch { }
    }

    /// <summary>
    /// Runs through YazVeyaErtele with the clipboard open, and clears the echo state because
    /// nothing written by this host remains.
    /// </summary>
    private void PanoyuBosaltIceride()
    {
        ClipboardNative.EmptyClipboard();
        _currentVirtual = null;
        _lastWrittenText = null;
        _lastWrittenImageHash = 0;
    }

    /// <summary>
    /// Each run gets its own "pid-counter" folder. Files are pulled by index and offset in
    /// PullBlockSize chunks and checked by size, and only then are top-level items published as an
    /// HDROP. Cancellation, failure or any exception deletes the folder through Vazgec and leaves
    /// the clipboard empty.
    /// </summary>
    private void Materialize(ClipboardAnnounceMessage ann, VirtualFileDataObject.PullDelegate pull, CancellationToken ct)
    {
        string root = Path.Combine(_tempBase, $"{Environment.ProcessId}-{Interlocked.Increment(ref _matCounter)}");
        long t0 = Environment.TickCount64;
        try
        {
            Directory.CreateDirectory(root);
            // The folder's full path with a trailing separator. Each resolved target must start
            // with it, so a name whose resolved path lands outside the folder stops the whole run.
            string kokOnek = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
            var top = new List<string>();
            int dosyaSayisi = 0;
            long toplamBayt = 0;
            for (int i = 0; i < ann.Files.Count; i++)
            {
                if (ct.IsCancellationRequested) { Vazgec(root, "iptal edildi"); return; }
                ClipFileEntry entry = ann.Files[i];
                string hedef = Path.GetFullPath(Path.Combine(root, entry.Name));
                if (!hedef.StartsWith(kokOnek, StringComparison.OrdinalIgnoreCase))
                {
                    Vazgec(root, $"'{entry.Name}' materyalize klasörünün dışını gösteriyor");
                    return;
                }
                // Names without a backslash are top-level; only these go into the HDROP, since
                // their contents come along inside the folder.
                bool ustDuzey = !entry.Name.Contains('\\');
                if (entry.IsDirectory)
                {
                    Directory.CreateDirectory(hedef);
                }
                else
                {
                    string? klasor = Path.GetDirectoryName(hedef);
                    if (!string.IsNullOrEmpty(klasor)) Directory.CreateDirectory(klasor);
                    using (FileStream fs = File.Create(hedef))
                    {
                        long ofset = 0;
                        // Pulls until entry.Size bytes are written: a file of 2.5 blocks takes
                        // three pulls, the last one asking for the half-block remainder. A
                        // zero-size file produces an empty file with no pulls, and a null or empty
                        // chunk stops the run.
                        while (ofset < entry.Size)
                        {
                            if (ct.IsCancellationRequested)
                            {
                                // The stream is released before Vazgec so the file isn't held open
                                // while the folder is deleted.
                                fs.Dispose();
                                Vazgec(root, "iptal edildi");
                                return;
                            }
                            int parca = (int)Math.Min(ClipboardSync.PullBlockSize, entry.Size - ofset);
                            byte[]? veri = pull(i, ofset, parca);
                            if (veri is null || veri.Length == 0)
                            {
                                fs.Dispose();
                                Vazgec(root, $"'{entry.Name}' verisi alınamadı (ofset {ofset}/{entry.Size})");
                                return;
                            }
                            fs.Write(veri, 0, veri.Length);
                            ofset += veri.Length;
                        }
                    }
                    // Checks the size on disk, since a chunk may be longer than requested and push
                    // the file past entry.Size.
                    long boyut = new FileInfo(hedef).Length;
                    if (boyut != entry.Size)
                    {
                        Vazgec(root, $"'{entry.Name}' boyutu uyuşmuyor ({boyut}/{entry.Size})");
                        return;
                    }
                    dosyaSayisi++;
                    toplamBayt += boyut;
                }
                if (ustDuzey) top.Add(hedef);
            }
            if (ct.IsCancellationRequested) { Vazgec(root, "iptal edildi"); return; }
            if (top.Count == 0) { Vazgec(root, "üst düzey öğe yok"); return; }
            foreach (string yol in top)
            {
                // Every top-level item must still exist before it is published.
                if (!File.Exists(yol) && !Directory.Exists(yol))
                {
                    Vazgec(root, "'" + yol + "' diskte yok");
                    return;
                }
            }
            // Registers the folder for deletion in Dispose, then posts the HDROP write; the log
            // below is written before the STA thread has done that write.
            lock (_tempLock) { _tempRoots.Add(root); }
            Post(() => YazVeyaErtele(() => WriteHDropIceride(top)));
            ClipboardSync.L($"pano: {dosyaSayisi} dosya / {toplamBayt / 1024} KB {Environment.TickCount64 - t0} ms'de indirildi → gerçek HDROP panoya kondu ({root}).");
        }
        catch (Exception ex)
        {
            Vazgec(root, ex.GetType().Name + ": " + ex.Message.Split('\n')[0]);
        }
    }

    /// <summary>
    /// Logs the reason and deletes the folder; the clipboard stays as StartMaterialize emptied it.
    /// </summary>
    private void Vazgec(string root, string neden)
    {
        ClipboardSync.L($"pano: materyalizasyon VAZGEÇİLDİ ({neden}) → pano boş bırakıldı, {root} silindi.");
        TryDelete(root);
    }

    /// <summary>
    /// Runs with the clipboard open. Sets CF_HDROP plus "Preferred DropEffect" as a 4-byte value 1
    /// (copy), so a paste copies rather than moves. A block is freed only when SetClipboardData
    /// rejects it.
    /// </summary>
    private void WriteHDropIceride(IReadOnlyList<string> paths)
    {
        if (paths.Count == 0) return;
        ClipboardNative.EmptyClipboard();
        IntPtr h = ClipboardNative.BuildHDrop(paths);
        if (h != IntPtr.Zero && ClipboardNative.SetClipboardData(CF_HDROP, h) == IntPtr.Zero) ClipboardNative.GlobalFree(h);
        uint dropEffectFormat = ClipboardNative.RegisterClipboardFormat("Preferred DropEffect");
        IntPtr e = ClipboardNative.AllocHGlobal(new byte[] { 1, 0, 0, 0 }); // DROPEFFECT_COPY
        if (e != IntPtr.Zero && ClipboardNative.SetClipboardData(dropEffectFormat, e) == IntPtr.Zero) ClipboardNative.GlobalFree(e);
        _currentVirtual = null;
        _lastWrittenText = null;
        _lastWrittenImageHash = 0;
    }

    /// <summary>Materyalize kökünde artık yaşamayan süreçlere ait klasörleri siler.</summary>
    private void TryCleanTempBase()
    {
        // Subfolders named "pid-n" are kept only if pid is this process or a running one; for
        // example "1234-7" survives while process 1234 is alive. Names without a leading number
        // are deleted.
        try
        {
            if (!Directory.Exists(_tempBase)) return;
            foreach (string d in Directory.GetDirectories(_tempBase))
            {
                string ad = Path.GetFileName(d);
                int tire = ad.IndexOf('-');
                bool canli = false;
                if (tire > 0 && int.TryParse(ad.Substring(0, tire), out int pid))
                {
                    if (pid == Environment.ProcessId)
                    {
                        canli = true;
                    }
                    else
                    {
                        try
                        {
                            using var p = System.Diagnostics.Process.GetProcessById(pid);
                            canli = !p.HasExited;
                        }
                        catch { canli = false; }
                    }
                }
                if (!canli) TryDelete(d);
            }
        }
        catch { }
    }

    /// <summary>
    /// Deletes recursively and ignores every error.
    /// </summary>
    private static void TryDelete(string dir)
    {
        try
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
        catch { }
    }

    /// <summary>
    /// Yazmayı hemen dener; pano meşgulse veya menü açıksa zamanlayıcıyla yeniden dener.
    /// Önceki bekleyen yazmanın tamamlanma bildirimi hemen çağrılır.
    /// </summary>
    private void YazVeyaErtele(Action yaz, bool ole = false, Action? tamam = null)
    {
        // Only one write can be pending: a new one first runs the old one's completion, dropping
        // the old write, then replaces it and tries at once on the calling thread, which must be
        // the STA thread.
        System.Action? onceki = _bekleyenTamam; _bekleyenTamam = null;
        if (onceki != null) try { onceki(); } catch { }
        _bekleyenYaz = yaz; _bekleyenTamam = tamam; _bekleyenOle = ole; _yazDeneme = 0;
        DeneBekleyenYaz();
    }

    /// <summary>
    /// The pending state is cleared before the callback runs, so a callback that starts another
    /// write is not undone.
    /// </summary>
    private void TamamlaBekleyenYaz()
    {
        _bekleyenYaz = null;
        _yazDeneme = 0;
        var tamam = _bekleyenTamam; _bekleyenTamam = null;
        if (tamam != null) try { tamam(); } catch { }
    }

    /// <summary>
    /// Used both for the first attempt and for each YazTimer retry.
    /// </summary>
    private void DeneBekleyenYaz()
    {
        if (_bekleyenYaz is null || _hwnd == IntPtr.Zero) return;
        // While a menu window is open, OLE writes are put off up to 10 times at 60 ms and plain
        // writes once at 30 ms; after that the write goes ahead anyway.
        int denemeSiniri = _bekleyenOle ? 10 : 1;

        if (ClipboardNative.MenuPenceresiAcikMi() && _yazDeneme < denemeSiniri)
        {
            _yazDeneme++;
            ClipboardNative.SetTimer(_hwnd, YazTimer, _bekleyenOle ? 60u : 30u, IntPtr.Zero);
            return;
        }

        // OLE writes open the clipboard themselves. A failure retries every 60 ms until the shared
        // counter reaches 40, then the write is abandoned and its completion still fires.
        if (_bekleyenOle)
        {
            try
            {
                _bekleyenYaz();
                // Records the sequence number produced by this write and the time, so the poll,
                // ReadAndRaise and the echo filter treat it as this host's own.
                _suppressSeq = ClipboardNative.GetClipboardSequenceNumber();
                _suppressUntilTick = Environment.TickCount64 + 500;
                TamamlaBekleyenYaz();
            }
            catch
            {
                if (_yazDeneme++ < 40) { ClipboardNative.SetTimer(_hwnd, YazTimer, 60, IntPtr.Zero); }
                else { ClipboardSync.L("pano: OleSetClipboard 3 sn başarısız — bırakıldı."); TamamlaBekleyenYaz(); }
            }
            return;
        }

        // Plain writes need the clipboard open; if it is busy they retry every 35 ms up to 50
        // times, then give up and fire the completion.
        if (!ClipboardNative.TryOpenClipboard(_hwnd, 8, 10))
        {
            if (_yazDeneme++ < 50) { ClipboardNative.SetTimer(_hwnd, YazTimer, 35, IntPtr.Zero); }
            else { ClipboardSync.L("pano: OpenClipboard yazmada 3 sn meşgul — bırakıldı."); TamamlaBekleyenYaz(); }
            return;
        }

        // Set only when the write action returned without throwing.
        bool bitti = false;
        try
        {
            _bekleyenYaz();
            _suppressSeq = ClipboardNative.GetClipboardSequenceNumber();
            _suppressUntilTick = Environment.TickCount64 + 500;
            bitti = true;
            ClipboardSync.L("pano: uzak içerik panoya yazıldı — Yapıştır etkin.");
        }
        catch (Exception ex)
        {
            ClipboardSync.L("pano: yazma hatası: " + ex.Message.Split('\n')[0]);
        }
        finally
        {
            // The sequence is read again after CloseClipboard, replacing the value taken inside
            // the try, so _suppressSeq reflects the state after the clipboard is released.
            ClipboardNative.CloseClipboard();
            if (bitti)
            {
                _suppressSeq = ClipboardNative.GetClipboardSequenceNumber();
                _suppressUntilTick = Environment.TickCount64 + 500;
                TamamlaBekleyenYaz();
            }
            else if (_yazDeneme++ < 40)
            {
                // A failed write is retried at 35 ms until the shared counter reaches 40; after
                // that the completion fires without a write.
                ClipboardNative.SetTimer(_hwnd, YazTimer, 35, IntPtr.Zero);
            }
            else
            {
                TamamlaBekleyenYaz();
            }
        }
    }

    /// <summary>
    /// Throws when the Unicode block can't be set, so the write is retried; the ANSI copy is
    /// best-effort and its block is freed on rejection.
    /// </summary>
    private void WriteText(string text, Action? tamam = null) => YazVeyaErtele(() =>
    {
        ClipboardNative.EmptyClipboard();
        // Allocates one extra UTF-16 unit; its two bytes stay zero and act as the terminator.
        var bytes = new byte[(text.Length + 1) * 2];
        Encoding.Unicode.GetBytes(text, 0, text.Length, bytes, 0);
        IntPtr h = ClipboardNative.AllocHGlobal(bytes);
        if (h == IntPtr.Zero || ClipboardNative.SetClipboardData(CF_UNICODETEXT, h) == IntPtr.Zero)
        {
            if (h != IntPtr.Zero) ClipboardNative.GlobalFree(h);
            throw new InvalidOperationException("SetClipboardData(CF_UNICODETEXT)");
        }
        // ANSI yedeği (CF_TEXT): Encoding.Default .NET'te UTF-8'dir, bu yüzden kültürün ANSI kod sayfası.
        var ansi = CodePagesEncodingProvider.Instance.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.ANSICodePage) ?? Encoding.Default;
        IntPtr a = ClipboardNative.AllocHGlobal(ansi.GetBytes(text + "\0"));
        if (a != IntPtr.Zero && ClipboardNative.SetClipboardData(CF_TEXT, a) == IntPtr.Zero) ClipboardNative.GlobalFree(a);
        _currentVirtual = null;
        _lastWrittenText = text;
        _lastWrittenImageHash = 0;
    }, tamam: tamam);

    /// <summary>
    /// Stores the hash Apply computed over the compressed payload, not over the DIB itself, for
    /// later echo matching.
    /// </summary>
    private void WriteDib(byte[] dib, ulong imageHash, Action? tamam = null) => YazVeyaErtele(() =>
    {
        ClipboardNative.EmptyClipboard();
        IntPtr h = ClipboardNative.AllocHGlobal(dib); // CF_DIB: BITMAPINFOHEADER + pikseller
        if (h == IntPtr.Zero || ClipboardNative.SetClipboardData(CF_DIB, h) == IntPtr.Zero)
        {
            if (h != IntPtr.Zero) ClipboardNative.GlobalFree(h);
            throw new InvalidOperationException("SetClipboardData(CF_DIB)");
        }
        _currentVirtual = null;
        _lastWrittenImageHash = imageHash;
        _lastWrittenText = null;
    }, tamam: tamam);

    // ------------------------------------------------------------- dispose

    public void Dispose()
    {
        // _disposed is set first so later Posts are dropped; cleanup is therefore queued straight
        // onto _actions. On the STA thread it releases the virtual object if it still owns the
        // clipboard, removes the listener and destroys the window, which ends the loop.
        if (_disposed) return;
        _disposed = true;
        try { _matCts?.Cancel(); } catch { }

        IntPtr hwnd = _hwnd;
        if (hwnd != IntPtr.Zero)
        {
            _actions.Enqueue(() =>
            {
                try
                {
                    // Release our virtual data object if it still owns the clipboard.
                    if (_currentVirtual != null && ClipboardNative.OleIsCurrentClipboard(_currentVirtual) == 0)
                        ClipboardNative.OleSetClipboard(null);
                }
                catch { }
                ClipboardNative.RemoveClipboardFormatListener(hwnd);
                ClipboardNative.DestroyWindow(hwnd);
            });
            ClipboardNative.PostMessage(hwnd, WM_APP_RUN, 0, 0);
        }
        // The join is bounded at 2 seconds; Dispose then deletes published folders even if the
        // thread has not ended.
        _thread.Join(2000);
        List<string> dizgeler;
        lock (_tempLock) { dizgeler = new List<string>(_tempRoots); _tempRoots.Clear(); }
        foreach (string d in dizgeler) TryDelete(d);
        _ready.Dispose();
    }
}
