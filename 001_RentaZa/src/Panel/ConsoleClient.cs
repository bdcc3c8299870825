using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Windows;
using RentaZa.Core;
using RentaZa.Core.Clipboard;
using RentaZa.Core.Protocol;
using RentaZa.Core.Wire;
using RentaZa.Core.Wire.Nat;
using RentaZa.Core.Files;
using RentaZa.Core.Security;
using Org.BouncyCastle.Math;

namespace RentaZa.Panel;

/// <summary>
/// DisposeAsync cancels the shared token first, which stops the receive loop, the heartbeat and the
/// direct receive loops, then disposes every session and the connection.
/// </summary>
public sealed class ConsoleClient : IAsyncDisposable
{
    
    /// <summary>
    /// Raised with the device list of each DeviceList control message, on the receive-loop thread.
    /// </summary>
    public event Action<IReadOnlyList<DeviceInfo>>? DeviceListReceived;
    
    /// <summary>
    /// Raised for each DevicePresence message, after any in-flight connect to that device has been
    /// cleared so the user can retry at once.
    /// </summary>
    public event Action<DevicePresenceMessage>? PresenceChanged;
    
    /// <summary>
    /// Raised once per ConnectResult. When the server leaves TargetDeviceId empty, it is filled
    /// from the queued request; a failed SRP M2 check turns Ok into false.
    /// </summary>
    public event Action<ConnectResultMessage>? ConnectResult;
    
    /// <summary>
    /// Arguments are the raw session id string and the reason; raised even when the id does not
    /// parse or no local session matched it.
    /// </summary>
    public event Action<string, string>? SessionClosed;
    
    /// <summary>
    /// Error code and message from the server, with null replaced by an empty string.
    /// </summary>
    public event Action<string, string>? ServerError;
    
    public event Action<Guid, ScreenInfoMessage>? ScreenInfoReceived;
    
    /// <summary>
    /// Raised for Frame peer messages with the decoded rectangle; the pixel bytes are copied into a
    /// new array for each event.
    /// </summary>
    public event Action<FrameData>? FrameReceived;
    /// <summary>
    /// A null sink unregisters the session. Decoded H.264 frames for a session with no sink go back
    /// to the pool undrawn, which can lead to key-frame requests once nothing has been drawn for
    /// over a second.
    /// </summary>
    public void SetVideoSink(Guid sessionId, Action<VideoFrameData>? sink)
    {
        if (sink is null) _videoSinks.TryRemove(sessionId, out _);
        else _videoSinks[sessionId] = sink;
    }

    /// <summary>
    /// Read only when ScreenInfo arrives (MaybeRequestH264); changing it does not affect a session
    /// that has already asked for H.264.
    /// </summary>
    public bool PreferH264 { get; set; } = true;                                         
    public event Action<Guid, int, bool>? CursorShapeReceived;                           
    public event Action<Guid, CursorShapeMessage>? CursorStateReceived;
    public event Action<Guid, bool, string?>? PrivacyResultReceived;
    public event Action<Guid, string, bool, string?>? NoticeReceived;
    public event Action<Guid, string, string>? ChatReceived;
    /// <summary>
    /// Audio and mic events carry a copy of the peer message body with the type header removed by
    /// Codec.PeerBody.
    /// </summary>
    public event Action<Guid, byte[]>? AudioReceived;
    public event Action<Guid, byte[]>? MicReceived;
    /// <summary>
    /// Raised from the receive loop's finally block, so it fires on a clean close, on an error and
    /// on cancellation alike.
    /// </summary>
    public event Action<string>? Disconnected;
    public event Action<Guid, long>? TrialStatusReceived;
    public event Action<Guid, FileListResponseMessage>? FileListReceived;
    /// <summary>
    /// Fired both for downloads (from the file manager) and for uploads (from the FileSender
    /// progress callback), with bytes done and the total.
    /// </summary>
    public event Action<Guid, long, long>? FileProgress;
    /// <summary>
    /// Arguments are the transfer id, the local path, the success flag and the error text; for
    /// uploads the path is the local source file.
    /// </summary>
    public event Action<Guid, string?, bool, string?>? FileCompleted;
    /// <summary>
    /// Raised when a session's ClipAssembler reports a complete announcement together with its
    /// eagerly sent bytes.
    /// </summary>
    public event Action<Guid, ClipboardAnnounceMessage, byte[]>? ClipboardReceived;  
    public event Action<Guid, ClipRequestMessage>? ClipRequestReceived;              
    /// <summary>
    /// Raised only for ClipData chunks that the session's ClipAssembler did not consume.
    /// </summary>
    public event Action<Guid, Guid, int, long, byte[]>? ClipDataReceived;            
    /// <summary>
    /// Transfer id mapped to local save path. The file manager's resolver in the constructor looks
    /// paths up here, and a queued download whose entry has gone is treated as cancelled.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, string> _downloadTargets = new();
    
    /// <summary>
    /// Download transfer mapped to its session; used to route the file manager's replies, to find
    /// the session for cancel and pause, and to end downloads when a session closes.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Guid> _downloadSessions = new();
    
    /// <summary>
    /// Upload transfer mapped to its session while the upload is queued or running; removed on
    /// every exit path of YuklemeyiSurdurAsync.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Guid> _uploadSessions = new();
    /// <summary>
    /// Live sessions by id. Many async callbacks compare the instance they captured with the
    /// current entry (ReferenceEquals), so work for a closed or replaced session stops.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, RemoteSession> _rs = new();
    
    /// <summary>
    /// Device id mapped to the last UDP endpoint proven in this client; BeginSecureSession puts it
    /// first in the next session's punch order for that device.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _sonP2pUc = new();
    /// <summary>
    /// Fallback password for BeginSecureSession when no per-device entry exists for the target.
    /// </summary>
    private string _pendingPassword = "";
    private readonly ConcurrentDictionary<Guid, Action<VideoFrameData>> _videoSinks = new();
    /// <summary>
    /// Null until ConnectAsync; public senders use it with the null-forgiving operator, so calling
    /// them before connecting throws.
    /// </summary>
    private RentaZaConnection? _conn;
    /// <summary>
    /// Password per target device id, compared ignoring case and chosen by BeginSecureSession;
    /// ResetPendingConnect leaves these entries in place.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _pendingPasswordsByDevice = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Device ids in the order their ConnectRequests were sent. Each ConnectResult dequeues one, so
    /// a result without a target is matched to the oldest outstanding request.
    /// </summary>
    private readonly ConcurrentQueue<string> _pendingConnectTargets = new();
    /// <summary>
    /// Waiters for DropTargetResult replies, keyed by request id.
    /// </summary>
    private readonly ConcurrentDictionary<int, TaskCompletionSource<string>> _dropBekleyen = new();
    /// <summary>
    /// At most one pending selection query per session; a newer query completes the older one with
    /// an empty list.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, TaskCompletionSource<List<SelectionEntry>>> _secimBekleyen = new();
    
    /// <summary>
    /// Waiters for DragSourceResult replies, keyed by request id.
    /// </summary>
    private readonly ConcurrentDictionary<int, TaskCompletionSource<ClipboardAnnounceMessage?>> _kaynakBekleyen = new();
    /// <summary>
    /// Linked to the token given to ConnectAsync; cancelling it stops the receive loop, the
    /// heartbeat timer, direct receive loops, LAN TCP rounds and NAT work.
    /// </summary>
    private CancellationTokenSource? _cts;
    
    /// <summary>
    /// Receives downloads from the peer; its Completed event releases the download slot.
    /// </summary>
    private readonly FileTransferManager _files;
    
    /// <summary>
    /// One download at a time across every session; the slot is held from the request until the
    /// transfer ends.
    /// </summary>
    private readonly SemaphoreSlim _indirmeSirasi = new(1, 1);
    
    /// <summary>
    /// One upload at a time across every session, including the retry delays of a failing upload.
    /// </summary>
    private readonly SemaphoreSlim _yuklemeSirasi = new(1, 1);
    
    /// <summary>
    /// Download waiters completed by the file manager (with its result), by CancelTransfer (false)
    /// or by a session close (IOException).
    /// </summary>
    private readonly ConcurrentDictionary<Guid, TaskCompletionSource<bool>> _indirmeBekleyen = new();
    
    /// <summary>
    /// Transfer ids cancelled before or during their run; checked when a queued transfer gets its
    /// slot and after a failed upload attempt. Access is under lock because HashSet is not
    /// thread-safe.
    /// </summary>
    private readonly HashSet<Guid> _iptalEdilenler = new();

    /// <summary>
    /// A device blacklisted for LAN TCP a second or later time is kept out for 30 minutes; the
    /// first time only for 3 minutes.
    /// </summary>
    private const long LanTcpKaraListeSuresiMs = 30 * 60_000L;
    private const long LanTcpKaraListeIlkSureMs = 3 * 60_000L;
    /// <summary>
    /// A LAN TCP frame for the session whose payload is at least this many bytes counts as proof
    /// that the line carries real traffic.
    /// </summary>
    private const int LanTcpBuyukPaketEsik = 1200;                        
    /// <summary>
    /// Backoff after a proven LAN TCP line drops: 15 s doubled per drop, capped at 5 minutes (drops
    /// 1 to 6 wait 15, 30, 60, 120, 240, then 300 s).
    /// </summary>
    private const long LanTcpGeriCekilmeTabanMs = 15_000L;                 
    private const long LanTcpGeriCekilmeTavanMs = 5 * 60_000L;              
    /// <summary>
    /// Heartbeat Ping interval on the control connection; the first Ping goes out one interval
    /// after connecting.
    /// </summary>
    private const int KalpAtisiAraligiMs = 10_000;
    /// <summary>
    /// Minimum gap between key-frame requests; the gap is tracked in one field for all sessions.
    /// </summary>
    private const int KeyRequestIntervalMs = 300;
    /// <summary>
    /// Total upload attempts, the first try included.
    /// </summary>
    private const int EnFazlaYuklemeDenemesi = 4;

    /// <summary>
    /// Static, so shared by every client in the process. Keys are device ids or host:port targets
    /// compared ignoring case; values are the TickCount64 at which the block ends.
    /// </summary>
    private static readonly ConcurrentDictionary<string, long> _lanTcpKaraListe = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Devices whose LAN TCP line has carried a large packet in any session; such devices get a
    /// backoff instead of a blacklist.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> _lanTcpKanitli = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// How many times each device has been blacklisted; cleared when the device proves its LAN
    /// line.
    /// </summary>
    private static readonly ConcurrentDictionary<string, int> _lanTcpKaraSayac = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Expired entries are removed lazily on lookup; a blank key is never listed.
    /// </summary>
    private static bool LanTcpKaraListedeMi(string? anahtar)
    {
        if (string.IsNullOrWhiteSpace(anahtar)) return false;
        if (!_lanTcpKaraListe.TryGetValue(anahtar, out var suresiBitis)) return false;
        if (Environment.TickCount64 < suresiBitis) return true;
        _lanTcpKaraListe.TryRemove(anahtar, out _);
        return false;
    }
    private static long LanTcpKaraListeyeAl(RemoteSession s)
    {
        // Without a device id the count is taken as 2, so the long period applies. Example: a
        // device's first blacklisting gives count 1 and 3 minutes, the second gives 2 and 30
        // minutes.
        long cs = string.IsNullOrWhiteSpace(s.DeviceId) ? 2 : _lanTcpKaraSayac.AddOrUpdate(s.DeviceId, 1, (_, n) => n + 1);
        long sure = cs <= 1 ? LanTcpKaraListeIlkSureMs : LanTcpKaraListeSuresiMs;
        long bitis = Environment.TickCount64 + sure;
        // The device, the active target and the direct endpoint all share one expiry, so none of
        // them is tried again before it.
        if (!string.IsNullOrWhiteSpace(s.DeviceId)) _lanTcpKaraListe[s.DeviceId] = bitis;
        if (!string.IsNullOrWhiteSpace(s.AktifLanTcpHedef)) _lanTcpKaraListe[s.AktifLanTcpHedef!] = bitis;
        if (!string.IsNullOrWhiteSpace(s.DirectEndpoint)) _lanTcpKaraListe[s.DirectEndpoint!] = bitis;
        return sure;
    }
    /// <summary>
    /// Proof comes either from this session's large-packet counter or from an earlier session of
    /// the same device.
    /// </summary>
    private static bool LanTcpKanitliMi(RemoteSession s)
        => Interlocked.Read(ref s.LanTcpBuyukPaket) > 0 || (!string.IsNullOrWhiteSpace(s.DeviceId) && _lanTcpKanitli.ContainsKey(s.DeviceId));
    private static void LanTcpKanitla(RemoteSession s)
    {
        // Only the first large packet does the bookkeeping below; later ones just increment the
        // counter.
        if (Interlocked.Increment(ref s.LanTcpBuyukPaket) != 1) return;
        if (!string.IsNullOrWhiteSpace(s.DeviceId))
        {
            _lanTcpKanitli[s.DeviceId] = 0;
            _lanTcpKaraSayac.TryRemove(s.DeviceId, out _);
            // Lifting the device's blacklist and count means a later failure starts again from the
            // short period.
            _lanTcpKaraListe.TryRemove(s.DeviceId, out _);                
        }
        if (!string.IsNullOrWhiteSpace(s.AktifLanTcpHedef)) _lanTcpKaraListe.TryRemove(s.AktifLanTcpHedef!, out _);
        if (!string.IsNullOrWhiteSpace(s.DirectEndpoint)) _lanTcpKaraListe.TryRemove(s.DirectEndpoint!, out _);
    }
    /// <summary>
    /// The backoff tick starts at 0, so a new session may try LAN TCP at once unless it is banned
    /// or blacklisted.
    /// </summary>
    private static bool LanTcpDenenebilir(RemoteSession s)
        => !s.LanTcpYasak && !LanTcpKaraListedeMi(s.DeviceId)
           && Environment.TickCount64 >= Volatile.Read(ref s.LanTcpBekleTick);

    /// <summary>
    /// The log hooks are static and set only when empty, so the first client created decides where
    /// those components log.
    /// </summary>
    public ConsoleClient()
    {
        if (FileSender.Gunluk is null)
            FileSender.Gunluk = m => Panel.RemoteWindow.GpuLog(m);          
        if (ClipboardSync.Log is null)
            ClipboardSync.Log = m => Panel.RemoteWindow.GpuLog("[pano] " + m);
        if (ShellDrop.Log is null)
            ShellDrop.Log = m => Panel.RemoteWindow.GpuLog("[sürükle] " + m);
        // The resolver returns null for a transfer id that does not parse or has no registered
        // save path.
        _files = new FileTransferManager(msg =>
            Guid.TryParse(msg.TransferId, out var tid) && _downloadTargets.TryGetValue(tid, out var t) ? t : null);
        _files.Progress += (id, recv, total) => FileProgress?.Invoke(id, recv, total);
        // Bookkeeping is removed and the slot waiter released before FileCompleted, so handlers
        // see the transfer already gone.
        _files.Completed += (id, path, ok, err) =>
        {
            _downloadTargets.TryRemove(id, out _);
            _downloadSessions.TryRemove(id, out _);
            if (_indirmeBekleyen.TryRemove(id, out var tcs)) tcs.TrySetResult(ok);
            FileCompleted?.Invoke(id, path, ok, err);
        };
        
        // Control messages the file manager sends back to the peer are routed to the transfer's
        // session; for an unknown transfer nothing is sent.
        _files.KarsiyaGonder = (tid, yuk) =>
            _downloadSessions.TryGetValue(tid, out var sid) ? SendFileControlAsync(sid, yuk) : Task.CompletedTask;
    }
    public bool IsConnected => _conn?.State == WebSocketState.Open;
    /// <summary>
    /// Order matters: open the socket, wrap it, create the linked token, send Hello, then start the
    /// receive loop and the heartbeat, so nothing is read before Hello is sent.
    /// </summary>
    public async Task ConnectAsync(string serverUrl, string displayName,
        bool allowInsecureTls = false,
        string myDeviceId = "", string? memberToken = null, string? licenseDeviceId = null,  
        CancellationToken ct = default)
    {
        var ws = await SoketKurucu.BaglanAsync(serverUrl, allowInsecureTls, ct);
        _conn = new RentaZaConnection(ws);
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        await _conn.SendControlAsync(ControlType.Hello, new HelloMessage
        {
            Role = ClientRole.Console,
            DisplayName = displayName,
            DeviceId = myDeviceId,
            OsVersion = Environment.OSVersion.VersionString,
            Platform = IstemciPlatform.BuMakine(),
            AppVersion = "0.1",
            MemberToken = memberToken,
            LicenseDeviceId = licenseDeviceId,
        }, ct);
        // The receive loop runs unawaited on the thread pool; its exit always raises Disconnected.
        _ = Task.Run(() => ReceiveLoopAsync(_cts.Token));

        KalpAtisiBaslat(_conn, _cts.Token);
    }

    /// <summary>
    /// A Ping failure other than cancellation disposes the connection and treats it as dead. The
    /// timer captures this connection, and it is disposed when the token is cancelled.
    /// </summary>
    private void KalpAtisiBaslat(RentaZaConnection conn, CancellationToken ct)
    {
        var t = new Timer(async _ =>
        {
            try { await conn.SendControlAsync(ControlType.Ping, new EmptyMessage(), ct); }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                RemoteWindow.GpuLog($"[canlılık] kalp atışı gönderilemedi: {ex.GetType().Name}: {ex.Message} → bağlantı ölü sayılıyor.");
                try { await conn.DisposeAsync(); } catch { }
            }
        }, null, KalpAtisiAraligiMs, KalpAtisiAraligiMs);
        ct.Register(() => { try { t.Dispose(); } catch { } });
    }

    /// <summary>
    /// Cancels the current loops and timer, disposes the current connection, then runs ConnectAsync
    /// again with the given parameters.
    /// </summary>
    [Obsolete("Geri alındı: siyah ekran gerilemesi. Kullanmadan önce gerçek testle doğrula.")]
    public async Task ReconnectAsync(string serverUrl, string displayName,
        bool allowInsecureTls = false, string myDeviceId = "", string? memberToken = null,
        string? licenseDeviceId = null, CancellationToken ct = default)
    {
        try { _cts?.Cancel(); } catch { }
        if (_conn is not null) { try { await _conn.DisposeAsync(); } catch { } _conn = null; }
        await ConnectAsync(serverUrl, displayName, allowInsecureTls, myDeviceId, memberToken, licenseDeviceId, ct);
    }
    
    /// <summary>
    /// Requires ConnectAsync to have run; the server replies with a DeviceList message handled in
    /// Dispatch.
    /// </summary>
    public Task RequestDeviceListAsync(string? query = null)
        => _conn!.SendControlAsync(ControlType.DeviceListRequest,
            new DeviceListRequest { Query = query }, default);
    
    /// <summary>
    /// Set by every ConnectToDeviceAsync call, also when it fails for lack of a connection; it is
    /// the last fallback target for a ConnectResult.
    /// </summary>
    public string? LastConnectDeviceId { get; private set; }

    /// <summary>
    /// Same-device connects are rejected for 15 s while a request is in flight; a reconnect is
    /// silently skipped if any request was started within 4.5 s.
    /// </summary>
    private const int ConnectInflightMs = 15_000;                                       
    private const int ReconnectInflightMs = 4_500;                                 
    private string? _inflightConnectDevice;
    private long _inflightConnectTick;
    /// <summary>
    /// True when the in-flight request was a reconnect; a user connect to the same device is then
    /// allowed through.
    /// </summary>
    private bool _inflightYenidenBaglanma;                                           

    /// <summary>
    /// Clearing only the device marks no request as in flight; the tick is not needed once the
    /// device is null.
    /// </summary>
    private void ClearInflightConnect() => _inflightConnectDevice = null;

    /// <summary>
    /// Drops the in-flight mark, the pending SRP handshake, the fallback password and every queued
    /// target, so a later ConnectResult without a target falls back to LastConnectDeviceId.
    /// </summary>
    public void ResetPendingConnect()
    {
        _inflightConnectDevice = null;
        _pendingSrp = null;
        _pendingPassword = "";
        while (_pendingConnectTargets.TryDequeue(out _)) { }
    }

    /// <summary>
    /// Removes every space, so "123 456" and "123456" compare equal; null or blank becomes an empty
    /// string.
    /// </summary>
    private static string NormCihazId(string? s) => string.IsNullOrWhiteSpace(s) ? "" : s.Replace(" ", "").Trim();

    /// <summary>
    /// Example: a request for "123 456" at tick 100000, then a non-reconnect call for "123456" at
    /// 105000: the ids match after normalising and 5000 &lt; 15000, so it throws with
    /// ceil(10000/1000) = 10 seconds left.
    /// </summary>
    public Task ConnectToDeviceAsync(string deviceId, string password, bool manuallyEntered = false,
        bool targetSupportsSrp = false, bool isReconnect = false)
    {
        var simdi = Environment.TickCount64;
        int pencere = isReconnect ? ReconnectInflightMs : ConnectInflightMs;
        if (_inflightConnectDevice is not null && simdi - _inflightConnectTick < pencere)
        {
            // A reconnect inside its 4.5 s window is dropped without error, whichever device is in
            // flight.
            if (isReconnect) return Task.CompletedTask;
            if (!_inflightYenidenBaglanma
                && string.Equals(NormCihazId(_inflightConnectDevice), NormCihazId(deviceId), StringComparison.OrdinalIgnoreCase))
            {
                int kalan = (int)Math.Ceiling((ConnectInflightMs - (simdi - _inflightConnectTick)) / 1000.0);
                RemoteWindow.GpuLog($"[connect] {deviceId} için cevap bekleyen istek var ({(simdi - _inflightConnectTick) / 1000} sn) — mükerrer istek atlandı");
                throw new InvalidOperationException(Loc.T("Msg_ConnectPending", kalan));
            }
        }
        // Bookkeeping is set before the connection check; on a closed connection only the
        // in-flight mark is undone.
        _inflightConnectDevice = deviceId;            
        _inflightConnectTick = simdi;
        _inflightYenidenBaglanma = isReconnect;
        _pendingPassword = password ?? "";                  
        _pendingPasswordsByDevice[deviceId] = _pendingPassword;          
        LastConnectDeviceId = deviceId;
        var c = _conn;
        if (c is null || c.State != WebSocketState.Open)
        {
            _inflightConnectDevice = null;
            return Task.FromException(new InvalidOperationException(Loc.T("Msg_NotConnected")));
        }
        // Enqueued before sending, so a ConnectResult arriving immediately can dequeue this
        // target.
        _pendingConnectTargets.Enqueue(deviceId);   
        // SRP is used only for a manually entered, nonempty password on a target that supports it;
        // only the public value A is sent, and the challenge is answered in HandleSrpChallenge.
        if (manuallyEntered && targetSupportsSrp && !string.IsNullOrEmpty(password))
        {
            var h = new SrpClientHandshake(password);
            // A single pending handshake is kept for all devices, so a new SRP connect replaces an
            // earlier pending one.
            _pendingSrp = new PendingConsoleSrp { DeviceId = deviceId, Handshake = h };
            return c.SendControlAsync(ControlType.ConnectRequest, new ConnectRequestMessage
            {
                TargetDeviceId = deviceId,
                SrpA = SrpParams.ToBase64(h.A),
            }, default);
        }
        // Otherwise the password itself goes in the ConnectRequest, and any earlier pending SRP
        // handshake is forgotten.
        _pendingSrp = null;
        return c.SendControlAsync(ControlType.ConnectRequest, new ConnectRequestMessage
        {
            TargetDeviceId = deviceId,
            Password = password,
        }, default);
    }
    
    /// <summary>
    /// The local session is dropped before the server is told, so peer frames that still arrive for
    /// it are discarded as belonging to an unknown session.
    /// </summary>
    public Task CloseSessionAsync(Guid sessionId, string reason = "user-closed")
    {
        OturumuBirak(sessionId);
        return _conn!.SendControlAsync(ControlType.SessionClosed, new SessionClosedMessage
        {
            SessionId = sessionId.ToString(),
            Reason = reason,
        }, default);
    }

    /// <summary>
    /// Local only: disposes the session's key, decoder and transports and ends its downloads,
    /// without any message to the server.
    /// </summary>
    public void OturumuBirak(Guid sessionId)
    {
        if (_rs.TryRemove(sessionId, out var s)) s.Dispose();
        IndirmeleriBitir(sessionId);
    }

    /// <summary>
    /// A closed session ends its downloads as failed: one already receiving is cancelled in the file
    /// manager, one still waiting for its start is released, so the download slot is freed.
    /// </summary>
    private void IndirmeleriBitir(Guid sessionId)
    {
        foreach (var kv in _downloadSessions)
        {
            if (kv.Value != sessionId) continue;
            _files.OnCancel(new FileCancelMessage { TransferId = kv.Key.ToString() });
            // The exception makes IndirmeyiSurdurAsync report the download as failed with the
            // cancel text and release its slot.
            if (_indirmeBekleyen.TryRemove(kv.Key, out var tcs)) tcs.TrySetException(new IOException(Loc.T("Msg_TransferCancelled")));
        }
    }

    /// <summary>
    /// Diagnostic counters: PeerSent counts messages handed to a transport, and the two Dropped
    /// counters count messages discarded for an unknown session or a key not yet derived.
    /// </summary>
    public int PeerSent;
    public int PeerDroppedNoSession;
    public int PeerDroppedNoKey;
    public bool LastSendWasDirect;

    /// <summary>
    /// How long a direct line may stay silent after its first send before it is treated as deaf.
    /// </summary>
    private const int DirectKanitSuresiMs = 2500;

    /// <summary>
    /// True means the caller must not use the given transport. Example: first direct send at tick
    /// 10000, nothing received, now 12600: 2600 &gt;= 2500, so the line is dropped and direct is
    /// banned for the session. Any receive at all returns false.
    /// </summary>
    private bool SagirHatBirakildiMi(Guid sid, RemoteSession s, IRentaZaTransport? direct)
    {
        if (Volatile.Read(ref s.DirectSonAlimTick) != 0) return false;                 
        long ilk = Volatile.Read(ref s.DirectIlkGonderimTick);
        if (ilk == 0 || Environment.TickCount64 - ilk < DirectKanitSuresiMs) return false;           
        // The session's line changed after the caller read it; the stale transport is rejected
        // without touching the new one.
        if (!ReferenceEquals(s.Direct, direct)) return true;      
        s.Direct = null;                                                  
        s.DirectYasak = true;                                            
        try { direct!.Abort(); _ = direct.DisposeAsync(); } catch { }
        RemoteWindow.GpuLog($"[p2p] doğrudan hat SAĞIR ({DirectKanitSuresiMs} ms boyunca karşıdan hiçbir şey " +
            $"gelmedi) → bırakıldı, röle üzerinden devam (oturum {sid}).");
        return true;
    }

    
    /// <summary>
    /// Reading State can throw once the connection is disposed; that counts as closed.
    /// </summary>
    private bool SunucuAcik
    {
        get
        {
            try { return _conn is not null && _conn.State == WebSocketState.Open; }
            catch { return false; }
        }
    }
    /// <summary>
    /// A UDP line counts as lasting when it is marked persistent and heard within 6 s; any other
    /// direct line when something arrived within 10 s.
    /// </summary>
    public bool OturumP2pKaliciMi(Guid sid)
    {
        if (!_rs.TryGetValue(sid, out var s) || s.Direct is null) return false;
        if (s.Direct is UdpKanal u) return u.Kalici && u.TazeMi(6000);
        return Environment.TickCount64 - Volatile.Read(ref s.DirectSonAlimTick) < 10000;   
    }
    /// <summary>
    /// True as soon as any session meets the same test as OturumP2pKaliciMi.
    /// </summary>
    public bool P2pKaliciOturumVar
    {
        get
        {
            foreach (var kv in _rs)
            {
                var s = kv.Value;
                var d = s.Direct;
                if (d is UdpKanal u)                   
                {
                    if (u.Kalici && u.TazeMi(6000)) return true;
                    continue;
                }
                if (d is not null && System.Environment.TickCount64 - Volatile.Read(ref s.DirectSonAlimTick) < 10000)
                    return true;               
            }
            return false;
        }
    }

    
    /// <summary>
    /// Fast path for input; false tells the caller to use the relay. The message is wrapped once
    /// here and reused for the direct send.
    /// </summary>
    private bool TrySendP2pAyniBoru(Guid sid, RemoteSession s, byte[] innerPeerPayload, out Task task)
    {
        task = Task.CompletedTask;
        if (!s.Crypto.Ready) return false;
        var wrapped = s.Crypto.WrapPeer(innerPeerPayload);
        if (s.Direct is UdpKanal u)
        {
            // A UDP line silent for 8 s, or closed, is dropped entirely; this notifies the peer
            // and can start a retry.
            if (u.Kapandi || !u.TazeMi(8000)) { DogrudanHattiBirak(sid, "UDP sessiz/kapandı"); return false; }
            var simdi = Environment.TickCount64;
            // While the server is reachable, the relay is preferred when UDP is not fresh within 5
            // s, the video has moved to the relay, or head-of-line blocking exceeds 450 ms. A
            // non-persistent UDP line is never used here.
            if (!u.Kalici || (SunucuAcik && (!u.TazeMi(5000) || s.P2pVideoRoleTick != 0 || u.HolBlokSuresiMs > 450))) return false;
            long sonKare = Volatile.Read(ref s.SonKareAlimTick);
            // Frames stopped for 3.8 s after the first one, or nothing received directly for 4 s,
            // also send input via the relay while the server is up.
            if (SunucuAcik && s.IlkKareAlindi && sonKare != 0 && simdi - sonKare >= 3800) return false;
            if (SunucuAcik && simdi - Volatile.Read(ref s.DirectSonAlimTick) >= 4000L) return false;
                    LastSendWasDirect = true;
            PeerSent++;
            task = u.SendGirdiPeerAsync(sid, wrapped);
            return true;
        }
        // A LAN TCP line is used without those checks; a failed send falls back inside
        // SendDirectInputWithFallbackAsync.
        if (s.Direct is not null)
        {
            LastSendWasDirect = true;
            PeerSent++;
            task = SendDirectInputWithFallbackAsync(sid, s, s.Direct, wrapped, innerPeerPayload);
            return true;
        }
        return false;
    }

    
    /// <summary>
    /// On failure it clears the line only if it is still the session's line, reports the relay
    /// route, disposes the transport and resends the plain payload over the relay, wrapped again by
    /// SendSecureRelay.
    /// </summary>
    private async Task SendDirectInputWithFallbackAsync(Guid sid, RemoteSession s, IRentaZaTransport direct,
        byte[] wrapped, byte[] innerPeerPayload)
    {
        try { await direct.SendPeerRawAsync(sid, wrapped).ConfigureAwait(false); }
        catch
        {
            if (ReferenceEquals(s.Direct, direct)) { s.Direct = null; BildirHat(sid, "Sunucu"); }
            try { direct.Abort(); await direct.DisposeAsync().ConfigureAwait(false); } catch { }
            if (SunucuAcik) await SendSecureRelay(sid, innerPeerPayload).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// General path for control messages. It checks session and key, wraps once, rejects a deaf
    /// line, filters UDP, then tries direct. On an exception it falls through to the relay with the
    /// same wrapped bytes. If the server is down it uses a persistent open UDP line; otherwise the
    /// message is dropped, though PeerSent was still counted.
    /// </summary>
    private async Task SendSecure(Guid sid, byte[] innerPeerPayload)
    {
        if (!_rs.TryGetValue(sid, out var s)) { PeerDroppedNoSession++; return; }
        if (!s.Crypto.Ready) { PeerDroppedNoKey++; return; }
        var wrapped = s.Crypto.WrapPeer(innerPeerPayload);
        var direct = s.Direct;
        if (direct is not null && SagirHatBirakildiMi(sid, s, direct)) direct = null;
        // UDP is used here only when persistent, open and heard within 6 s, and, while the server
        // is up, only if video is not on the relay and head-of-line blocking is at most 450 ms.
        if (direct is UdpKanal u) { if (!u.Kalici || u.Kapandi || !u.TazeMi(6000) || (SunucuAcik && (s.P2pVideoRoleTick != 0 || u.HolBlokSuresiMs > 450))) direct = null; }
        if (direct is not null)
        {
            try
            {
                LastSendWasDirect = true;
                PeerSent++;
                // Only the first direct send sets this tick (compare with 0), and the deaf check
                // measures from it.
                Interlocked.CompareExchange(ref s.DirectIlkGonderimTick, Environment.TickCount64, 0);
                await direct.SendPeerRawAsync(sid, wrapped);
                return;
            }
            catch
            {
                // Only the line that failed is cleared, so a newer line installed meanwhile stays.
                if (ReferenceEquals(s.Direct, direct)) s.Direct = null;
                try { await direct.DisposeAsync(); } catch { }
                Console.WriteLine($"[p2p] Doğrudan hat gönderimde koptu, sunucu-üzerinden akışa dönüldü (oturum {sid}).");
            }
        }
        LastSendWasDirect = false;
        PeerSent++;
        if (SunucuAcik) await _conn!.SendPeerRawAsync(sid, wrapped);
        else if (s.Direct is UdpKanal u2 && u2.Kalici && !u2.Kapandi) await u2.SendGirdiPeerAsync(sid, wrapped);
    }

    /// <summary>
    /// Relay only; returns a completed task without sending when the session is unknown, the key is
    /// not ready or the server is down.
    /// </summary>
    private Task SendSecureRelay(Guid sid, byte[] innerPeerPayload)
    {
        if (!_rs.TryGetValue(sid, out var s)) { PeerDroppedNoSession++; return Task.CompletedTask; }
        if (!s.Crypto.Ready) { PeerDroppedNoKey++; return Task.CompletedTask; }
        if (!SunucuAcik) return Task.CompletedTask;
        PeerSent++;
        return _conn!.SendPeerRawAsync(sid, s.Crypto.WrapPeer(innerPeerPayload));
    }
    
    /// <summary>
    /// When the session's line was UDP at the call and the server is up, the message is also sent
    /// over the relay, so the peer may receive it twice.
    /// </summary>
    private async Task SendFileControlAsync(Guid sid, byte[] innerPeerPayload)
    {
        if (!_rs.TryGetValue(sid, out var s)) return;
        var asil = s.Direct;
        await SendSecure(sid, innerPeerPayload);
        if (asil is UdpKanal && SunucuAcik)
        {
            try { await SendSecureRelay(sid, innerPeerPayload); } catch { }
            return;
        }
    }

    
    /// <summary>
    /// Keeps clipboard messages in order by generation. A LAN TCP line goes through SendSecure. A
    /// fresh persistent UDP line goes through SendSecure, plus a delayed relay copy if
    /// unacknowledged. Otherwise the relay is used, or SendSecure when the server is down.
    /// </summary>
    private async Task SendClipboardOrderedAsync(Guid sid, byte[] innerPeerPayload)
    {
        if (!_rs.TryGetValue(sid, out var s) || !s.Crypto.Ready) return;
        // Each ordered clipboard send bumps the generation; a delayed relay copy of an older
        // message is skipped once a newer one has been sent.
        long nesil = Interlocked.Increment(ref s.GidenPanoNesli);            
        var direct = s.Direct;
        if (direct is not null && SagirHatBirakildiMi(sid, s, direct)) direct = null;
        if (direct is not null && direct is not UdpKanal)                            
        {
            await SendSecure(sid, innerPeerPayload);          
            return;
        }
        // UDP qualifies when persistent, open, fresh within 5 s and, while the server is up, heard
        // within 4 s.
        if (direct is UdpKanal uk && uk.Kalici && !uk.Kapandi && uk.TazeMi(5000) &&
            (!SunucuAcik || Environment.TickCount64 - Volatile.Read(ref s.DirectSonAlimTick) < 4000))
        {
            uint siraBas = uk.SonrakiGonderimSirasi;
            await SendSecure(sid, innerPeerPayload);                                      
            uint siraSon = uk.SonrakiGonderimSirasi;
            // The UDP sequence moving means this message really went out on UDP. Example: 40
            // before, 41 after; 180 ms later, if GonderimOnaylandiMi(40, 41) is false and no newer
            // clipboard send happened, a relay copy is sent.
            if (SunucuAcik && siraSon != siraBas)
            {
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await Task.Delay(180).ConfigureAwait(false);
                        if (!_rs.TryGetValue(sid, out var anlik) || !ReferenceEquals(anlik, s)) return;            
                        if (Volatile.Read(ref s.GidenPanoNesli) != nesil) return;        
                        if (!uk.GonderimOnaylandiMi(siraBas, siraSon))
                            await SendSecureRelay(sid, innerPeerPayload).ConfigureAwait(false);
                    }
                    catch { }
                });
            }
            return;
        }
        if (SunucuAcik) await SendSecureRelay(sid, innerPeerPayload);             
        else await SendSecure(sid, innerPeerPayload);
    }

    
    /// <summary>
    /// Tells the peer over the relay while the key is ready, clears the line and the candidate,
    /// bans direct when the reason contains the word tested here, reports the relay route and
    /// retries unless banned.
    /// </summary>
    private void DogrudanHattiBirak(Guid sid, string neden)
    {
        if (!_rs.TryGetValue(sid, out var s)) return;
        var d = s.Direct;
        if (d is null) return;
        if (s.Crypto.Ready) _ = SendSecureRelay(sid, Codec.EncodePeer(PeerType.P2pBackToServer, new EmptyMessage()));
        s.Direct = null;
        s.DirectAday = null;                                                 
        if (neden.Contains("sağır", StringComparison.OrdinalIgnoreCase)) s.DirectYasak = true;
        try { d.Abort(); _ = d.DisposeAsync(); } catch { }
        BildirHat(sid, "Sunucu");
        RemoteWindow.GpuLog($"[p2p] doğrudan hat bırakıldı ({neden}) → oturum röleden sürecek (oturum {sid}).");
        if (!s.DirectYasak) P2pYenidenDene(sid, s);
    }

    /// <summary>
    /// The route label is "Sunucu", "P2P (UDP)" or "P2P (LAN)", as produced by OturumHatTuru or
    /// passed in.
    /// </summary>
    public event Action<Guid, string>? RouteChanged;

    /// <summary>
    /// Raises RouteChanged locally and sends a fire-and-forget HatDurum message to the server; a
    /// null label is computed from the current line.
    /// </summary>
    private void BildirHat(Guid sid, string? hat = null)
    {
        hat ??= OturumHatTuru(sid);
        RouteChanged?.Invoke(sid, hat);
        if (_conn is null) return;
        _ = _conn.SendControlAsync(ControlType.HatDurum, new HatDurumMessage
        {
            SessionId = sid.ToString("D"),
            Hat = hat,
        });
    }

    /// <summary>
    /// Only the active line counts; an unproven candidate still reports the relay.
    /// </summary>
    public string OturumHatTuru(Guid sid)
    {
        if (!_rs.TryGetValue(sid, out var s)) return "Sunucu";
        var d = s.Direct;
        if (d is null) return "Sunucu";
        if (d is UdpKanal) return "P2P (UDP)";
        return "P2P (LAN)";
    }

    public bool OturumDogrudanHatAktifMi(Guid sid) => _rs.TryGetValue(sid, out var s) && s.Direct is not null;

    /// <summary>
    /// For UDP the channel's own last-receive tick is used, for other lines the session's tick; the
    /// default allows 6 s of silence.
    /// </summary>
    public bool OturumP2pPaketiTazeMi(Guid sid, int azamiSessizlikMs = 6000)
    {
        if (!_rs.TryGetValue(sid, out var s) || s.Direct is null) return false;
        if (s.Direct is UdpKanal u) return Environment.TickCount64 - u.SonAlimTick < azamiSessizlikMs;   
        return Environment.TickCount64 - Volatile.Read(ref s.DirectSonAlimTick) < azamiSessizlikMs;
    }
    /// <summary>
    /// Public entry to drop the direct line; a reason containing the ban word also bans direct for
    /// the session.
    /// </summary>
    public void OturumRoleyeDus(Guid sid, string neden) => DogrudanHattiBirak(sid, neden);
    
    public Task SendMouseMove(Guid sid, int nx, int ny)
        => SendSecureInput(sid, Codec.EncodePeer(PeerType.MouseMove, new MouseMoveMessage { Nx = nx, Ny = ny }));

    private Task SendHizliGirdi(Guid sid, byte[] innerPeerPayload) => SendSecureInput(sid, innerPeerPayload);

    /// <summary>
    /// Tries the direct fast path first; with no usable direct line and the server down, the input
    /// is dropped.
    /// </summary>
    private Task SendSecureInput(Guid sid, byte[] innerPeerPayload)
    {
        if (_rs.TryGetValue(sid, out var s) && TrySendP2pAyniBoru(sid, s, innerPeerPayload, out var t)) return t;
        if (!SunucuAcik) return Task.CompletedTask;
        return SendSecureRelay(sid, innerPeerPayload);
    }
    
    public Task SendMouseButton(Guid sid, int nx, int ny, MouseButtonKind btn, bool down)
        => SendSecureInput(sid, Codec.EncodePeer(PeerType.MouseButton,
            new MouseButtonMessage { Nx = nx, Ny = ny, Button = btn, Down = down }));
    
    public Task SendMouseWheel(Guid sid, int delta)
        => SendSecureInput(sid, Codec.EncodePeer(PeerType.MouseWheel, new MouseWheelMessage { Delta = delta }));
    
    public Task SendKey(Guid sid, int vk, bool down, bool extended, int? locks = null)
        => SendSecureInput(sid, Codec.EncodePeer(PeerType.KeyEvent,
            new KeyEventMessage { VirtualKey = vk, Down = down, Extended = extended, Locks = locks }));
    
    /// <summary>
    /// With a UDP line and the server up, the monitor choice is also sent over the relay, so it can
    /// arrive twice.
    /// </summary>
    public Task SendSelectMonitor(Guid sid, int index)
    {
        var payload = Codec.EncodePeer(PeerType.SelectMonitor, new SelectMonitorMessage { Index = index });
        var t = SendSecureInput(sid, payload);
        if (_rs.TryGetValue(sid, out var s) && s.Direct is UdpKanal && SunucuAcik)
            _ = SendSecureRelay(sid, payload);                        
        return t;
    }
    /// <summary>
    /// Settings and commands go through SendSecure, which rejects a deaf line and falls back to the
    /// relay when a direct send throws.
    /// </summary>
    public Task SendSelectCodec(Guid sid, string codec)
        => SendSecure(sid, Codec.EncodePeer(PeerType.SelectCodec, new SelectCodecMessage { Codec = codec }));
    
    public Task SendSelectQuality(Guid sid, int level)
        => SendSecure(sid, Codec.EncodePeer(PeerType.SelectQuality, new SelectQualityMessage { Level = level }));
    public Task SendSelectAudio(Guid sid, bool on)
        => SendSecure(sid, Codec.EncodePeer(PeerType.SelectAudio, new SelectAudioMessage { On = on }));
    public Task SendSelectMic(Guid sid, bool on)
        => SendSecure(sid, Codec.EncodePeer(PeerType.SelectMic, new SelectMicMessage { On = on }));
    public Task SendPrivacyScreen(Guid sid, bool on, string? byName, int mode = 0)
        => SendSecure(sid, Codec.EncodePeer(PeerType.PrivacyScreen, new PrivacyScreenMessage { On = on, ByName = byName, Mode = mode }));
    
    public Task SendFreezeInput(Guid sid, bool on)
        => SendSecure(sid, Codec.EncodePeer(PeerType.FreezeInput, new FreezeInputMessage { On = on }));
    
    public Task SendTargetSize(Guid sid, int maxDim)
        => SendSecure(sid, Codec.EncodePeer(PeerType.SetTargetSize, new SetTargetSizeMessage { MaxDim = maxDim }));

    
    /// <summary>
    /// The command string is passed through to the peer as given.
    /// </summary>
    public Task SendSysCommand(Guid sid, string command)
        => SendSecure(sid, Codec.EncodePeer(PeerType.SysCommand, new SysCommandMessage { Command = command }));

    
    public Task SendChat(Guid sid, string from, string text)
        => SendSecure(sid, Codec.EncodePeer(PeerType.Chat, new ChatMessage { From = from, Text = text }));

    
    private int _dropReqSayac;
    /// <summary>
    /// The waiter is registered before sending, so a fast reply is not missed. An empty string
    /// means timeout, send failure or an empty reply; the finally removes the waiter in every case.
    /// </summary>
    public async Task<string> QueryDropTargetAsync(Guid sid, int nx, int ny, TimeSpan timeout)
    {
        // Interlocked increment keeps ids unique under concurrent calls; 0 is never produced, as
        // it is reserved for replies without an id.
        int reqId = Interlocked.Increment(ref _dropReqSayac);
        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        _dropBekleyen[reqId] = tcs;
        try
        {
            await SendSecureInput(sid, Codec.EncodePeer(PeerType.DropTargetQuery,
                new DropTargetQueryMessage { ReqId = reqId, Nx = nx, Ny = ny }));
            return await Task.WhenAny(tcs.Task, Task.Delay(timeout)) == tcs.Task ? tcs.Task.Result : "";
        }
        catch { return ""; }
        finally { _dropBekleyen.TryRemove(reqId, out _); }
    }

    
    /// <summary>
    /// A newer query for the same session completes the older one with an empty list; timeout or
    /// failure also gives an empty list.
    /// </summary>
    public async Task<List<SelectionEntry>> QuerySelectionAsync(Guid sid, int nx, int ny, TimeSpan timeout)
    {
        var tcs = new TaskCompletionSource<List<SelectionEntry>>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (_secimBekleyen.TryGetValue(sid, out var eski)) eski.TrySetResult(new List<SelectionEntry>());

        _secimBekleyen[sid] = tcs;
        try
        {
            await SendSecureInput(sid, Codec.EncodePeer(PeerType.SelectionQuery,
                new SelectionQueryMessage { Nx = nx, Ny = ny }));                                                    
            return await Task.WhenAny(tcs.Task, Task.Delay(timeout)) == tcs.Task
                ? tcs.Task.Result : new List<SelectionEntry>();
        }
        catch { return new List<SelectionEntry>(); }
        finally { _secimBekleyen.TryRemove(new KeyValuePair<Guid, TaskCompletionSource<List<SelectionEntry>>>(sid, tcs)); }
    }
    private Task SendSecureClip(Guid sid, byte[] innerPeerPayload) => SendSecure(sid, innerPeerPayload);

    /// <summary>
    /// Announcements go through the ordered clipboard path, so a later one is never overtaken by a
    /// delayed relay copy of an earlier one.
    /// </summary>
    public Task SendClipboardAnnounce(Guid sid, ClipboardAnnounceMessage ann)
        => SendClipboardOrderedAsync(sid, Codec.EncodePeerZ(PeerType.ClipboardAnnounce, ann));   

    
    /// <summary>
    /// File-control path: with a UDP line and the server up, the drop list is sent both directly
    /// and over the relay.
    /// </summary>
    public Task SendDropFiles(Guid sid, DropFilesMessage m)
        => SendFileControlAsync(sid, Codec.EncodePeerZ(PeerType.DropFiles, m));

    
    private int _kaynakReqId;
    /// <summary>
    /// Same pattern as the drop query, but sent with SendSecure; null means timeout or send
    /// failure.
    /// </summary>
    public async Task<ClipboardAnnounceMessage?> QueryDragSourceAsync(Guid sid,
        System.Collections.Generic.List<string> paths, TimeSpan timeout)
    {
        int reqId = Interlocked.Increment(ref _kaynakReqId);
        var tcs = new TaskCompletionSource<ClipboardAnnounceMessage?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _kaynakBekleyen[reqId] = tcs;
        try
        {
            await SendSecureClip(sid, Codec.EncodePeer(PeerType.DragSourceQuery,
                new DragSourceQueryMessage { ReqId = reqId, Paths = paths }));
            return await Task.WhenAny(tcs.Task, Task.Delay(timeout)) == tcs.Task
                ? tcs.Task.Result : null;
        }
        catch { return null; }
        finally { _kaynakBekleyen.TryRemove(reqId, out _); }
    }
    /// <summary>
    /// Clip requests use the file-control path and can be duplicated over the relay when the line
    /// is UDP.
    /// </summary>
    public Task SendClipRequest(Guid sid, ClipRequestMessage req)
        => SendFileControlAsync(sid, Codec.EncodePeer(PeerType.ClipRequest, req));
    public Task SendClipRaw(Guid sid, byte[] innerPeerPayload) => SendClipboardOrderedAsync(sid, innerPeerPayload);

    
    /// <summary>
    /// Mic PCM goes through SendSecure, not the input fast path.
    /// </summary>
    public Task SendMic(Guid sid, byte[] pcm) => SendSecure(sid, Codec.EncodeMic(pcm));

    private long _kolcTick;
    private int _kolcSayi;
    private double _kolcOnayMs, _kolcCozMs, _kolcCizMs, _kolcEnBuyukToplam;
    /// <summary>
    /// Adds per-frame timings and logs the averages once a second, then resets. Ticks become ms as
    /// (b - a) * 1000 / Frequency; with a 10 MHz frequency, 25,000 ticks are 2.5 ms. The first call
    /// only opens the window.
    /// </summary>
    private void KareOlcumEkle(long t0, long t1, long t2, long t3)
    {
        double Ms(long a, long b) => (b - a) * 1000.0 / Stopwatch.Frequency;
        _kolcSayi++;
        _kolcOnayMs += Ms(t0, t1);
        _kolcCozMs += Ms(t1, t2);
        _kolcCizMs += Ms(t2, t3);
        var toplam = Ms(t0, t3);
        if (toplam > _kolcEnBuyukToplam) _kolcEnBuyukToplam = toplam;
        var simdi = Environment.TickCount64;
        if (_kolcTick == 0) { _kolcTick = simdi; return; }
        if (simdi - _kolcTick < 1000) return;
        RemoteWindow.GpuLog($"[kare] {_kolcSayi}/sn  onay={_kolcOnayMs / _kolcSayi:0.0}ms  çöz={_kolcCozMs / _kolcSayi:0.0}ms  " +
            $"çiz={_kolcCizMs / _kolcSayi:0.0}ms  toplam={(_kolcOnayMs + _kolcCozMs + _kolcCizMs) / _kolcSayi:0.0}ms  " +
            $"enBüyük={_kolcEnBuyukToplam:0}ms");
        _kolcTick = simdi;
        _kolcSayi = 0;
        _kolcOnayMs = _kolcCozMs = _kolcCizMs = 0;
        _kolcEnBuyukToplam = 0;
    }

    
    /// <summary>
    /// LAN TCP acks go through SendSecure; with the server down and a persistent UDP line, straight
    /// over that UDP channel; in every other case, including UDP with the server up, over the
    /// relay, which drops them when the server is down.
    /// </summary>
    public Task SendFrameAck(Guid sid)
    {
        if (_rs.TryGetValue(sid, out var s))
        {
            if (s.Direct is not null && s.Direct is not UdpKanal)
                return SendSecure(sid, Codec.EncodePeer(PeerType.FrameAck, new EmptyMessage()));
            if (!SunucuAcik && s.Direct is UdpKanal uKare && uKare.Kalici && !uKare.Kapandi && s.Crypto.Ready)
            {
                var innerKare = Codec.EncodePeer(PeerType.FrameAck, new EmptyMessage());
                var wrapped = s.Crypto.WrapPeer(innerKare);
                return uKare.SendPeerRawAsync(sid, wrapped);
            }
        }
        return SendSecureRelay(sid, Codec.EncodePeer(PeerType.FrameAck, new EmptyMessage()));
    }

    
    public event Action<FileOpResponseMessage>? FileOpResult;
    public Task SendFileOpAsync(Guid sid, string opId, string op, string path, string newName = "")
        => SendSecure(sid, Codec.EncodePeer(PeerType.FileOpRequest,
            new FileOpRequestMessage { OpId = opId, Op = op, Path = path, NewName = newName }));

    
    /// <summary>
    /// Raised right after the session key is derived; exceptions from handlers are swallowed.
    /// </summary>
    public event Action<Guid>? SessionKeyReady;
    /// <summary>
    /// Waits up to 200 x 25 ms = 5 s for the key, returning quietly if the session disappears;
    /// after that it sends anyway, and SendSecure drops the request if there is still no key.
    /// </summary>
    public async Task RequestFileListAsync(Guid sid, string? path = null)
    {
        for (int i = 0; i < 200; i++)
        {
            if (!_rs.TryGetValue(sid, out var s)) return;
            if (s.Crypto.Ready) break;
            await Task.Delay(25);
        }
        await SendSecureClip(sid, Codec.EncodePeer(PeerType.FileListRequest, new FileListRequestMessage { Path = path }));
    }

    
    /// <summary>
    /// Arguments are the transfer id, the file name and true for a download, false for an upload.
    /// </summary>
    public event Action<Guid, string, bool>? FileStarted;
    
    /// <summary>
    /// Registers the target and the session before raising FileStarted and returns the id at once;
    /// the request waits for the download slot. TrimEnd makes a folder path like "D:\data\" report
    /// the name "data".
    /// </summary>
    public Task<Guid> DownloadFileAsync(Guid sid, string remotePath, string localSavePath, bool uzerineYaz = false)
    {
        var tid = Guid.NewGuid();
        _downloadTargets[tid] = localSavePath;
        _downloadSessions[tid] = sid;
        FileStarted?.Invoke(tid, Path.GetFileName(remotePath.TrimEnd('\\', '/')), true);
        _ = IndirmeyiSurdurAsync(sid, tid, remotePath, localSavePath, uzerineYaz);
        return Task.FromResult(tid);
    }

    
    /// <summary>
    /// Downloads run one at a time. The slot is held until Completed, CancelTransfer or the
    /// session's close sets the waiter. A cancel made before the slot is acquired is honoured here.
    /// </summary>
    private async Task IndirmeyiSurdurAsync(Guid sid, Guid transferId, string remotePath, string localSavePath, bool uzerineYaz)
    {
        await _indirmeSirasi.WaitAsync();
        try
        {
            bool iptal;
            lock (_iptalEdilenler) { iptal = _iptalEdilenler.Remove(transferId); }
            // An entry missing from _downloadTargets is handled like a cancel: bookkeeping removed
            // and failure reported.
            if (iptal || !_downloadTargets.ContainsKey(transferId))
            {
                _downloadTargets.TryRemove(transferId, out _);
                _downloadSessions.TryRemove(transferId, out _);
                FileCompleted?.Invoke(transferId, localSavePath, false, Loc.T("Msg_TransferCancelled"));
                return;
            }
            // Registered before the request is sent, so a Completed event arriving quickly finds
            // the waiter.
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _indirmeBekleyen[transferId] = tcs;
            try
            {
                // SendSecure drops a request it cannot send, so a session that is gone or has no key
                // yet fails the download here instead of holding the slot.
                if (!_rs.TryGetValue(sid, out var s) || !s.Crypto.Ready) throw new IOException(Loc.T("Err_SessionNotReady"));
                await SendSecure(sid, Codec.EncodePeer(PeerType.FileDownloadRequest,
                    new FileDownloadRequestMessage { TransferId = transferId.ToString(), RemotePath = remotePath, Overwrite = uzerineYaz }));
                // Completes with the file manager's result or with false on cancel; a session
                // close throws instead and lands in the catch below.
                await tcs.Task;       
            }
            catch (Exception ex)
            {
                _downloadTargets.TryRemove(transferId, out _);
                _downloadSessions.TryRemove(transferId, out _);
                FileCompleted?.Invoke(transferId, localSavePath, false, ex.Message);
            }
            finally
            {
                _indirmeBekleyen.TryRemove(transferId, out _);
            }
        }
        finally
        {
            _indirmeSirasi.Release();
        }
    }
    
    /// <summary>
    /// Reuses yenidenTransferId when given. A session without a key fails at once, with
    /// FileCompleted raised and no slot taken.
    /// </summary>
    public Guid UploadFile(Guid sid, string localPath, string remoteTargetPath, CancellationToken ct = default,
        bool uzerineYaz = false, Guid? yenidenTransferId = null)
    {
        var transferId = yenidenTransferId ?? Guid.NewGuid();
        FileStarted?.Invoke(transferId, Path.GetFileName(localPath.TrimEnd('\\', '/')), false);
        if (!_rs.TryGetValue(sid, out var s) || !s.Crypto.Ready)
        {
            FileCompleted?.Invoke(transferId, localPath, false, Loc.T("Err_SessionNotReady"));
            return transferId;
        }
        _uploadSessions[transferId] = sid;
        _ = YuklemeyiSurdurAsync(sid, transferId, localPath, remoteTargetPath, uzerineYaz, ct);
        return transferId;
    }
    
    public event Action<Guid, Guid, string, string>? FileExists;
    public event Action<Guid, int, int>? FileRetrying;
    
    /// <summary>
    /// Retry delays: after attempt 1 it waits 1 s, after 2 it waits 6 s, after 3 it waits 9 s; the
    /// fourth failure gives up. An existing remote file, a cancel or the token ends it without
    /// retry.
    /// </summary>
    private async Task YuklemeyiSurdurAsync(Guid sid, Guid transferId, string localPath, string remoteTargetPath,
        bool overwrite, CancellationToken ct)
    {
        try
        {
            // Cancelled while waiting: the slot was never acquired, so it is not released.
            await _yuklemeSirasi.WaitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            FileCompleted?.Invoke(transferId, localPath, false, Loc.T("Msg_TransferCancelled"));
            _uploadSessions.TryRemove(transferId, out _);
            return;
        }
        bool iptal;
        lock (_iptalEdilenler) { iptal = _iptalEdilenler.Remove(transferId); }
        // Cancelled while queued: the slot is released here because the finally below is not
        // reached on this path.
        if (iptal)
        {
            _yuklemeSirasi.Release();
            FileCompleted?.Invoke(transferId, localPath, false, Loc.T("Msg_TransferCancelled"));
            _uploadSessions.TryRemove(transferId, out _);
            return;
        }
        try
        {
            int deneme = 1;
            while (true)
            {
                try
                {
                    await YuklemeyiBirKezDeneAsync(sid, transferId, localPath, remoteTargetPath, overwrite, ct);
                    FileCompleted?.Invoke(transferId, localPath, true, null);
                    return;                                  
                }
                catch (OperationCanceledException)
                {
                    FileCompleted?.Invoke(transferId, localPath, false, Loc.T("Msg_TransferCancelled"));
                    return;
                }
                catch (Exception ex)
                {
                    // The base exception text "__EXISTS__" marks a file already present at the
                    // target; FileCompleted reports failure, then FileExists lets the caller
                    // decide.
                    if (ex.GetBaseException().Message == "__EXISTS__")
                    {
                        FileCompleted?.Invoke(transferId, localPath, false, Loc.T("Ft_ExistsRemote"));
                        try { FileExists?.Invoke(transferId, sid, localPath, remoteTargetPath); } catch { }
                        return;
                    }
                    bool iptal2;
                    lock (_iptalEdilenler) { iptal2 = _iptalEdilenler.Remove(transferId); }
                    if (iptal2)
                    {
                        FileCompleted?.Invoke(transferId, localPath, false, Loc.T("Msg_TransferCancelled"));
                        return;
                    }
                    if (deneme >= EnFazlaYuklemeDenemesi || ct.IsCancellationRequested)
                    {
                        RemoteWindow.GpuLog($"[dosya] {transferId.ToString()[..8]} VAZGEÇİLDİ " +
                            $"({deneme} deneme): {ex.GetBaseException().Message}");
                        FileCompleted?.Invoke(transferId, localPath, false, ex.GetBaseException().Message);
                        return;
                    }
                    // A TimeoutException drops the direct line before the retry, so the next
                    // attempt starts on the relay.
                    if (ex is TimeoutException) DogrudanHattiBirak(sid, "aktarım onayı durdu");
                    RemoteWindow.GpuLog($"[dosya] {transferId.ToString()[..8]} deneme {deneme} başarısız: " +
                        $"{ex.GetBaseException().Message} → kaldığı yerden yeniden denenecek.");
                    FileRetrying?.Invoke(transferId, deneme, EnFazlaYuklemeDenemesi);
                    try { await Task.Delay(TimeSpan.FromSeconds(deneme == 1 ? 1 : 3 * deneme), ct); }
                    catch (OperationCanceledException)
                    {
                        FileCompleted?.Invoke(transferId, localPath, false, Loc.T("Msg_TransferCancelled"));
                        return;
                    }
                    deneme++;
                }
            }
        }
        finally
        {
            // Runs on every path after the slot was acquired: frees the slot and forgets the
            // transfer's session.
            _yuklemeSirasi.Release();
            _uploadSessions.TryRemove(transferId, out _);
        }
    }
    
    /// <summary>
    /// Each message of the transfer goes through SendSecure; a missing session or key throws, which
    /// counts as a failed attempt and is retried.
    /// </summary>
    private Task YuklemeyiBirKezDeneAsync(Guid sid, Guid transferId, string localPath, string remoteTargetPath,
        bool overwrite, CancellationToken ct)
    {
        return FileSender.SendAsync(
            async inner =>
            {
                if (!_rs.TryGetValue(sid, out var s) || !s.Crypto.Ready) throw new IOException(Loc.T("Err_SessionNotReady"));
                await SendSecure(sid, inner);
            },
            transferId, localPath, remoteTargetPath,
            (sent, total) => FileProgress?.Invoke(transferId, sent, total),
            ct, overwrite);
    }
    
    /// <summary>
    /// Marks the id cancelled for queued transfers, stops a running upload and download, releases a
    /// waiting download slot with false, and tells the peer over the relay only, which sends
    /// nothing when the server is down.
    /// </summary>
    public void CancelTransfer(Guid sid, Guid transferId)
    {
        lock (_iptalEdilenler) { _iptalEdilenler.Add(transferId); }
        FileSender.IptalEt(transferId);
        _files.OnCancel(new FileCancelMessage { TransferId = transferId.ToString() });
        if (_indirmeBekleyen.TryRemove(transferId, out var tcs)) tcs.TrySetResult(false);
        _ = SendSecureRelay(sid, Codec.EncodePeer(PeerType.FileCancel,
            new FileCancelMessage { TransferId = transferId.ToString() }));
    }

    
    /// <summary>
    /// The session comes from the transfer maps; an unknown transfer gives Guid.Empty, and the
    /// relay send then finds no session.
    /// </summary>
    public void CancelTransfer(Guid transferId) => CancelTransfer(OturumBul(transferId), transferId);

    
    /// <summary>
    /// Pauses or resumes both sides locally, then tells the peer over the relay if the transfer's
    /// session is known.
    /// </summary>
    public void PauseTransfer(Guid transferId, bool beklet)
    {
        FileSender.Beklet(transferId, beklet);
        _files.BekletmeAyarla(transferId, beklet);
        var sid = OturumBul(transferId);
        if (sid != Guid.Empty)
            _ = SendSecureRelay(sid, Codec.EncodePeer(PeerType.FilePause,
                new FilePauseMessage { TransferId = transferId.ToString(), Paused = beklet }));
    }
    
    /// <summary>
    /// Raised only for FilePause messages from the peer, not for local PauseTransfer calls.
    /// </summary>
    public event Action<Guid, bool>? FilePaused;
    
    /// <summary>
    /// Uploads are checked before downloads; Guid.Empty when neither map has the id.
    /// </summary>
    private Guid OturumBul(Guid transferId)
        => _uploadSessions.TryGetValue(transferId, out var u) ? u
         : _downloadSessions.TryGetValue(transferId, out var d) ? d : Guid.Empty;
    
    /// <summary>
    /// Counts type-load failures, or a missing file whose name contains "RentaZa", as a version
    /// mismatch.
    /// </summary>
    private static bool SurumUyusmazligiMi(Exception ex)
        => ex is TypeLoadException or MissingMemberException or BadImageFormatException or System.IO.FileLoadException
           || (ex is FileNotFoundException fnf && (fnf.FileName?.Contains("RentaZa", StringComparison.OrdinalIgnoreCase) ?? false));

    /// <summary>
    /// Static flag, so the broken-install warning is shown once per process.
    /// </summary>
    private static int _bozukKurulumBildirildi;
    /// <summary>
    /// Interlocked.Exchange lets only the first caller through even under a race; the UI warning is
    /// posted to the dispatcher without waiting.
    /// </summary>
    private static void BozukKurulumBirKezBildir(Exception ex)
    {
        if (Interlocked.Exchange(ref _bozukKurulumBildirildi, 1) != 0) return;
        var ayrinti = $"★ KURULUM BOZUK (sürüm uyuşmazlığı): {ex.GetType().Name}: {ex.Message} — " +
            "sunucu mesajlarının HİÇBİRİ işlenemiyor, bu yüzden uzak ekran gelmez.";
        RemoteWindow.GpuLog("[konsol] " + ayrinti);
        try { UpdateService.Log(ayrinti); } catch { }           
        try { Application.Current?.Dispatcher.BeginInvoke(() => App.KurulumBozukUyar("?")); } catch { }
    }

    /// <summary>
    /// Frames are dispatched one at a time on this loop. An exception from one message is logged
    /// and the frame skipped, so a single bad message does not end the loop. A null frame means the
    /// connection closed.
    /// </summary>
    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var frame = await _conn!.ReceiveFrameAsync(ct);
                if (frame is null) break;
                try { Dispatch(frame.Value); }
                catch (Exception exIc)
                {
                    // Type-load style failures are reported once and the frame skipped, since
                    // every later message would fail the same way.
                    if (SurumUyusmazligiMi(exIc)) { BozukKurulumBirKezBildir(exIc); continue; }
                    Panel.RemoteWindow.GpuLog("[konsol] Sunucu mesajı işlenemedi (atlandı): " + exIc.GetType().Name + ": " + exIc.Message);
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // The root cause is appended only when it differs from the outer exception.
            var ic = ex.GetBaseException();
            RemoteWindow.GpuLog("[kopma] sunucu bağlantısı düştü: " + ex.GetType().Name + ": " + ex.Message +
                (ic != null && !ReferenceEquals(ic, ex) ? " | kök: " + ic.GetType().Name + ": " + ic.Message : ""));
        }
        finally
        {
            // Clears the in-flight connect, moves sessions with a live UDP line onto it, then
            // raises Disconnected.
            ClearInflightConnect();                               
            P2pGoruntuSunucuDustu();
            Disconnected?.Invoke(Loc.T("Err_ServerClosed"));
        }
    }

    /// <summary>
    /// Handles frames from the server connection and from direct receive loops. Peer frames for an
    /// unknown session are dropped; KeyExchange derives the key; EncryptedPeer is decrypted and
    /// passed to HandleInnerPeer; other peer types are ignored.
    /// </summary>
    private void Dispatch(RentaZaFrame frame)
    {
        if (frame.Channel == Channel.Peer)
        {
            var peerType = Codec.PeekPeerType(frame.Payload);
            if (!_rs.TryGetValue(frame.SessionId, out var s))
            {
                UyariKisitli(ref _sonBilinmeyenOturumTick,
                    $"[peer] bilinmeyen oturum {frame.SessionId} → çerçeve atıldı (tip={peerType})");
                return;
            }
            if (peerType == PeerType.KeyExchange)
            {
                var ke = Codec.DecodePeer<KeyExchangeMessage>(frame.Payload);
                try
                {
                    // Uses the peer's public key, the password chosen when the session began and
                    // the announced KDF. Any exception here is swallowed, leaving the key not
                    // ready, so later sends for the session are dropped.
                    s.Crypto.DeriveKey(ke.PublicKey, s.Password, ke.Kdf);
                    try { SessionKeyReady?.Invoke(frame.SessionId); } catch { }
                    // Once keyed, LAN TCP is tried if any target is known, and our NAT candidates
                    // are gathered and sent for hole punching.
                    if (s.LanTcpAdaylar.Count > 0 || !string.IsNullOrEmpty(s.DirectEndpoint))
                        _ = TryDirectConnectAsync(frame.SessionId, s);
                    _ = NatAdaylariniBildirAsync(frame.SessionId, s);
                }
                catch { }
            }
            else if (peerType == PeerType.EncryptedPeer)
            {
                var inner = s.Crypto.UnwrapPeer(frame.Payload);
                // The log is limited to one line per second so a stream of bad frames cannot flood
                // the console.
                if (inner is null) { UyariKisitli(ref _sonCozulemediTick, $"[peer] çerçeve ÇÖZÜLEMEDİ (anahtar hazır={s.Crypto.Ready}) oturum={frame.SessionId}"); return; }
                HandleInnerPeer(frame.SessionId, inner);
            }
            return;
        }
        var controlType = Codec.PeekControlType(frame.Payload);
        switch (controlType)
        {
            case ControlType.Error:
            {
                var e = Codec.DecodeControl<ErrorMessage>(frame.Payload);
                ServerError?.Invoke(e.Code ?? "", e.Message ?? "");
                break;
            }
            case ControlType.Welcome:
            {
                var w = Codec.DecodeControl<WelcomeMessage>(frame.Payload);
                // Relay host and port used by KonsolUdpRoleBaslat; a session begun before Welcome
                // falls back to UdpRole.HostBrandingden().
                _udpRelayHost = w.UdpRelayHost;
                _udpRelayPort = w.UdpRelayPort;
                break;
            }
            case ControlType.DeviceList:
            {
                var list = Codec.DecodeControl<DeviceListMessage>(frame.Payload);
                DeviceListReceived?.Invoke(list.Devices);
                break;
            }
            case ControlType.DevicePresence:
            {
                var p = Codec.DecodeControl<DevicePresenceMessage>(frame.Payload);
                
                // A presence update for the device being connected clears the in-flight mark,
                // ignoring spaces and case in the ids.
                if (_inflightConnectDevice is not null
                    && string.Equals(NormCihazId(_inflightConnectDevice), NormCihazId(p.DeviceId), StringComparison.OrdinalIgnoreCase))
                    ClearInflightConnect();
                PresenceChanged?.Invoke(p);
                break;
            }
            case ControlType.SrpChallenge:
            {
                var ch = Codec.DecodeControl<SrpChallengeMessage>(frame.Payload);
                HandleSrpChallenge(ch);
                break;
            }
            case ControlType.ConnectResult:
            {
                var r = Codec.DecodeControl<ConnectResultMessage>(frame.Payload);
                
                // Each result dequeues one target. Example: connect to A, then B; a first result
                // without a target is attributed to A.
                ClearInflightConnect();
                _pendingConnectTargets.TryDequeue(out var gonderilenCihaz);
                
                var hedef = string.IsNullOrEmpty(r.TargetDeviceId) ? (gonderilenCihaz ?? LastConnectDeviceId) : r.TargetDeviceId;
                if (string.IsNullOrEmpty(r.TargetDeviceId) && !string.IsNullOrEmpty(hedef))
                    r = r with { TargetDeviceId = hedef };
                if (r.Ok && Guid.TryParse(r.SessionId, out var sid))
                {
                    // While an SRP handshake is pending, an Ok result must carry an M2 that
                    // matches one of the computed candidates.
                    if (_pendingSrp is not null)
                    {
                        // On a missing or mismatched M2 the session is not started and the result is
                        // reported as failed with reason "srp-m2-mismatch".
                        if (!VerifySrpM2(r.SrpM2 ?? "")) { _pendingSrp = null; ConnectResult?.Invoke(r with { Ok = false, Reason = "srp-m2-mismatch" }); break; }
                    }
                    // The handshake is cleared on every result, so it is never checked against a
                    // later one.
                    _pendingSrp = null;    
                    BeginSecureSession(sid, r.DirectEndpoint, r.UdpRelayCookie, r.DirectEndpoints, hedef, r.PeerPublicIp);
                }
                else _pendingSrp = null;      
                // Raised after the session is registered, so handlers can already look it up;
                // sends still wait on the key exchange.
                ConnectResult?.Invoke(r);
                break;
            }
            case ControlType.SessionClosed:
            {
                var m = Codec.DecodeControl<SessionClosedMessage>(frame.Payload);
                // Server-side close: disposes the local session and fails its downloads before
                // SessionClosed is raised.
                if (Guid.TryParse(m.SessionId, out var sid) && _rs.TryRemove(sid, out var s)) s.Dispose();
                IndirmeleriBitir(sid);
                SessionClosed?.Invoke(m.SessionId, m.Reason);
                break;
            }
            case ControlType.TrialStatus:
            {
                var m = Codec.DecodeControl<TrialStatusMessage>(frame.Payload);
                if (Guid.TryParse(m.SessionId, out var sid3))
                    TrialStatusReceived?.Invoke(sid3, m.RemainingSeconds);
                break;
            }
            
        }
    }

    /// <summary>
    /// Replaces any session with the same id, picks the password, collects LAN TCP targets and
    /// remembered NAT endpoints, registers the session, starts the UDP relay, and sends our public
    /// key over the control connection; the peer's KeyExchange reply derives the key in Dispatch.
    /// </summary>
    private void BeginSecureSession(Guid sid, string? directEndpoint, string? udpRelayCookie = null,
        string[]? directEndpoints = null, string? targetDeviceId = null, string? peerPublicIp = null)
    {
        if (_rs.TryRemove(sid, out var eski)) eski.Dispose();             
                                                                            
        
        var kimlik = !string.IsNullOrEmpty(targetDeviceId) ? targetDeviceId : LastConnectDeviceId;
        // The per-device password wins; otherwise the last password given to ConnectToDeviceAsync
        // is used.
        string pass = !string.IsNullOrEmpty(kimlik)
                        && _pendingPasswordsByDevice.TryGetValue(kimlik, out var sifre)
            ? sifre
            : _pendingPassword;

        var s = new RemoteSession { Password = pass, DirectEndpoint = directEndpoint, DeviceId = kimlik };
        // The endpoint list plus the single direct endpoint are passed to LanTcpAday.Topla with
        // 47990 as the port argument; the dictionary keys remove duplicates.
        foreach (var a in LanTcpAday.Topla((directEndpoints ?? Array.Empty<string>()).Concat(new[] { directEndpoint }), 47990))
            s.LanTcpAdaylar.TryAdd(a, 0);
        Console.WriteLine(s.LanTcpAdaylar.IsEmpty
            ? $"[p2p] LAN TCP adayı yok — UDP delme / sunucu (oturum {sid})."
            : $"[p2p] LAN TCP denenecek: {string.Join(" ", s.LanTcpAdaylar.Keys)} (oturum {sid}).");
        if (!string.IsNullOrEmpty(kimlik))
        {
            // The peer's public IP is recorded, then remembered WAN candidates and the last proven
            // endpoint for the device are loaded.
            P2pWanHafiza.TekilIpGozlemle(kimlik, peerPublicIp);
            var gecmis = P2pWanHafiza.BaslangicAdaylariAl(kimlik, out var son);
            foreach (var a in gecmis) s.KarsiAdaylar.TryAdd(a, 0);          
            // An endpoint proven in this client (from _sonP2pUc) is preferred over the one stored
            // in the WAN memory.
            if (_sonP2pUc.TryGetValue(kimlik, out var disUc))
            {
                s.KanitliUc = disUc;
                s.KarsiAdaylar.TryAdd(disUc, 0);
            }
            else if (!string.IsNullOrEmpty(son)) s.KanitliUc = son;
            if (gecmis.Length > 0) RemoteWindow.GpuLog($"[nat] cihaz WAN geçmişi yüklendi ({kimlik}): {string.Join(" ", gecmis)}");
        }
        s.ClipAssembler.Ready += (ann, eager) => ClipboardReceived?.Invoke(sid, ann, eager);
        // Registered before the key exchange is sent, so a fast reply finds the session.
        _rs[sid] = s;
        // Every session starts on the relay route until a direct line proves itself.
        BildirHat(sid, "Sunucu");                                                   
        KonsolUdpRoleBaslat(sid, s, udpRelayCookie);
        // Sent unwrapped and unawaited over the control connection, since there is no session key
        // yet.
        _conn!.SendPeerAsync(sid, PeerType.KeyExchange,
            new KeyExchangeMessage { PublicKey = s.Crypto.ExportPublicKey(), Kdf = s.Crypto.IlanEdilenKdf });
    }

    
    /// <summary>
    /// One SRP handshake for all devices; replaced by each SRP connect and cleared on ConnectResult
    /// and ResetPendingConnect.
    /// </summary>
    private PendingConsoleSrp? _pendingSrp;
    private sealed class PendingConsoleSrp
    {
        public required string DeviceId;
        public required SrpClientHandshake Handshake;
        
        /// <summary>
        /// One entry per answered slot, holding the shared secret S and the proof M1, so the
        /// server's M2 can be checked against any slot.
        /// </summary>
        public readonly List<(string SlotId, BigInteger S, byte[] M1)> Candidates = new();
    }
    /// <summary>
    /// Computes a proof for every offered slot, using an identity built from the device id and slot
    /// id; a slot whose values fail to parse or compute is skipped. Proofs are sent only if at
    /// least one succeeded, and candidates accumulate over repeated challenges.
    /// </summary>
    private void HandleSrpChallenge(SrpChallengeMessage msg)
    {
        if (_pendingSrp is null) return;
        var proof = new SrpProofMessage { SessionId = msg.SessionId };
        foreach (var c in msg.Slots)
        {
            try
            {
                var identity = SrpParams.SlotIdentity(_pendingSrp.DeviceId, c.SlotId);
                var salt = SrpParams.FromBase64ToBytes(c.Salt);
                var bPub = SrpParams.FromBase64ToBigInteger(c.ServerB);
                BigInteger s;
                var m1 = _pendingSrp.Handshake.ComputeCandidateM1(identity, salt, bPub, out s);
                _pendingSrp.Candidates.Add((c.SlotId, s, m1));
                proof.Proofs.Add(new SrpSlotProof { SlotId = c.SlotId, ClientM1 = SrpParams.ToBase64(m1) });
            }
            catch { }
        }
        if (proof.Proofs.Count > 0) _ = _conn!.SendControlAsync(ControlType.SrpProof, proof);
    }
    /// <summary>
    /// Accepts when any candidate's expected M2, computed from A, M1 and S, equals the received
    /// bytes; bad base64 or no candidates gives false.
    /// </summary>
    private bool VerifySrpM2(string m2B64)
    {
        if (_pendingSrp is null) return false;
        byte[] m2ch;
        try { m2ch = SrpParams.FromBase64ToBytes(m2B64); } catch { return false; }
        foreach (var c in _pendingSrp.Candidates)
        {
            var expected = SrpClientHandshake.ComputeM2(_pendingSrp.Handshake.A, c.M1, c.S);
            if (expected.AsSpan().SequenceEqual(m2ch)) return true;
        }
        return false;
    }

    
    /// <summary>
    /// Fixed plaintext; wrapped with the session key it lets each side prove it holds the key, and
    /// only a packet that unwraps to exactly these bytes passes.
    /// </summary>
    private static readonly byte[] NatKanitMetni = "RENTAZA-NAT-OK"u8.ToArray();

    /// <summary>
    /// Sends our candidates in up to three waves: fast candidates if any, then the full set with
    /// the NAT profile, then, if the cache was stale, a fresh gathering sent only when the
    /// addresses or the mapping changed. StunDalga2Gitti is set after the second wave, which the
    /// punching rounds wait for.
    /// </summary>
    private async Task NatAdaylariniBildirAsync(Guid sid, RemoteSession s)
    {
        if (!NatUcu.Etkin) return;
        try
        {
            NatUcu.Ortak.Gunluk ??= m => Panel.RemoteWindow.GpuLog(m);
            // The session's tag is registered with the shared NAT endpoint only when KanalEtiketi
            // yields one, together with callbacks that build and check the key proof.
            s.NatEtiketi ??= s.Crypto.KanalEtiketi(sid);
            if (s.NatEtiketi is not null)
                NatUcu.Ortak.HazirOl(s.NatEtiketi,
                    () => s.Crypto.WrapPeer(NatKanitMetni),
                    p =>
                    {
                        var c = s.Crypto.UnwrapPeer(p);
                        return c is not null && c.AsSpan().SequenceEqual(NatKanitMetni);
                    });
            var hizli = await NatUcu.Ortak.HizliAdaylarAsync();
            if (hizli.Length > 0)
                await SendSecure(sid, Codec.EncodePeer(PeerType.NatCandidates,
                    new NatCandidatesMessage { Endpoints = hizli, NatType = "bilinmiyor" }));
            bool onbellekTazeydi = NatUcu.Ortak.OnbellekTazeMi;
            var adaylar = await NatUcu.Ortak.AdaylarAsync(_cts?.Token ?? default);
            await SendSecure(sid, Codec.EncodePeer(PeerType.NatCandidates,
                new NatCandidatesMessage { Endpoints = adaylar.Adresler, NatType = adaylar.NatTipi,
                    Mapping = adaylar.Esleme.ToString(), Filtering = adaylar.Suzme.ToString(), PortStep = adaylar.PortAdimi }));
            Panel.RemoteWindow.GpuLog("[nat] adaylarım (" + adaylar.Ozet + "): " + string.Join(" ", adaylar.Adresler));
            s.StunDalga2Gitti = true;
            if (!onbellekTazeydi)
            {
                // ConnectInflightMs (15 s) is passed as the time limit for the fresh gathering.
                var taze = await NatUcu.Ortak.TazeAdaylarAsync(ConnectInflightMs, _cts?.Token ?? default);
                if (!taze.Adresler.SequenceEqual(adaylar.Adresler) || taze.Esleme != adaylar.Esleme)
                {
                    await SendSecure(sid, Codec.EncodePeer(PeerType.NatCandidates,
                        new NatCandidatesMessage { Endpoints = taze.Adresler, NatType = taze.NatTipi,
                            Mapping = taze.Esleme.ToString(), Filtering = taze.Suzme.ToString(), PortStep = taze.PortAdimi }));
                    Panel.RemoteWindow.GpuLog("[nat] taze adaylarım gönderildi (" + taze.Ozet + "): " + string.Join(" ", taze.Adresler));
                }
            }
        }
        catch (Exception ex)
        {
            Panel.RemoteWindow.GpuLog("[nat] aday toplanamadı: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Adds the peer's endpoints and any related WAN addresses from P2pWanHafiza, adds LAN targets
    /// from the same list, stores the peer's NAT profile, then starts the punching rounds unless
    /// they are running. An empty message, as sent by P2pYenidenDene, only restarts the rounds.
    /// </summary>
    private void NatAdaylariAlindi(Guid sid, RemoteSession s, NatCandidatesMessage msg)
    {
        if (!NatUcu.Etkin || s.DirectYasak) return;
        foreach (var a in msg.Endpoints ?? Array.Empty<string>())
            s.KarsiAdaylar.TryAdd(a, 0);
        if (msg.Endpoints is { Length: > 0 })
        {
            var katlanmis = P2pWanHafiza.AdaylariGozlemle(s.DeviceId, msg.Endpoints);
            int eklenen = 0;
            foreach (var a in katlanmis) if (s.KarsiAdaylar.TryAdd(a, 0)) eklenen++;
            if (eklenen > 0) RemoteWindow.GpuLog($"[nat] Multi-WAN kardeş hat adayları eklendi ({s.DeviceId}): {string.Join(" ", katlanmis)}");
        }
        int lanOnce = s.LanTcpAdaylar.Count;
        foreach (var a in LanTcpAday.Topla(msg.Endpoints ?? Array.Empty<string>(), 47990))
            s.LanTcpAdaylar.TryAdd(a, 0);
        // Comparing counts means only new LAN targets start another TCP attempt.
        if (s.Crypto.Ready && s.Direct is null && s.LanTcpAdaylar.Count > lanOnce) _ = TryDirectConnectAsync(sid, s);
        // A profile whose mapping is "Bilinmiyor" is not stored, keeping any earlier one.
        if (!string.IsNullOrEmpty(msg.Mapping) && msg.Mapping != "Bilinmiyor")
        {
            s.KarsiEsleme = msg.Mapping; s.KarsiPortAdimi = msg.PortStep;
            RemoteWindow.GpuLog($"[nat] karşı profil: esleme={msg.Mapping} suzme={msg.Filtering} portAdimi={msg.PortStep} " +
                $"adaylar={s.KarsiAdaylar.Count} ({string.Join(" ", s.KarsiAdaylar.Keys.Take(8))})");
        }
        if (s.KarsiAdaylar.IsEmpty) return;
        // Only one run of punching rounds per session; the flag is reset in their finally block.
        if (Interlocked.Exchange(ref s.NatDelmeCalisiyor, 1) == 1) return;
        _ = Task.Run(() => NatDelmeTurlariAsync(sid, s));
    }

    /// <summary>
    /// Punches in rounds of 6, 10 and 15 s. A channel already persistent is installed at once;
    /// otherwise it stays a candidate while P2pAck proofs are sent for up to 12 s. No proof with no
    /// RTT ever measured bans UDP for the session; no proof with an RTT moves on to the next round.
    /// </summary>
    private async Task NatDelmeTurlariAsync(Guid sid, RemoteSession s)
    {
        try
        {
            var ct = _cts?.Token ?? default;
            // With no private peer candidate and no direct endpoint, waits up to 4 s for our
            // second wave and a public peer candidate, or for a direct line to appear.
            if (!KarsiOzelAdayVar(s) && string.IsNullOrEmpty(s.DirectEndpoint))
            {
                long bekleBitis = Environment.TickCount64 + 4000;
                while (Environment.TickCount64 < bekleBitis && s.Direct is null && (!s.StunDalga2Gitti || !KarsiGenelAdayVar(s)))
                {
                    if (ct.IsCancellationRequested) return;
                    try { await Task.Delay(50, ct); } catch { return; }
                }
            }
            foreach (var turSn in new[] { 6, 10, 15 })
            {
                if (ct.IsCancellationRequested || s.DirectYasak) return;
                if (s.Direct is not null) return;
                if (!_rs.TryGetValue(sid, out var anlik) || !ReferenceEquals(anlik, s)) return;
                var etiket = s.NatEtiketi ??= s.Crypto.KanalEtiketi(sid);
                if (etiket is null) return;
                var adaylar = s.KarsiAdaylar.Keys.ToList();
                // The last proven endpoint goes first in the try order.
                if (!string.IsNullOrEmpty(s.KanitliUc))
                {
                    adaylar.Remove(s.KanitliUc!);
                    adaylar.Insert(0, s.KanitliUc!);
                }
                // The two trailing providers let DelAsync read candidates and mapping that arrive
                // during the round.
                var kanal = await NatUcu.Ortak.DelAsync(etiket, adaylar.ToArray(),
                    () => s.Crypto.WrapPeer(NatKanitMetni),
                    p =>
                    {
                        var c = s.Crypto.UnwrapPeer(p);
                        return c is not null && c.AsSpan().SequenceEqual(NatKanitMetni);
                    },
                    TimeSpan.FromSeconds(turSn), ct, s.KarsiEsleme, s.KarsiPortAdimi,
                    () => s.KarsiAdaylar.Keys.ToArray(),
                    () => s.KarsiEsleme);
                if (kanal is null)
                {
                    // No channel: asks the peer over the relay for its Nat64 data, then waits 2 s
                    // before the next round.
                    if (s.Crypto.Ready) _ = SendSecureRelay(sid, Codec.EncodePeer(PeerType.Nat64VeriIstegi, new EmptyMessage()));
                    try { await Task.Delay(2000, ct); } catch { return; }
                    continue;
                }
                // The session was closed or replaced during the round, so the new channel is
                // disposed rather than installed.
                if (!_rs.TryGetValue(sid, out var simdiki) || !ReferenceEquals(simdiki, s))
                {
                    try { _ = kanal.DisposeAsync(); } catch { try { kanal.Abort(); } catch { } }
                    return;
                }
                if (s.DirectYasak) { try { kanal.Abort(); } catch { } return; }
                if (s.Direct is not null)
                {
                    if (!ReferenceEquals(s.Direct, kanal)) { try { kanal.Abort(); } catch { } }
                    return;
                }
                // A channel already persistent is wired up and proved at once, with no candidate
                // stage.
                if (kanal.Kalici)
                {
                    kanal.KarsiGirdiDestekli = s.UzakKarakterGirisi;
                    KayipVideoBagla(sid, s, kanal);
                    GirdiUdpBagla(sid, s, kanal);
                    _ = Task.Run(() => DirectReceiveLoopAsync(sid, s, kanal));
                    P2pUdpKanitla(sid, s, kanal);
                    return;
                }
                kanal.KarsiGirdiDestekli = s.UzakKarakterGirisi;
                // Not yet trusted: kept as the candidate while the relay keeps carrying traffic
                // until P2pUdpKanitla promotes it.
                s.DirectAday = kanal;
                KayipVideoBagla(sid, s, kanal);
                GirdiUdpBagla(sid, s, kanal);
                RemoteWindow.GpuLog($"[nat] doğrudan hat AÇILDI → {kanal.KarsiUc} ({kanal.GidisDonusMs} ms) — kanıt bekleniyor (röle sürüyor)");
                _ = Task.Run(() => DirectReceiveLoopAsync(sid, s, kanal));
                var kanit = s.Crypto.WrapPeer(Codec.EncodePeer(PeerType.P2pAck, new EmptyMessage()));
                _ = kanal.SendPeerRawAsync(sid, kanit, ct);
                // Polls 80 x 150 ms = 12 s. When the peer supports it, the proof is repeated on
                // the input path every fourth step (i = 2, 6, 10, ...), about every 600 ms.
                for (int i = 0; i < 80; i++)
                {
                    if (Volatile.Read(ref s.DirectSonAlimTick) > 0 && kanal.GidisDonusMs >= 0) P2pUdpKanitla(sid, s, kanal);
                    if (s.Direct is not null) return;
                    if (kanal.Kapandi) break;
                    if (kanal.KarsiGirdiDestekli && i % 4 == 2) _ = kanal.SendGirdiPeerAsync(sid, kanit, ct);
                    try { await Task.Delay(150, ct); } catch { return; }
                }
                if (s.Direct is not null) return;
                if (kanal.Kalici) { P2pUdpKanitla(sid, s, kanal); return; }
                // Read before Abort, because the RTT decides between banning UDP and trying
                // another round.
                bool rttYok = kanal.GidisDonusMs < 0;
                if (ReferenceEquals(s.DirectAday, kanal)) s.DirectAday = null;
                try { kanal.Abort(); } catch { }
                if (rttYok)
                {
                    s.DirectYasak = true;
                    RemoteWindow.GpuLog("[nat] UDP kanıt gelmedi (karşı güvenlik duvarı gelen UDP'yi engelliyor) — bu oturumda UDP P2P kapatıldı, röle üzerinden devam ediliyor.");
                    return;
                }
                RemoteWindow.GpuLog("[nat] UDP kanıt gelmedi (12 sn) — sonraki delme turu / röle");
            }
            RemoteWindow.GpuLog("[nat] delme turları bitti — röle üzerinden devam ediliyor.");
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            RemoteWindow.GpuLog("[nat] delme hatası: " + ex.GetType().Name + ": " + ex.Message);
        }
        finally { Interlocked.Exchange(ref s.NatDelmeCalisiyor, 0); }
    }

    
    /// <summary>
    /// Used by the punching wait: a peer candidate that GenelAdayMi accepts counts as public.
    /// </summary>
    private static bool KarsiGenelAdayVar(RemoteSession s) => s.KarsiAdaylar.Keys.Any(GenelAdayMi);
    private static bool KarsiOzelAdayVar(RemoteSession s) => s.KarsiAdaylar.Keys.Any(LanTcpAday.OzelAdayMi);
    private static bool GenelAdayMi(string a)
    {
        if (!System.Net.IPEndPoint.TryParse(a, out var ep)) return false;
        var ip = ep.Address;
        if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
            return !ip.IsIPv6LinkLocal && !ip.IsIPv6SiteLocal && !ip.IsIPv6Teredo && !ip.IsIPv6Multicast;
        var b = ip.GetAddressBytes();
        if (b.Length != 4) return false;
        if (b[0] == 10) return false;
        if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return false;
        if (b[0] == 192 && b[1] == 168) return false;
        if (b[0] == 100 && b[1] >= 64 && b[1] <= 127) return false;    
        if (b[0] == 169 && b[1] == 254) return false;              
        if (b[0] == 127) return false;
        return true;
    }
    
    /// <summary>
    /// Number of LAN TCP rounds, with a 700 ms pause between them.
    /// </summary>
    private const int LanTcpKonumTuruSayisi = 4;            
    
    /// <summary>
    /// Races every LAN target in each round; the first success cancels the rest. It stops once the
    /// session is replaced, banned, backed off or has a LAN TCP line. A UDP line does not stop it,
    /// so TCP can take over from UDP.
    /// </summary>
    private async Task TryDirectConnectAsync(Guid sid, RemoteSession s)
    {
        if (s.DirectYasak || !LanTcpDenenebilir(s)) return;
        // Only one run per session; the flag is reset in the finally block.
        if (Interlocked.Exchange(ref s.LanTcpCalisiyor, 1) == 1) return;
        try
        {
            for (int deneme = 0; deneme < LanTcpKonumTuruSayisi; deneme++)
            {
            var ct0 = _cts;
            if (ct0 is null || ct0.IsCancellationRequested) return;
            if (!_rs.TryGetValue(sid, out var anl) || !ReferenceEquals(anl, s)) return;
            if (s.DirectYasak || !LanTcpDenenebilir(s) || (s.Direct is not null && s.Direct is not UdpKanal)) return;
            
            string[] hedefler = LanTcpHedefleri(s);
            if (hedefler.Length == 0) return;
            // Per-round token linked to the client token, so a winner can cancel the other targets
            // without ending later rounds.
            using var roundCts = CancellationTokenSource.CreateLinkedTokenSource(_cts!.Token);
            var hedefGorevleri = hedefler.Select(async h =>
            {
                if (await TryDirectConnectOnceAsync(sid, s, h, roundCts.Token)) { try { roundCts.Cancel(); } catch { } }
            }).ToArray();
            try { await Task.WhenAll(hedefGorevleri); } catch { }
            if (s.Direct is not null && s.Direct is not UdpKanal) return;   
            try { await Task.Delay(700, _cts.Token); }
            catch { return; }
            }
            Console.WriteLine($"[p2p] LAN TCP kurulamadı ({string.Join(" ", LanTcpHedefleri(s))}) — UDP/röle (oturum {sid}).");
        }
        finally { Interlocked.Exchange(ref s.LanTcpCalisiyor, 0); }
    }

    
    private static string[] LanTcpHedefleri(RemoteSession s)
    {
        if (s.LanTcpYasak || LanTcpKaraListedeMi(s.DeviceId)) return Array.Empty<string>();        
        var liste = s.LanTcpAdaylar.Keys.Where(h => !LanTcpKaraListedeMi(h)).ToList();
        if (!string.IsNullOrEmpty(s.DirectEndpoint) && !LanTcpKaraListedeMi(s.DirectEndpoint)
            && !liste.Contains(s.DirectEndpoint!, StringComparer.OrdinalIgnoreCase))
            liste.Insert(0, s.DirectEndpoint!);       
        return liste.ToArray();
    }
    /// <summary>
    /// A target must split on ':' into exactly two parts with a numeric port, so a bare IPv6
    /// literal such as "fe80::1:47990" gives false.
    /// </summary>
    private async Task<bool> TryDirectConnectOnceAsync(Guid sid, RemoteSession s, string hedef, CancellationToken ct)
    {
        var parca = hedef.Split(':');
        if (parca.Length != 2 || !int.TryParse(parca[1], out var port)) return false;
        var host = parca[0];

        
        // A hostname, or an IP that shares a subnet with no local interface, gets a single attempt
        // on the default route.
        if (!(System.Net.IPAddress.TryParse(host, out var hedefIp) && LanTcpAday.CakisanAltAgArayuzleri(hedefIp) is { Count: > 0 } cakisan))
            return await TryDirectConnectYolAsync(sid, s, hedef, host, port, null, null, ct);

        // The default route (null) is tried alongside each local interface on the target's subnet;
        // the semaphore lets only one path at a time run the handshake.
        var arayuzSirasi = new List<YerelArayuzYolu?> { null };                     
        foreach (var a in cakisan) arayuzSirasi.Add(a);
        using var yolCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        using var elSikismaKilidi = new SemaphoreSlim(1, 1);                        
        int kazanan = 0;                                                          
        var yolGorevleri = arayuzSirasi.Select(async y =>
        {
            if (await TryDirectConnectYolAsync(sid, s, hedef, host, port, y, elSikismaKilidi, yolCts.Token))
            {
                Interlocked.Exchange(ref kazanan, 1);
                try { yolCts.Cancel(); } catch { }                          
            }
        }).ToArray();
        try { await Task.WhenAll(yolGorevleri); } catch { }
        // Also true when another path or target has installed a LAN TCP line meanwhile.
        return kazanan == 1 || (s.Direct is not null && s.Direct is not UdpKanal);  
    }

    
    /// <summary>
    /// Connects and handshakes within 2 s: it sends a wrapped FrameAck and requires the first frame
    /// back to decrypt to P2pAck, which proves the peer holds the session key. On success the
    /// transport becomes the session's line and earlier UDP lines are aborted.
    /// </summary>
    private async Task<bool> TryDirectConnectYolAsync(Guid sid, RemoteSession s, string hedef, string host, int port,
        YerelArayuzYolu? arayuz, SemaphoreSlim? elSikismaKilidi, CancellationToken ct)
    {
        TcpClient? tcp = null;
        TcpFrameTransport? tf = null;
        bool kilitAlindi = false;                                               
        try
        {
            using var bas = CancellationTokenSource.CreateLinkedTokenSource(ct);
            bas.CancelAfter(TimeSpan.FromSeconds(2));

            tcp = await LanTcpAday.BaglanTcpAsync(host, port, arayuz, bas.Token);

            if (elSikismaKilidi is not null)                         
            {
                await elSikismaKilidi.WaitAsync(bas.Token);
                kilitAlindi = true;
            }
            // Another path already won, so this socket is closed and success reported.
            if (s.Direct is not null && s.Direct is not UdpKanal) { tcp.Dispose(); return true; }
            tf = new TcpFrameTransport(tcp);
            // Ownership passes to the transport; nulling the local stops the finally from
            // disposing the socket under it.
            tcp = null;    

            
            await tf.SendPeerRawAsync(sid, s.Crypto.WrapPeer(Codec.EncodePeer(PeerType.FrameAck, new EmptyMessage())), bas.Token);
            var cerceve = await tf.ReceiveFrameAsync(bas.Token);
            bool dogrulandi = cerceve is { Channel: Channel.Peer } f
                              && Codec.PeekPeerType(f.Payload) == PeerType.EncryptedPeer
                              && s.Crypto.UnwrapPeer(f.Payload) is { } cozulen
                              && Codec.PeekPeerType(cozulen) == PeerType.P2pAck;

            if (!dogrulandi)
            {
                try { await tf.DisposeAsync(); } catch { }
                return false;
            }
            
            if (s.Direct is not null && s.Direct is not UdpKanal) { try { await tf.DisposeAsync(); } catch { } return true; }
            // The session was closed or replaced during the handshake, so the line is not
            // installed.
            if (!_rs.TryGetValue(sid, out var anlik) || !ReferenceEquals(anlik, s)) { try { await tf.DisposeAsync(); } catch { } return false; }

            var eskiDirect = s.Direct;
            var eskiAday = s.DirectAday;
            s.DirectAday = null;                      
            s.Direct = tf;
            s.AktifLanTcpHedef = hedef;                       
            if (eskiDirect is UdpKanal && !ReferenceEquals(eskiDirect, tf))
                try { eskiDirect.Abort(); } catch { }            
            if (eskiAday is not null && !ReferenceEquals(eskiAday, tf))
                try { eskiAday.Abort(); } catch { }              
            // Stamping the receive time keeps the deaf check from dropping the new line before any
            // frame arrives.
            Volatile.Write(ref s.DirectSonAlimTick, Environment.TickCount64);
            BildirHat(sid);
            var canliTf = tf;
            _ = Task.Run(() => DirectReceiveLoopAsync(sid, s, canliTf));
            var yerelEk = arayuz is { } aa ? $" [arayüz: {aa}]" : "";
            var mesaj = $"[p2p] Doğrudan bağlantı kuruldu ve onaylandı: {hedef}{yerelEk} (oturum {sid}).";
            Console.WriteLine(mesaj);
            RemoteWindow.GpuLog(mesaj);
            // A LAN line returning after an earlier drop in this session asks for a key frame,
            // since the decoder may have missed frames meanwhile.
            if (Volatile.Read(ref s.LanTcpDusme) > 0)
            {
                RemoteWindow.GpuLog($"[p2p] LAN TCP yeniden kuruldu (bu oturumda {s.LanTcpDusme}. dönüş) → anahtar kare istendi (oturum {sid}).");
                VideoNeedKeyGonder(sid);
            }
            return true;
        }
        catch
        {
            if (tf is not null) { try { await tf.DisposeAsync(); } catch { } }
            return false;
        }
        finally
        {
            try { tcp?.Dispose(); } catch { }
            if (kilitAlindi && elSikismaKilidi is not null) { try { elSikismaKilidi.Release(); } catch { } }
        }
    }

    /// <summary>
    /// Each received frame counts as proof of the line and can promote a candidate. A LAN TCP frame
    /// of at least 1200 bytes proves the LAN line. Frames carrying another session's id are
    /// ignored. On exit the line is cleared if active, the peer is told over the relay, and a retry
    /// starts.
    /// </summary>
    private async Task DirectReceiveLoopAsync(Guid sid, RemoteSession s, IRentaZaTransport direct)
    {
        try
        {
            while (_cts is not null && !_cts.IsCancellationRequested)
            {
                var frame = await direct.ReceiveFrameAsync(_cts.Token);
                if (frame is null) break;
                P2pUdpKanitla(sid, s, direct);                   
                if (direct is not UdpKanal && frame.Value.SessionId == sid &&
                    frame.Value.Payload.Length >= LanTcpBuyukPaketEsik)
                    LanTcpKanitla(s);
                if (frame.Value.SessionId == sid) Dispatch(frame.Value);            
            }
        }
        catch { }
        finally
        {
            // Decided before anything is cleared: only the active line's death changes the route.
            bool p2pOldu = ReferenceEquals(s.Direct, direct);
            if (direct is UdpKanal u)
            {
                RemoteWindow.GpuLog($"[p2p] UDP hattı kapandı (sebep: {(string.IsNullOrEmpty(u.OlumSebebi) ? "bilinmiyor/iptal" : u.OlumSebebi)}, " +
                                    $"etkin hat={(p2pOldu ? "evet" : "hayır")}, rtt={u.GidisDonusMs}ms, oturum {sid}).");
                // A UDP line that ended with the death reason tested here and never measured an
                // RTT bans direct for the session.
                if (u.OlumSebebi == "tıkanma" && u.GidisDonusMs < 0) s.DirectYasak = true;   
            }
            if (ReferenceEquals(s.DirectAday, direct)) s.DirectAday = null;
            if (p2pOldu)
            {
                s.Direct = null;
                BildirHat(sid, "Sunucu");
                if (s.Crypto.Ready)
                    _ = SendSecureRelay(sid, Codec.EncodePeer(PeerType.P2pBackToServer, new EmptyMessage()));
            }
            try { await direct.DisposeAsync(); } catch { }
            // Retries only for the still-current session, and only when direct is not banned.
            if (p2pOldu && !s.DirectYasak && _rs.TryGetValue(sid, out var anlik) && ReferenceEquals(anlik, s))
                P2pYenidenDene(sid, s);
        }
    }

    
    /// <summary>
    /// Only for the current session with no line and no ban. It tries LAN TCP if allowed, forces a
    /// NAT cache refresh, restarts punching unless it is running or a live UDP candidate exists,
    /// then re-announces our candidates and asks for Nat64 data over the relay.
    /// </summary>
    private void P2pYenidenDene(Guid sid, RemoteSession s)
    {
        if (!_rs.TryGetValue(sid, out var anlik) || !ReferenceEquals(anlik, s)) return;
        if (s.DirectYasak || s.Direct is not null) return;
        if (LanTcpDenenebilir(s) && (!s.LanTcpAdaylar.IsEmpty || !string.IsNullOrEmpty(s.DirectEndpoint))) _ = TryDirectConnectAsync(sid, s);
        NatUcu.Ortak.TazelemeyiZorla(20000);
        if (!s.KarsiAdaylar.IsEmpty && Volatile.Read(ref s.NatDelmeCalisiyor) == 0
            && (s.DirectAday is not UdpKanal uYeniden || uYeniden.Kapandi))
        {
            NatAdaylariAlindi(sid, s, new NatCandidatesMessage { Endpoints = Array.Empty<string>() });
            RemoteWindow.GpuLog($"[nat] P2P yeniden deneniyor (oturum {sid}).");
        }
        
        if (s.Crypto.Ready)
        {
            _ = NatAdaylariniYenidenBildirAsync(sid, s);
            _ = SendSecureRelay(sid, Codec.EncodePeer(PeerType.Nat64VeriIstegi, new EmptyMessage()));
        }
    }
    private async Task NatAdaylariniYenidenBildirAsync(Guid sid, RemoteSession s)
    {
        if (!NatUcu.Etkin || !s.Crypto.Ready) return;
        try
        {
            var adaylar = await NatUcu.Ortak.AdaylarAsync(_cts?.Token ?? default);
            if (adaylar.Adresler.Length == 0) return;
            await SendSecureRelay(sid, Codec.EncodePeer(PeerType.NatCandidates,
                new NatCandidatesMessage { Endpoints = adaylar.Adresler, NatType = adaylar.NatTipi,
                    Mapping = adaylar.Esleme.ToString(), Filtering = adaylar.Suzme.ToString(), PortStep = adaylar.PortAdimi }));
        }
        catch { }
    }

    
    /// <summary>
    /// Moves video to the relay when the server is up and a live UDP line's head-of-line blocking
    /// exceeds 1800 ms.
    /// </summary>
    public void P2pTikaniksaKurtar(Guid sid)
    {
        if (!SunucuAcik || !_rs.TryGetValue(sid, out var s)) return;
        if (s.Direct is UdpKanal u && !u.Kapandi && u.HolBlokSuresiMs > 1800) P2pVideoyuRoleyeCek(sid);
    }

    
    /// <summary>
    /// A live UDP line after an earlier LAN TCP drop tries LAN again. Heavy head-of-line blocking
    /// moves video to the relay. Once moved, UDP video reopens only after 45 s of healthy, flowing
    /// traffic. With no line at all, P2P is retried.
    /// </summary>
    public void P2pArkaPlanDene(Guid sid)
    {
        if (!_rs.TryGetValue(sid, out var s)) return;
        if (s.Direct is UdpKanal && Volatile.Read(ref s.LanTcpDusme) > 0 && !s.DirectYasak && LanTcpDenenebilir(s)
            && (!s.LanTcpAdaylar.IsEmpty || !string.IsNullOrEmpty(s.DirectEndpoint))) _ = TryDirectConnectAsync(sid, s);
        if (s.Direct is UdpKanal u && !u.Kapandi)
        {
            if (SunucuAcik && u.HolBlokSuresiMs > 1800) { P2pVideoyuRoleyeCek(sid); return; }
            if (s.P2pVideoRoleTick != 0)
            {
                long sonK = Volatile.Read(ref s.SonKareAlimTick);
                // Example: moved at tick 100000; at 146000, with a frame within 3.5 s, RTT known,
                // UDP fresh within 3 s and no blocking, 46000 > 45000, so UDP video reopens.
                if (s.IlkKareAlindi && u.GidisDonusMs >= 0 && u.TazeMi(3000) && u.HolBlokSuresiMs == 0
                    && sonK != 0 && Environment.TickCount64 - sonK < 3500
                    && Environment.TickCount64 - s.P2pVideoRoleTick > 45000)
                {
                    s.P2pVideoRoleTick = 0;
                    P2pVideoTekrarAc(sid);
                }
                return;
            }
            if (s.IlkKareAlindi && u.GidisDonusMs >= 0 && u.TazeMi(3000) && u.HolBlokSuresiMs == 0
                && Environment.TickCount64 - Volatile.Read(ref s.DirectSonAlimTick) > 5000)
            {
                P2pVideoTekrarAc(sid);
            }
        }
        else if (s.Direct is null) P2pYenidenDene(sid, s);
    }

    
    /// <summary>
    /// Called when the server loop ends. For each keyed session with a persistent open UDP line, it
    /// clears the relay-video mark and sends P2pAlive, FrameAck and a key-frame request straight
    /// over UDP.
    /// </summary>
    public void P2pGoruntuSunucuDustu()
    {
        foreach (var kv in _rs)
        {
            var s = kv.Value;
            if (!s.Crypto.Ready) continue;
            if (s.Direct is UdpKanal u && u.Kalici && !u.Kapandi)
            {
                s.P2pVideoRoleTick = 0;                     
                u.SendGirdiPeerAsync(kv.Key, s.Crypto.WrapPeer(Codec.EncodePeer(PeerType.P2pAlive, new EmptyMessage())));
                u.SendGirdiPeerAsync(kv.Key, s.Crypto.WrapPeer(Codec.EncodePeer(PeerType.FrameAck, new EmptyMessage())));
                u.SendGirdiPeerAsync(kv.Key, s.Crypto.WrapPeer(Codec.EncodePeer(PeerType.VideoNeedKeyFrame, new EmptyMessage())));
                RemoteWindow.GpuLog($"[p2p] sunucu koptu → görüntü doğrudan hatta + IDR istendi (oturum {kv.Key}).");
            }
        }
    }

    
    /// <summary>
    /// Sends an ack and a key-frame request on the input path, with copies over the relay when the
    /// line is UDP and the server is up. These requests skip the 300 ms limit of
    /// VideoNeedKeyGonder.
    /// </summary>
    public void VideoAkisiniUyandir(Guid sid)
    {
        if (!_rs.TryGetValue(sid, out var s) || !s.Crypto.Ready) return;
        var ackDt = Codec.EncodePeer(PeerType.FrameAck, new EmptyMessage());
        var keyDt = Codec.EncodePeer(PeerType.VideoNeedKeyFrame, new EmptyMessage());
        SendSecureInput(sid, ackDt);
        SendSecureInput(sid, keyDt);
        if (SunucuAcik && s.Direct is UdpKanal)
        {
            _ = SendSecureRelay(sid, ackDt);
            _ = SendSecureRelay(sid, keyDt);
            return;
        }
        if (!SunucuAcik && s.Direct is UdpKanal u && u.Kalici && !u.Kapandi)
            u.SendGirdiPeerAsync(sid, s.Crypto.WrapPeer(Codec.EncodePeer(PeerType.P2pAlive, new EmptyMessage())));
    }

    
    /// <summary>
    /// Health pings go on the UDP input path; incoming ones are discarded in GirdiUdpBagla and
    /// never count as proof.
    /// </summary>
    public void P2pNefesGonder(Guid sid)
    {
        if (!_rs.TryGetValue(sid, out var s) || !s.Crypto.Ready) return;
        if (s.Direct is not UdpKanal u || u.Kapandi) return;
        u.SendGirdiPeerAsync(sid, s.Crypto.WrapPeer(Codec.EncodePeer(PeerType.P2pHealthPing, new EmptyMessage())));
    }

    
    /// <summary>
    /// Three cases. A LAN TCP line is closed, with a backoff if it had proved itself and a
    /// blacklist if not. A UDP line is dropped and direct banned, unless it was proved under 2.5 s
    /// ago with no first frame and light blocking. With no line, video is reclaimed on the relay,
    /// at most every 4 s.
    /// </summary>
    public void P2pVideoyuRoleyeCek(Guid sid)
    {
        if (!_rs.TryGetValue(sid, out var s) || !s.Crypto.Ready) return;
        if (!SunucuAcik) return;
        if (s.Direct is IRentaZaTransport doTcp && doTcp is not UdpKanal)
        {
            string gerekce;
            if (LanTcpKanitliMi(s))
            {
                int dusme = Interlocked.Increment(ref s.LanTcpDusme);                    
                // Example: the second drop gives 15000 << 1 = 30000 ms, so LAN is tried again
                // after 30 s; the sixth gives 480 s, capped at 300 s.
                long gecikme = Math.Min(LanTcpGeriCekilmeTavanMs, LanTcpGeriCekilmeTabanMs << Math.Min(dusme - 1, 5));
                Volatile.Write(ref s.LanTcpBekleTick, Environment.TickCount64 + gecikme);
                gerekce = $"hat KANITLI (büyükPaket={Interlocked.Read(ref s.LanTcpBuyukPaket)}) → yasak YOK, {gecikme / 1000} sn sonra LAN yeniden denenecek ({dusme}. düşüş)";
            }
            else
            {
                s.LanTcpYasak = true;
                long ms = LanTcpKaraListeyeAl(s);
                gerekce = $"hat kanıtsız (hiç büyük paket gelmedi) → {ms / 60_000} dk kara liste";
            }
            _ = SendSecureRelay(sid, Codec.EncodePeer(PeerType.P2pBackToServer, new EmptyMessage()));
            s.Direct = null;
            try { doTcp.Abort(); _ = doTcp.DisposeAsync(); } catch { }
            BildirHat(sid, "Sunucu");
            _ = SendSecureRelay(sid, Codec.EncodePeer(PeerType.FrameAck, new EmptyMessage()));
            // If no ScreenInfo has ever arrived, monitor 0 is selected once over the relay to
            // restart the stream.
            if (!s.ScreenInfoAlindi && !s.SelectMonitorKurtarmaDenendi)
            {
                s.SelectMonitorKurtarmaDenendi = true;
                _ = SendSecureRelay(sid, Codec.EncodePeer(PeerType.SelectMonitor, new SelectMonitorMessage { Index = 0 }));
            }
            _ = SendSecureRelay(sid, Codec.EncodePeer(PeerType.VideoNeedKeyFrame, new EmptyMessage()));
            RemoteWindow.GpuLog($"[p2p] LAN TCP görüntü/veri taşımadı ({s.AktifLanTcpHedef ?? s.DirectEndpoint ?? "?"}) → TCP kapatıldı, röle + UDP P2P ile devam ediliyor; {gerekce} (oturum {sid}).");
            // A retry is started so UDP punching or a later LAN attempt can take over from the
            // relay.
            P2pYenidenDene(sid, s);                                                 
            return;
        }
        long simdi = Environment.TickCount64;
        if (s.Direct is UdpKanal u)
        {
            long hol = u.HolBlokSuresiMs;
            // Grace period: a UDP line proved under 2.5 s ago that has shown no first frame yet
            // and blocks at most 1800 ms is left alone.
            if (!s.IlkKareAlindi && hol <= 1800)
            {
                long eskiK = Volatile.Read(ref s.P2pKanitTick);
                if (eskiK != 0 && simdi - eskiK < 2500) return;                            
            }
            s.DirectYasak = true;
            s.P2pVideoRoleTick = simdi;
            s.P2pVideoKayip = 0;
            s.Direct = null;
            s.DirectAday = null;
            _ = SendSecureRelay(sid, Codec.EncodePeer(PeerType.P2pBackToServer, new EmptyMessage()));
            _ = SendSecureRelay(sid, Codec.EncodePeer(PeerType.ReassertVideoRole, new EmptyMessage()));
            _ = SendSecureRelay(sid, Codec.EncodePeer(PeerType.FrameAck, new EmptyMessage()));
            if (!s.ScreenInfoAlindi && !s.SelectMonitorKurtarmaDenendi)
            {
                s.SelectMonitorKurtarmaDenendi = true;
                _ = SendSecureRelay(sid, Codec.EncodePeer(PeerType.SelectMonitor, new SelectMonitorMessage { Index = 0 }));
            }
            _ = SendSecureRelay(sid, Codec.EncodePeer(PeerType.VideoNeedKeyFrame, new EmptyMessage()));
            try { _ = u.DisposeAsync(); u.Abort(); } catch { }
            BildirHat(sid, "Sunucu");
            RemoteWindow.GpuLog($"[p2p] UDP görüntü/veri taşıyamadı ({u.KarsiUc}, hol={hol}ms) → UDP kapatıldı, oturum kesintisiz röleden sürecek (oturum {sid}).");
            return;
        }
        // With no direct line, repeated calls within 4 s are ignored.
        if (s.P2pVideoRoleTick != 0 && simdi - s.P2pVideoRoleTick < 4000) return;                
        s.P2pVideoRoleTick = simdi;
        s.P2pVideoKayip = 0;
        _ = SendSecureRelay(sid, Codec.EncodePeer(PeerType.ReassertVideoRole, new EmptyMessage()));
        _ = SendSecureRelay(sid, Codec.EncodePeer(PeerType.FrameAck, new EmptyMessage()));
        if (!s.ScreenInfoAlindi && !s.SelectMonitorKurtarmaDenendi)
        {
            s.SelectMonitorKurtarmaDenendi = true;
            _ = SendSecureRelay(sid, Codec.EncodePeer(PeerType.SelectMonitor, new SelectMonitorMessage { Index = 0 }));
        }
        _ = SendSecureRelay(sid, Codec.EncodePeer(PeerType.VideoNeedKeyFrame, new EmptyMessage()));
        RemoteWindow.GpuLog($"[p2p] görüntü röleye alındı (oturum {sid}).");
    }
    
    /// <summary>
    /// Sends P2pAlive over the relay only while a live UDP line exists.
    /// </summary>
    public void P2pVideoTekrarAc(Guid sid)
    {
        if (!_rs.TryGetValue(sid, out var s) || !s.Crypto.Ready) return;
        if (s.Direct is not UdpKanal u || u.Kapandi) return;
        _ = SendSecureRelay(sid, Codec.EncodePeer(PeerType.P2pAlive, new EmptyMessage()));
    }

    /// <summary>
    /// Runs on every direct receive. It always stamps the receive time. It promotes only when no
    /// line is active and this transport is the current candidate, and a UDP candidate must have a
    /// measured RTT. A promoted UDP line becomes persistent, its endpoint is remembered for the
    /// device, and P2pAlive goes out on both relay and UDP.
    /// </summary>
    private void P2pUdpKanitla(Guid sid, RemoteSession s, IRentaZaTransport direct)
    {
        Volatile.Write(ref s.DirectSonAlimTick, Environment.TickCount64);
        if (s.Direct is not null || !ReferenceEquals(s.DirectAday, direct)) return;
        if (direct is UdpKanal uKanit && uKanit.GidisDonusMs < 0) return;               
        s.Direct = direct;
        s.DirectAday = null;                       
        s.P2pVideoRoleTick = 0;
        Volatile.Write(ref s.P2pKanitTick, Environment.TickCount64);
        BildirHat(sid);
        RemoteWindow.GpuLog($"[nat] doğrudan hat KANITLANDI → {OturumHatTuru(sid)} (oturum {sid})");
        if (direct is UdpKanal canli)
        {
            canli.Kalici = true;                                         
            s.KanitliUc = canli.KarsiUc.ToString();
            if (s.KanitliUc.Length > 0)
            {
                s.KarsiAdaylar.TryAdd(s.KanitliUc, 0);
                if (!string.IsNullOrEmpty(s.DeviceId))
                {
                    _sonP2pUc[s.DeviceId] = s.KanitliUc;
                    P2pWanHafiza.KanitliKaydet(s.DeviceId, canli.KarsiUc as System.Net.IPEndPoint);
                }
            }
            _ = SendSecureRelay(sid, Codec.EncodePeer(PeerType.P2pAlive, new EmptyMessage()));
            canli.SendGirdiPeerAsync(sid, s.Crypto.WrapPeer(Codec.EncodePeer(PeerType.P2pAlive, new EmptyMessage())));
        }
    }
    
    /// <summary>
    /// Maps a notice kind to localized text. Blocked-input kinds add the app name when Arg is
    /// present, plus an elevation or fix hint. Credential errors are chosen by Arg. Unknown kinds
    /// use the sender's text, and "elevation-restart" gives an empty string.
    /// </summary>
    private static string YerelUyariMetni(NoticeMessage nm)
    {
        var arg = nm.Arg ?? "";
        switch (nm.Kind)
        {
            case "input-blocked":
            case "input-blocked-elev":
            case "uipi-blocked":
            case "uipi-blocked-elev":
            {
                var mesaj = string.IsNullOrWhiteSpace(arg) ? Loc.T("Notice_InputBlocked") : Loc.T("Notice_InputBlockedApp", arg);
                var ipucu = nm.Kind == "input-blocked-elev" || nm.Kind == "uipi-blocked-elev"
                    ? Loc.T("Elev_Asked") : Loc.T("Notice_InputBlockedFix");
                return mesaj + " " + ipucu;
            }
            case "uac-blocked-elev":
                return Loc.T("Notice_UacBlockedElev");
            case "uac-blocked":
                return Loc.T("Notice_UacBlocked");
            case "elev-hint":
                return arg;
            case "elevation-upgraded":
                return Loc.T("Elev_Upgraded");
            case "elevation-cred-error":
            {
                return arg switch
                {
                    "cred-invalid" => Loc.T("Elev_ErrInvalid"),
                    "cred-blank" => Loc.T("Elev_ErrBlank"),
                    "cred-locked" => Loc.T("Elev_ErrLocked"),
                    "cred-filtered" => Loc.T("Elev_ErrFiltered"),
                    _ => string.IsNullOrWhiteSpace(nm.Text) ? Loc.T("Elev_Failed") : nm.Text!,
                };
            }
            case "elevation-requested":
                return Loc.T("Elev_ManualAsked");
            case "elevation-already":
                return Loc.T("Elev_AlreadyActive");
            case "elevation-denied":
                return Loc.T("Elev_Denied");
            case "elevation-failed":
                return Loc.T("Elev_Failed");
            case "elevation-restart":
                return "";               
            default:
                return nm.Text ?? "";
        }
    }

    /// <summary>
    /// At most one console line per second per tick field. Example: calls at ticks 1000, 1500 and
    /// 2100 print the first and third.
    /// </summary>
    private static void UyariKisitli(ref long sonTick, string mesaj)
    {
        var simdi = Environment.TickCount64;
        if (simdi - sonTick < 1000) return;
        sonTick = simdi;
        try { Console.WriteLine(mesaj); } catch { }
    }
    private long _sonBilinmeyenOturumTick, _sonCozulemediTick;  
    /// <summary>
    /// Handles decrypted peer messages from Dispatch, the UDP relay and the UDP channel callbacks;
    /// may run on several threads. Unknown types are ignored.
    /// </summary>
    private void HandleInnerPeer(Guid sid, ReadOnlyMemory<byte> payload)
    {
        var innerType = Codec.PeekPeerType(payload);
        switch (innerType)
        {
                case PeerType.CompressedEager:
                    // The unzipped payload is handled recursively; a failed unzip drops the
                    // message.
                    var acik = Codec.UnwrapZip(payload);
                    if (acik is not null) HandleInnerPeer(sid, acik);
                    break;
                case PeerType.ScreenInfo:
                {
                    var info = Codec.DecodePeer<ScreenInfoMessage>(payload);
                    if (_rs.TryGetValue(sid, out var gsi))
                    {
                        // Marks ScreenInfo as received, which ends the monitor-0 recovery, and
                        // passes the peer's character-input support to every UDP channel of the
                        // session.
                        gsi.ScreenInfoAlindi = true;               
                        gsi.UzakKarakterGirisi = info.KarakterGirisi;
                        if (gsi.Direct is UdpKanal ugsi) ugsi.KarsiGirdiDestekli = info.KarakterGirisi;
                        if (gsi.DirectAday is UdpKanal uadayGsi) uadayGsi.KarsiGirdiDestekli = info.KarakterGirisi;
                        var udpg = gsi.GirdiUdp;
                        if (udpg is not null) udpg.KarsiGirdiDestekli = info.KarakterGirisi;
                    }
                    ScreenInfoReceived?.Invoke(sid, info);
                    MaybeRequestH264(sid, info);
                    break;
                }
                case PeerType.Frame:
                {
                    // Marks the first frame and the last-frame time used by the relay choice; the
                    // pixel data is copied for the event.
                    if (_rs.TryGetValue(sid, out var gf)) { gf.IlkKareAlindi = true; Volatile.Write(ref gf.SonKareAlimTick, Environment.TickCount64); }
                    var (x, y, fw, fh, data) = Codec.DecodeFrame(payload);
                    FrameReceived?.Invoke(new FrameData(sid, x, y, fw, fh, data.ToArray()));
                    break;
                }
                case PeerType.VideoFrame:
                    // Only the receive time is stamped here; DecodeVideo marks the first frame
                    // once one is drawn.
                    if (_rs.TryGetValue(sid, out var gvf)) Volatile.Write(ref gvf.SonKareAlimTick, Environment.TickCount64);
                    DecodeVideo(sid, payload);
                    break;
                case PeerType.CursorShape:
                {
                    var cm = Codec.DecodePeer<CursorShapeMessage>(payload);
                    CursorShapeReceived?.Invoke(sid, cm.Cursor, cm.IcerikKaydirir);
                    CursorStateReceived?.Invoke(sid, cm);
                    break;
                }
                case PeerType.P2pAck:
                    if (_rs.TryGetValue(sid, out var sAck))
                    {
                        // Only refreshes the receive time; promotion of a candidate happens in
                        // P2pUdpKanitla.
                        Volatile.Write(ref sAck.DirectSonAlimTick, Environment.TickCount64);   
                        RemoteWindow.GpuLog($"[p2p] ajan doğrudan bağlantıyı teyit etti (oturum {sid}).");
                    }
                    break;
                case PeerType.P2pBackToServer:
                    // Ignored while a LAN TCP line was heard within 8 s; otherwise the line and
                    // the candidate are dropped and P2P is retried unless banned.
                    if (_rs.TryGetValue(sid, out var sDrop) && !(sDrop.Direct is not null
                        && sDrop.Direct is not UdpKanal && Environment.TickCount64 - Volatile.Read(ref sDrop.DirectSonAlimTick) < 8000))
                    {
                        var eskiSDrop = sDrop.Direct;
                        sDrop.Direct = null;
                        sDrop.DirectAday = null;                                              
                        if (eskiSDrop is not null)
                            try { eskiSDrop.Abort(); _ = eskiSDrop.DisposeAsync(); } catch { }
                        BildirHat(sid, "Sunucu");
                        RemoteWindow.GpuLog($"[p2p] ajan doğrudan hattın düştüğünü bildirdi (DirectDrop) → girdi ve görüntü röleye alındı (oturum {sid}).");
                        if (!sDrop.DirectYasak) P2pYenidenDene(sid, sDrop);
                    }
                    break;
                case PeerType.NatCandidates:
                    if (_rs.TryGetValue(sid, out var sNat)) NatAdaylariAlindi(sid, sNat, Codec.DecodePeer<NatCandidatesMessage>(payload));
                    break;
                case PeerType.PrivacyScreenResult:
                {
                    var pr = Codec.DecodePeer<PrivacyResultMessage>(payload);
                    PrivacyResultReceived?.Invoke(sid, pr.Ok, pr.Reason);
                    break;
                }
                case PeerType.SessionNotice:
                {
                    var nm = Codec.DecodePeer<NoticeMessage>(payload);
                    // A blocked-UAC notice with an Arg first raises a separate "elev-hint" notice
                    // carrying that Arg.
                    if (nm.Kind == "uac-blocked-elev" && !string.IsNullOrEmpty(nm.Arg))
                        NoticeReceived?.Invoke(sid, "elev-hint", false, nm.Arg);
                    NoticeReceived?.Invoke(sid, nm.Kind ?? "", nm.On, YerelUyariMetni(nm));
                    break;
                }
                case PeerType.Chat:
                {
                    var chat = Codec.DecodePeer<ChatMessage>(payload);
                    ChatReceived?.Invoke(sid, chat.From, chat.Text);
                    break;
                }
                
                case PeerType.DropTargetResult:
                {
                    var m = Codec.DecodePeer<DropTargetResultMessage>(payload);
                    // A reply with id 0 completes one pending waiter, whichever the dictionary
                    // enumerates first; an unknown nonzero id is ignored.
                    if (m.ReqId != 0 && _dropBekleyen.TryRemove(m.ReqId, out var tcs)) tcs.TrySetResult(m.Path ?? "");
                    else if (m.ReqId == 0)
                    {
                        foreach (var kv in _dropBekleyen)
                            if (_dropBekleyen.TryRemove(kv.Key, out var t2)) { t2.TrySetResult(m.Path ?? ""); break; }
                    }
                    break;
                }
                case PeerType.SelectionResult:
                {
                    var m = Codec.DecodePeer<SelectionResultMessage>(payload);
                    if (_secimBekleyen.TryRemove(sid, out var tcs)) tcs.TrySetResult(m.Files ?? new List<SelectionEntry>());
                    break;
                }
                case PeerType.DragSourceResult:
                {
                    var m = Codec.DecodePeer<DragSourceResultMessage>(payload);
                    if (_kaynakBekleyen.TryRemove(m.ReqId, out var tcs)) tcs.TrySetResult(m.Announce);
                    break;
                }
                case PeerType.AudioFrame:
                    AudioReceived?.Invoke(sid, Codec.PeerBody(payload).ToArray());
                    break;
                case PeerType.MicFrame:
                    MicReceived?.Invoke(sid, Codec.PeerBody(payload).ToArray());
                    break;
                case PeerType.FrameAckRequest:
                    SendFrameAck(sid);
                    break;
                // Drops an announcement whose ClipId is among the last 64 seen, or whose positive
                // Seq is not newer than the last. Example: last Seq 7; Seq 7 is dropped, Seq 8 is
                // accepted and becomes the last. A missing or zero Seq skips the order check.
                case PeerType.ClipboardAnnounce:
                    if (_rs.TryGetValue(sid, out var sAnn))
                    {
                        var ann = Codec.DecodePeer<ClipboardAnnounceMessage>(payload);
                        bool eski = false;
                        lock (sAnn.GelenPanoIdleri)
                        {
                            if (!string.IsNullOrEmpty(ann.ClipId) && sAnn.GelenPanoIdleri.Contains(ann.ClipId)) eski = true;
                            else if (ann.Seq is { } sira && sira > 0)
                            {
                                if (sira <= sAnn.SonGelenPanoSira) eski = true;
                                else sAnn.SonGelenPanoSira = sira;
                            }
                            if (!eski && !string.IsNullOrEmpty(ann.ClipId))
                            {
                                sAnn.GelenPanoIdleri.Add(ann.ClipId);
                                while (sAnn.GelenPanoIdleri.Count > 64) sAnn.GelenPanoIdleri.RemoveAt(0);
                            }
                        }
                        if (!eski) sAnn.ClipAssembler.OnAnnounce(ann);
                    }
                    break;
                case PeerType.ClipRequest:
                    ClipRequestReceived?.Invoke(sid, Codec.DecodePeer<ClipRequestMessage>(payload));
                    break;
                case PeerType.ClipData:
                    var cd = Codec.DecodeClipData(payload);
                    // The session's assembler gets the chunk first; only chunks it does not
                    // consume reach ClipDataReceived.
                    if (_rs.TryGetValue(sid, out var sCd) && sCd.ClipAssembler.OnData(cd.Id, cd.FileIndex, cd.Offset, cd.Bytes)) break;
                    ClipDataReceived?.Invoke(sid, cd.Id, cd.FileIndex, cd.Offset, cd.Bytes.ToArray());
                    break;
                case PeerType.FileListResponse:
                    FileListReceived?.Invoke(sid, Codec.DecodePeer<FileListResponseMessage>(payload));
                    break;
                case PeerType.FileOpResponse:
                    FileOpResult?.Invoke(Codec.DecodePeer<FileOpResponseMessage>(payload));
                    break;
                // Download messages from the peer go to the file manager, which resolves the save
                // path from _downloadTargets.
                case PeerType.FileUploadStart:
                    _files.OnUploadStart(Codec.DecodePeer<FileUploadStartMessage>(payload));
                    break;
                case PeerType.FileChunk:
                {
                    var (tid, offset, data) = Codec.DecodeFileChunk(payload);
                    _files.OnChunk(tid, offset, data);      
                    break;
                }
                case PeerType.FileComplete:
                    _files.OnComplete(Codec.DecodePeer<FileCompleteMessage>(payload)); 
                    break;
                case PeerType.FileError:
                    _files.OnError(Codec.DecodePeer<FileErrorMessage>(payload));       
                    break;
                // Acks and results for our uploads go to the static FileSender.
                case PeerType.FileAck:
                    FileSender.OnayAlindi(Codec.DecodePeer<FileAckMessage>(payload));
                    break;
                case PeerType.FileResult:
                    FileSender.SonucAlindi(Codec.DecodePeer<FileResultMessage>(payload));
                    break;
                // A peer cancel stops the transfer in both directions under that id.
                case PeerType.FileCancel:
                    var fc = Codec.DecodePeer<FileCancelMessage>(payload);                
                    _files.OnCancel(fc);                           
                    if (Guid.TryParse(fc.TransferId, out var tid2)) FileSender.IptalEt(tid2);
                    break;
                case PeerType.FilePause:
                {
                    var fp = Codec.DecodePeer<FilePauseMessage>(payload);
                    if (Guid.TryParse(fp.TransferId, out var ptid))
                    {
                        FileSender.Beklet(ptid, fp.Paused);            
                        _files.BekletmeAyarla(ptid, fp.Paused);
                        FilePaused?.Invoke(ptid, fp.Paused);
                    }
                    break;
                }
        }
    }
    
    /// <summary>
    /// Asks for H.264 at most once per session and never after H.264 has failed; if the stream
    /// already uses h264 it is only marked as requested.
    /// </summary>
    private void MaybeRequestH264(Guid sid, ScreenInfoMessage info)
    {
        if (!_rs.TryGetValue(sid, out var s) || !PreferH264 || s.H264Requested || s.H264Failed) return;
        s.H264Requested = true;
        if (info.Codec != "h264") _ = SendSelectCodec(sid, "h264");                  
    }

    /// <summary>
    /// Every video frame is acknowledged before decoding. The decoder is created lazily with the
    /// first frame's size. A non-key frame that yields nothing, or a stall of over 1 s since the
    /// last draw of any session, asks for a key frame.
    /// </summary>
    private void DecodeVideo(Guid sid, ReadOnlyMemory<byte> payload)
    {
        if (!_rs.TryGetValue(sid, out var s)) return;
        var (keyframe, w, h, data) = Codec.DecodeVideoFrame(payload);
        var annexB = data.ToArray();
        SendFrameAck(sid);                                         
        try
        {
            if (keyframe) s.P2pBekleIdr = false;
            s.Decoder ??= new RentaZa.Media.H264Decoder(w, h);
            long t0 = Stopwatch.GetTimestamp();                         
            var frames = s.Decoder.Decode(annexB);
            long t1 = Stopwatch.GetTimestamp();                         
            bool cizildi = EmitDecoded(sid, w, h, frames);
            long t2 = Stopwatch.GetTimestamp();                         
            // The ack stage is passed as zero length (t0, t0), so the log shows decode and draw
            // times.
            KareOlcumEkle(t0, t0, t1, t2);
            long simdi = Environment.TickCount64;
            if (cizildi) { _sonCizimTick = simdi; s.IlkKareAlindi = true; }
            if (!keyframe && ((frames.Count == 0 && !cizildi) || (simdi - _sonCizimTick > 1000 && _sonCizimTick != 0)))
                VideoNeedKeyGonder(sid);
        }
        catch
        {
            // On a decode error: ask for a key frame, rebuild the decoder, decode this frame again
            // if it is a key frame, and ack. A second failure marks H.264 as failed and switches
            // the session to jpeg.
            VideoNeedKeyGonder(sid);                                
            try
            {
                s.Decoder?.Dispose();
                s.Decoder = new RentaZa.Media.H264Decoder(w, h);     
                if (keyframe) EmitDecoded(sid, w, h, s.Decoder.Decode(annexB));
                SendFrameAck(sid);                       
            }
            catch
            {
                s.H264Failed = true;
                s.Decoder?.Dispose();
                s.Decoder = null;
                SendSelectCodec(sid, "jpeg");              
            }
        }
    }
    
    /// <summary>
    /// Accepts a decoded frame when its width lies in [w, w + 16), its height is at least h and its
    /// buffer holds a full NV12 picture. Example: w 1920, h 1080, decoded 1920 x 1088 needs 1920 *
    /// 1088 * 3 / 2 = 3,133,440 bytes; the BGRA output needs 1920 * 1080 * 4 = 8,294,400 bytes.
    /// </summary>
    private bool EmitDecoded(Guid sid, int w, int h, List<RentaZa.Media.DecodedFrame> frames)
    {
        bool cizildi = false;
        foreach (var f in frames)
        {
            
            if (f.Width < w || f.Width >= w + 16 || f.Height < h || f.ActualLength < (long)f.Width * f.Height * 3 / 2)
            {
                f.Return();
                continue;
            }
            var bgra = RentaZa.Media.FramePool.Rent(w * h * 4);
            RentaZa.Media.ColorConvert.Nv12ToBgraCroppedInto(f.Nv12, f.Width, f.Height, w, h, bgra);
            // The decoder's frame goes back as soon as it is converted; only the BGRA buffer lives
            // on.
            f.Return();                                       
            if (_videoSinks.TryGetValue(sid, out var sink))
            {
                try
                {
                    // On a successful call the sink owns the buffer; on an exception or with no
                    // sink it goes back to the pool here.
                    sink(new VideoFrameData(sid, w, h, bgra));     
                    cizildi = true;
                }
                catch { RentaZa.Media.FramePool.Return(bgra); }
            }
            else
                RentaZa.Media.FramePool.Return(bgra);     
        }
        return cizildi;
    }
    /// <summary>
    /// Starts only when the UDP relay is enabled and the cookie decodes. Incoming relay frames are
    /// handled only for the still-current session and only if they decrypt. Registration runs
    /// unawaited; a setup error is logged and the relay disposed.
    /// </summary>
    private void KonsolUdpRoleBaslat(Guid sid, RemoteSession s, string? cookie)
    {
        if (!UdpRole.Acik || !UdpRole.CerezCoz(cookie, out var b) ) return;
        string host = string.IsNullOrWhiteSpace(_udpRelayHost) ? UdpRole.HostBrandingden() : _udpRelayHost;
        if (string.IsNullOrWhiteSpace(host)) return;
        try
        {
            s.UdpRole = new UdpRole(b, host, _udpRelayPort);
            s.UdpRole.CerceveGeldi = f =>
            {
                if (!_rs.TryGetValue(sid, out var anlik) || !ReferenceEquals(anlik, s)) return;
                if (Codec.PeekPeerType(f.Payload) != PeerType.EncryptedPeer) return;
                var inner = s.Crypto.UnwrapPeer(f.Payload);
                if (inner is not null) HandleInnerPeer(sid, inner);
            };
            _ = s.UdpRole.KayitOlAsync(_cts?.Token ?? default);
            RemoteWindow.GpuLog($"[udp-röle] kayıt (oturum {sid})");
        }
        catch (Exception ex)
        {
            RemoteWindow.GpuLog("[udp-röle] kurulamadı: " + ex.Message.Split('\n')[0]);
            s.UdpRole?.Dispose();
            s.UdpRole = null;
        }
    }
    /// <summary>
    /// Opens an input UDP channel to the host's port 47991 for the session's tag, wires the same
    /// handlers as a punched channel and sends a FrameAck once the key is ready.
    /// </summary>
    private async Task GirdiUdpAcAsync(Guid sid, RemoteSession s, string host)
    {
        if (!NatUcu.Etkin || !System.Net.IPAddress.TryParse(host, out var ip)) return;
        s.NatEtiketi ??= s.Crypto.KanalEtiketi(sid);
        if (s.NatEtiketi is null) return;
        try
        {
            var kanal = await NatUcu.Ortak.GirdiKanaliAlAsync(s.NatEtiketi,
                new System.Net.IPEndPoint(ip, 47991), default);
            if (kanal is null) return;
            s.GirdiUdp = kanal;
            GirdiUdpBagla(sid, s, kanal);
            KayipVideoBagla(sid, s, kanal);             
            if (s.Crypto.Ready) await kanal.SendGirdiPeerAsync(sid, s.Crypto.WrapPeer(
                Codec.EncodePeer(PeerType.FrameAck, new EmptyMessage())));
            RemoteWindow.GpuLog($"[girdi-udp] LAN {host}:47991");
        }
        catch (Exception ex) { RemoteWindow.GpuLog("[girdi-udp] açılamadı: " + ex.Message.Split('\n')[0]); }
    }

    /// <summary>
    /// Input frames must belong to the current session and decrypt; health pings are discarded
    /// before they can prove the channel, and everything else proves it and is dispatched.
    /// </summary>
    private void GirdiUdpBagla(Guid sid, RemoteSession s, UdpKanal kanal)
    {
        kanal.GirdiCerceveGeldi = f =>
        {
            if (!_rs.TryGetValue(sid, out var anlik) || !ReferenceEquals(anlik, s)) return;
            if (Codec.PeekPeerType(f.Payload) != PeerType.EncryptedPeer) return;
            if (s.Crypto.UnwrapPeer(f.Payload) is not { } inner) return;
            if (Codec.PeekPeerType(inner) == PeerType.P2pHealthPing) return;
            P2pUdpKanitla(sid, s, kanal);
            HandleInnerPeer(sid, inner);
        };
    }

    private void KayipVideoBagla(Guid sid, RemoteSession s, UdpKanal kanal)
    {
        // Lossy-path frames prove the channel even before they decrypt; only those that decrypt
        // are dispatched.
        kanal.KayipCerceveGeldi = f =>
        {
            if (!_rs.TryGetValue(sid, out var anlik) || !ReferenceEquals(anlik, s)) return;
            P2pUdpKanitla(sid, s, kanal);
            if (Codec.PeekPeerType(f.Payload) == PeerType.EncryptedPeer &&
                s.Crypto.UnwrapPeer(f.Payload) is { } inner)
                HandleInnerPeer(sid, inner);
        };
        // Acts only while the server is down: marks the session as waiting for an IDR and asks for
        // a key frame.
        kanal.KayipKareDustu = () =>
        {
            if (!_rs.TryGetValue(sid, out var anlik) || !ReferenceEquals(anlik, s)) return;
            if (SunucuAcik) return;                   
            s.P2pBekleIdr = true;                     
            s.P2pBekleIdrTick = Environment.TickCount64;
            VideoNeedKeyGonder(sid);
        };
    }

    

    
    /// <summary>
    /// One request per 300 ms for all sessions together. Example: calls at 1000, 1200 and 1350 send
    /// the first and third, since 1200 - 1000 = 200 &lt; 300.
    /// </summary>
    private void VideoNeedKeyGonder(Guid sid)
    {
        long simdi = Environment.TickCount64;
        if (simdi - _sonNeedKeyTick < KeyRequestIntervalMs) return;
        _sonNeedKeyTick = simdi;
        SendSecureInput(sid, Codec.EncodePeer(PeerType.VideoNeedKeyFrame, new EmptyMessage()));
    }
    private long _sonNeedKeyTick, _sonCizimTick;                                                    
    string? _udpRelayHost;
    int _udpRelayPort;

    /// <summary>
    /// Cancelling first stops the loops and the heartbeat timer before the sessions and the
    /// connection they use are disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _cts?.Cancel();
        foreach (var kv in _rs)
            kv.Value.Dispose();
        _rs.Clear();
        if (_conn is not null) await _conn.DisposeAsync();
        _cts?.Dispose();
    }

    /// <summary>
    /// Per-session state touched from the receive loop, direct loops, UDP callbacks and timers;
    /// tick fields are read and written with Volatile or Interlocked.
    /// </summary>
    private sealed class RemoteSession : IDisposable
    {
        public RentaZa.Media.H264Decoder? Decoder;
        public bool H264Requested, H264Failed;
        
        /// <summary>
        /// Collects eagerly sent clipboard data and raises Ready, forwarded as ClipboardReceived.
        /// </summary>
        public readonly ClipEagerAssembler ClipAssembler = new();
        
        /// <summary>
        /// Last 64 incoming clip ids, oldest removed first; the list is also the lock for the
        /// duplicate check.
        /// </summary>
        public readonly List<string> GelenPanoIdleri = new();          
public long SonGelenPanoSira;                                                   
/// <summary>
/// Bumped for each ordered clipboard send; a delayed relay copy is skipped once it changes.
/// </summary>
public long GidenPanoNesli;
        public string Password = "";
        public string? DeviceId;
        /// <summary>
        /// LAN TCP targets as host:port keys; the byte values are unused.
        /// </summary>
        public readonly ConcurrentDictionary<string, byte> LanTcpAdaylar = new();      
        /// <summary>
        /// The peer's NAT endpoints, keyed as strings, used for hole punching.
        /// </summary>
        public readonly ConcurrentDictionary<string, byte> KarsiAdaylar = new();       
        public string? DirectEndpoint;
        /// <summary>
        /// Set to 1 while TryDirectConnectAsync runs for this session.
        /// </summary>
        public int LanTcpCalisiyor;                                       
        /// <summary>
        /// Active direct line; null means traffic uses the relay. DirectAday holds a punched UDP
        /// channel not yet proved.
        /// </summary>
        public IRentaZaTransport? Direct;
        public IRentaZaTransport? DirectAday;                 
        /// <summary>
        /// TickCount64 of the first direct send (0 until then) and of the last direct receive.
        /// </summary>
        public long DirectIlkGonderimTick, DirectSonAlimTick;
        /// <summary>
        /// Once set, no new direct line is tried for the rest of the session.
        /// </summary>
        public volatile bool DirectYasak;                       
        /// <summary>
        /// Set when an unproved LAN TCP line is dropped; LAN is not tried again in this session.
        /// </summary>
        public volatile bool LanTcpYasak;                         
        public volatile string? AktifLanTcpHedef;
        public long LanTcpBuyukPaket;                                      
        /// <summary>
        /// Earliest tick for the next LAN attempt after a proven line dropped; 0 allows one at
        /// once.
        /// </summary>
        public long LanTcpBekleTick;
        /// <summary>
        /// Drops of a proven LAN line in this session; sets the backoff and a key-frame request on
        /// return.
        /// </summary>
        public int LanTcpDusme;                                            
        public volatile bool ScreenInfoAlindi;                   
        public volatile bool IlkKareAlindi;
        public volatile bool SelectMonitorKurtarmaDenendi;
        /// <summary>
        /// Tag registered with the shared NAT endpoint; Dispose removes it.
        /// </summary>
        public byte[]? NatEtiketi;                   
        public int NatDelmeCalisiyor;
        /// <summary>
        /// Last proven peer endpoint, put first in punching rounds.
        /// </summary>
        public volatile string? KanitliUc;                     
        public volatile string? KarsiEsleme;
        public volatile int KarsiPortAdimi;
        public UdpRole? UdpRole;                       
        public UdpKanal? GirdiUdp;
        /// <summary>
        /// P2pVideoRoleTick is nonzero while video is on the relay; P2pKanitTick is when a direct
        /// line was last proved.
        /// </summary>
        public long P2pVideoRoleTick, P2pKanitTick;
        public long SonKareAlimTick;
        public int P2pVideoKayip;
        /// <summary>
        /// Set when the lossy UDP path loses a frame while the server is down; a key frame clears
        /// it.
        /// </summary>
        public volatile bool P2pBekleIdr;          
        public long P2pBekleIdrTick;
        public volatile bool UzakKarakterGirisi;      
        public volatile bool StunDalga2Gitti;     
        public readonly RentaZa.Core.Security.SessionCrypto Crypto = new();

        /// <summary>
        /// Each transport is disposed once even when the same object sits in more than one field; a
        /// transport whose DisposeAsync throws synchronously is aborted instead.
        /// </summary>
        public void Dispose()
        {
            try { UdpRole?.Dispose(); } catch { }
            Crypto.Dispose();
            Decoder?.Dispose();
            var d = Direct; Direct = null;
            var dAday = DirectAday; DirectAday = null;
            var gUdp = GirdiUdp; GirdiUdp = null;
            if (d is not null) { try { _ = d.DisposeAsync(); } catch { try { d.Abort(); } catch { } } }
            if (dAday is not null && !ReferenceEquals(dAday, d)) { try { _ = dAday.DisposeAsync(); } catch { try { dAday.Abort(); } catch { } } }
            if (gUdp is not null && !ReferenceEquals(gUdp, d) && !ReferenceEquals(gUdp, dAday)) { try { gUdp.DisposeAsync(); } catch { try { gUdp.Abort(); } catch { } } }
            if (NatEtiketi is not null) { try { NatUcu.Ortak.KanalKaldir(NatEtiketi); } catch { } }
        }
    }
}
