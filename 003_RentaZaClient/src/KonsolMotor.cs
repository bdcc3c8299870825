using System.Collections.Concurrent;
using System.Net.WebSockets;
using Org.BouncyCastle.Math;
using RentaZa.Core.Protocol;
using RentaZa.Core.Security;
using RentaZa.Core.Wire;

namespace RentaZa.Client;

/// <summary>
/// Mac ve Linux izleyici (konsol) motoru: hub'a konsol olarak bağlanır, cihaz listesini,
/// bağlanma isteklerini ve uçtan uca şifreli oturumları yürütür. Panel'in ConsoleClient'ı
/// örnek alınmıştır; yalnız röle kullanılır (LAN/UDP yolu yok).
/// </summary>
public sealed class KonsolMotor : IAsyncDisposable
{
    /// <summary>Hub adresi. RENTAZA_SUNUCU ayarı adları bu makineye yönlendirir.</summary>
    public const string VarsayilanSunucu = "wss://hub.example/ws";

    /// <summary>Hello ve ScreenInfo'da bildirilen platform adı (Panel'in ConsoleClient'ıyla aynı).</summary>
    internal static string PlatformAdi => IstemciPlatform.BuMakine();

    /// <summary>
    /// Platformun H.264 çözücü fabrikası (genişlik, yükseklik). Null ya da null dönen fabrika
    /// oturumu JPEG karolarda bırakır.
    /// </summary>
    public static Func<int, int, IH264Cozucu?>? H264Ac { get; set; }

    public event Action<IReadOnlyList<DeviceInfo>>? DeviceListReceived;
    public event Action<DevicePresenceMessage>? PresenceChanged;
    public event Action<ConnectResultMessage>? ConnectResult;
    /// <summary>Oturum kimliği (metin) ve neden.</summary>
    public event Action<string, string>? SessionClosed;
    /// <summary>Hata kodu ve metni.</summary>
    public event Action<string, string>? ServerError;
    public event Action<Guid, ScreenInfoMessage>? ScreenInfoReceived;
    /// <summary>JPEG karosu: oturum, X, Y, genişlik, yükseklik, JPEG baytları.</summary>
    public event Action<Guid, int, int, int, int, byte[]>? FrameReceived;
    /// <summary>Oturum, imleç türü, içerik kaydırır mı.</summary>
    public event Action<Guid, int, bool>? CursorShapeReceived;
    public event Action<Guid, bool, string?>? PrivacyResultReceived;
    /// <summary>Oturum, bildirim türü, açık mı, metin.</summary>
    public event Action<Guid, string, bool, string?>? NoticeReceived;
    /// <summary>Oturum, gönderen, metin.</summary>
    public event Action<Guid, string, string>? ChatReceived;
    public event Action<string>? Disconnected;
    /// <summary>Oturum ve kalan deneme süresi (sn).</summary>
    public event Action<Guid, long>? TrialStatusReceived;

    /// <summary>H.264 ile çözülen kareler bu alıcıya gider; null alıcıyı kaldırır.</summary>
    public void SetVideoSink(Guid sessionId, Action<VideoFrameData>? sink)
    {
        if (sink is null) _videoSinks.TryRemove(sessionId, out _);
        else _videoSinks[sessionId] = sink;
    }

    private const int KalpAtisiAraligiMs = 10_000;
    private const int ConnectInflightMs = 15_000;
    private const int ReconnectInflightMs = 4_500;
    private const int KeyRequestIntervalMs = 300;

    private readonly ConcurrentDictionary<Guid, Oturum> _rs = new();
    private readonly ConcurrentDictionary<Guid, Action<VideoFrameData>> _videoSinks = new();
    private readonly ConcurrentDictionary<string, string> _pendingPasswordsByDevice = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentQueue<string> _pendingConnectTargets = new();
    private RentaZaConnection? _conn;
    private CancellationTokenSource? _cts;
    private string _pendingPassword = "";
    private string? _lastConnectDeviceId;
    private string? _inflightConnectDevice;
    private long _inflightConnectTick;
    private bool _inflightYenidenBaglanma;
    private PendingConsoleSrp? _pendingSrp;
    private long _sonNeedKeyTick;

    public bool IsConnected => _conn?.State == WebSocketState.Open;

    /// <summary>
    /// Hello, alma döngüsü başlamadan gönderilir; ardından her 10 sn'de bir Ping gider.
    /// </summary>
    public async Task ConnectAsync(string serverUrl, string displayName,
        string myDeviceId = "", string? memberToken = null, string? licenseDeviceId = null,
        CancellationToken ct = default)
    {
        var ws = await SoketKurucu.BaglanAsync(serverUrl, false, ct);
        var conn = new RentaZaConnection(ws);
        _conn = conn;
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        await conn.SendControlAsync(ControlType.Hello, new HelloMessage
        {
            Role = ClientRole.Console,
            DisplayName = displayName,
            DeviceId = myDeviceId,
            OsVersion = Environment.OSVersion.VersionString,
            Platform = PlatformAdi,
            AppVersion = "1.19.86",
            MemberToken = memberToken,
            LicenseDeviceId = licenseDeviceId,
        }, ct);
        _ = Task.Run(() => ReceiveLoopAsync(conn, _cts.Token));
        KalpAtisiBaslat(conn, _cts.Token);
    }

    /// <summary>Gönderilemeyen Ping bağlantıyı kapatır; alma döngüsü biter, Disconnected gelir.</summary>
    private static void KalpAtisiBaslat(RentaZaConnection conn, CancellationToken ct)
    {
        var t = new Timer(async _ =>
        {
            try { await conn.SendControlAsync(ControlType.Ping, new EmptyMessage(), ct); }
            catch (OperationCanceledException) { }
            catch { try { await conn.DisposeAsync(); } catch { } }
        }, null, KalpAtisiAraligiMs, KalpAtisiAraligiMs);
        ct.Register(() => t.Dispose());
    }

    public Task RequestDeviceListAsync(string? query = null)
        => _conn!.SendControlAsync(ControlType.DeviceListRequest, new DeviceListRequest { Query = query }, default);

    /// <summary>Boşluklar ve büyük/küçük harf gözetilmeden aynı cihaz kimliği mi.</summary>
    private static bool AyniCihaz(string? a, string? b)
        => string.Equals(NormCihazId(a), NormCihazId(b), StringComparison.OrdinalIgnoreCase);

    private static string NormCihazId(string? s) => string.IsNullOrWhiteSpace(s) ? "" : s.Replace(" ", "").Trim();

    /// <summary>
    /// Yanıt bekleyen istek varken (15 sn, yeniden bağlanmada 4,5 sn) yeniden bağlanma istekleri
    /// sessizce atlanır, aynı cihaza elle yapılan ikinci istek hata verir. SRP yalnız parola elle
    /// girildiyse, hedef destekliyorsa ve parola boş değilse kullanılır; o zaman parola gitmez,
    /// yalnız A gider.
    /// </summary>
    public Task ConnectToDeviceAsync(string deviceId, string password, bool manuallyEntered = false,
        bool targetSupportsSrp = false, bool isReconnect = false)
    {
        var simdi = Environment.TickCount64;
        int pencere = isReconnect ? ReconnectInflightMs : ConnectInflightMs;
        if (_inflightConnectDevice is not null && simdi - _inflightConnectTick < pencere)
        {
            if (isReconnect) return Task.CompletedTask;
            if (!_inflightYenidenBaglanma && AyniCihaz(_inflightConnectDevice, deviceId))
            {
                int kalan = (int)Math.Ceiling((pencere - (simdi - _inflightConnectTick)) / 1000.0);
                throw new InvalidOperationException($"Bu cihaz için yanıt bekleyen bir bağlantı isteği var; {kalan} sn sonra yeniden deneyin.");
            }
        }
        _inflightConnectDevice = deviceId;
        _inflightConnectTick = simdi;
        _inflightYenidenBaglanma = isReconnect;
        _pendingPassword = password ?? "";
        _pendingPasswordsByDevice[deviceId] = _pendingPassword;
        _lastConnectDeviceId = deviceId;
        var c = _conn;
        if (c is null || c.State != WebSocketState.Open)
        {
            _inflightConnectDevice = null;
            return Task.FromException(new InvalidOperationException("Sunucuya bağlı değil."));
        }
        // Her ConnectResult kuyruktan bir hedef alır; kuyruğa yalnız gerçekten gönderilen istek girer.
        _pendingConnectTargets.Enqueue(deviceId);
        if (manuallyEntered && targetSupportsSrp && !string.IsNullOrEmpty(password))
        {
            var h = new SrpClientHandshake(password);
            _pendingSrp = new PendingConsoleSrp { DeviceId = deviceId, Handshake = h };
            return c.SendControlAsync(ControlType.ConnectRequest, new ConnectRequestMessage
            {
                TargetDeviceId = deviceId,
                SrpA = SrpParams.ToBase64(h.A),
            }, default);
        }
        _pendingSrp = null;
        return c.SendControlAsync(ControlType.ConnectRequest, new ConnectRequestMessage
        {
            TargetDeviceId = deviceId,
            Password = password ?? "",
        }, default);
    }

    public Task CloseSessionAsync(Guid sessionId, string reason = "user-closed")
    {
        if (_rs.TryRemove(sessionId, out var s)) s.Dispose();
        return _conn!.SendControlAsync(ControlType.SessionClosed, new SessionClosedMessage
        {
            SessionId = sessionId.ToString(),
            Reason = reason,
        }, default);
    }

    public Task SendMouseMove(Guid sid, int nx, int ny)
        => SendSecure(sid, Codec.EncodePeer(PeerType.MouseMove, new MouseMoveMessage { Nx = nx, Ny = ny }));

    public Task SendMouseButton(Guid sid, int nx, int ny, MouseButtonKind btn, bool down)
        => SendSecure(sid, Codec.EncodePeer(PeerType.MouseButton,
            new MouseButtonMessage { Nx = nx, Ny = ny, Button = btn, Down = down }));

    public Task SendMouseWheel(Guid sid, int delta)
        => SendSecure(sid, Codec.EncodePeer(PeerType.MouseWheel, new MouseWheelMessage { Delta = delta }));

    public Task SendKey(Guid sid, int vk, bool down, bool extended, int? locks = null)
        => SendSecure(sid, Codec.EncodePeer(PeerType.KeyEvent,
            new KeyEventMessage { VirtualKey = vk, Down = down, Extended = extended, Locks = locks }));

    /// <summary>0 ilk ekran; 255 tüm ekranlar.</summary>
    public Task SendSelectMonitor(Guid sid, int index)
        => SendSecure(sid, Codec.EncodePeer(PeerType.SelectMonitor, new SelectMonitorMessage { Index = index }));

    /// <summary>"h264" ya da "jpeg".</summary>
    public Task SendSelectCodec(Guid sid, string codec)
        => SendSecure(sid, Codec.EncodePeer(PeerType.SelectCodec, new SelectCodecMessage { Codec = codec }));

    public Task SendSelectQuality(Guid sid, int level)
        => SendSecure(sid, Codec.EncodePeer(PeerType.SelectQuality, new SelectQualityMessage { Level = level }));

    public Task SendPrivacyScreen(Guid sid, bool on, string? byName, int mode = 0)
        => SendSecure(sid, Codec.EncodePeer(PeerType.PrivacyScreen, new PrivacyScreenMessage { On = on, ByName = byName, Mode = mode }));

    public Task SendFreezeInput(Guid sid, bool on)
        => SendSecure(sid, Codec.EncodePeer(PeerType.FreezeInput, new FreezeInputMessage { On = on }));

    public Task SendTargetSize(Guid sid, int maxDim)
        => SendSecure(sid, Codec.EncodePeer(PeerType.SetTargetSize, new SetTargetSizeMessage { MaxDim = maxDim }));

    public Task SendChat(Guid sid, string from, string text)
        => SendSecure(sid, Codec.EncodePeer(PeerType.Chat, new ChatMessage { From = from, Text = text }));

    public Task SendFrameAck(Guid sid)
        => SendSecure(sid, Codec.EncodePeer(PeerType.FrameAck, new EmptyMessage()));

    /// <summary>
    /// Şifreli gönderim röle üzerinden yapılır. Oturum yoksa, anahtar hazır değilse ya da sunucu
    /// bağlantısı kapalıysa yük atılır.
    /// </summary>
    private Task SendSecure(Guid sid, byte[] innerPeerPayload)
    {
        var c = _conn;
        if (!_rs.TryGetValue(sid, out var s) || !s.Crypto.Ready || c is null || c.State != WebSocketState.Open)
            return Task.CompletedTask;
        return c.SendPeerRawAsync(sid, s.Crypto.WrapPeer(innerPeerPayload));
    }

    /// <summary>
    /// Bir mesajın işlenememesi döngüyü durdurmaz. Döngü bitince (uzak kapattı, hata ya da iptal)
    /// bekleyen bağlantı koruması kalkar ve Disconnected gelir.
    /// </summary>
    private async Task ReceiveLoopAsync(RentaZaConnection conn, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var frame = await conn.ReceiveFrameAsync(ct);
                if (frame is null) break;
                try { Dispatch(frame.Value); }
                catch (Exception ex) { Console.WriteLine("[konsol] Sunucu mesajı işlenemedi (atlandı): " + ex.GetType().Name + ": " + ex.Message); }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Console.WriteLine("[kopma] sunucu bağlantısı düştü: " + ex.GetType().Name + ": " + ex.Message); }
        finally
        {
            _inflightConnectDevice = null;
            Disconnected?.Invoke("Sunucu bağlantısı kapandı.");
        }
    }

    private void Dispatch(RentaZaFrame frame)
    {
        if (frame.Channel == Channel.Peer)
        {
            // Bilinmeyen oturumun eş çerçevesi atılır.
            if (!_rs.TryGetValue(frame.SessionId, out var s)) return;
            var peerType = Codec.PeekPeerType(frame.Payload);
            if (peerType == PeerType.KeyExchange)
            {
                var ke = Codec.DecodePeer<KeyExchangeMessage>(frame.Payload);
                // Türetme hata verirse oturum anahtarsız kalır ve şifreli gönderimler atılır.
                try { s.Crypto.DeriveKey(ke.PublicKey, s.Password, ke.Kdf); } catch { }
            }
            else if (peerType == PeerType.EncryptedPeer)
            {
                var inner = s.Crypto.UnwrapPeer(frame.Payload);
                if (inner is not null) HandleInnerPeer(frame.SessionId, inner);
            }
            return;
        }
        switch (Codec.PeekControlType(frame.Payload))
        {
            case ControlType.Error:
            {
                var e = Codec.DecodeControl<ErrorMessage>(frame.Payload);
                ServerError?.Invoke(e.Code ?? "", e.Message ?? "");
                break;
            }
            case ControlType.DeviceList:
                DeviceListReceived?.Invoke(Codec.DecodeControl<DeviceListMessage>(frame.Payload).Devices);
                break;
            case ControlType.DevicePresence:
            {
                var p = Codec.DecodeControl<DevicePresenceMessage>(frame.Payload);
                // Bekleyen isteğin cihazı için gelen durum bildirimi mükerrer korumasını kaldırır.
                if (_inflightConnectDevice is not null && AyniCihaz(_inflightConnectDevice, p.DeviceId))
                    _inflightConnectDevice = null;
                PresenceChanged?.Invoke(p);
                break;
            }
            case ControlType.SrpChallenge:
                HandleSrpChallenge(Codec.DecodeControl<SrpChallengeMessage>(frame.Payload));
                break;
            // Her sonuç, başarılı ya da değil, kuyruktan bir hedef alır. Cihaz kimliği önce
            // mesajdan, sonra kuyruktan, sonra son istekten gelir.
            case ControlType.ConnectResult:
            {
                var r = Codec.DecodeControl<ConnectResultMessage>(frame.Payload);
                _inflightConnectDevice = null;
                var srp = _pendingSrp;
                _pendingSrp = null;
                _pendingConnectTargets.TryDequeue(out var gonderilenCihaz);
                var hedef = string.IsNullOrEmpty(r.TargetDeviceId) ? (gonderilenCihaz ?? _lastConnectDeviceId) : r.TargetDeviceId;
                if (string.IsNullOrEmpty(r.TargetDeviceId) && !string.IsNullOrEmpty(hedef))
                    r = r with { TargetDeviceId = hedef };
                if (r.Ok && Guid.TryParse(r.SessionId, out var sid))
                {
                    // M2 yoksa ya da tutmazsa oturum başlamaz; sonuç "srp-m2-mismatch" ile başarısız bildirilir.
                    if (srp is not null && !VerifySrpM2(srp, r.SrpM2 ?? ""))
                    {
                        ConnectResult?.Invoke(r with { Ok = false, Reason = "srp-m2-mismatch" });
                        break;
                    }
                    BeginSecureSession(sid, hedef);
                }
                ConnectResult?.Invoke(r);
                break;
            }
            case ControlType.SessionClosed:
            {
                var m = Codec.DecodeControl<SessionClosedMessage>(frame.Payload);
                if (Guid.TryParse(m.SessionId, out var sid2) && _rs.TryRemove(sid2, out var s)) s.Dispose();
                SessionClosed?.Invoke(m.SessionId, m.Reason ?? "");
                break;
            }
            case ControlType.TrialStatus:
            {
                var m = Codec.DecodeControl<TrialStatusMessage>(frame.Payload);
                if (Guid.TryParse(m.SessionId, out var sid3)) TrialStatusReceived?.Invoke(sid3, m.RemainingSeconds);
                break;
            }
        }
    }

    /// <summary>
    /// Oturum, anahtar değişimi gönderilmeden önce tabloya girer ki ajanın yanıtı onu bulsun.
    /// Parola önce cihaza göre, yoksa son istekten alınır.
    /// </summary>
    private void BeginSecureSession(Guid sid, string? hedef)
    {
        if (_rs.TryRemove(sid, out var eski)) eski.Dispose();
        string pass = !string.IsNullOrEmpty(hedef) && _pendingPasswordsByDevice.TryGetValue(hedef, out var sifre)
            ? sifre : _pendingPassword;
        var s = new Oturum { Password = pass };
        _rs[sid] = s;
        var c = _conn!;
        _ = c.SendControlAsync(ControlType.HatDurum, new HatDurumMessage { SessionId = sid.ToString("D"), Hat = "Sunucu" });
        _ = c.SendPeerAsync(sid, PeerType.KeyExchange,
            new KeyExchangeMessage { PublicKey = s.Crypto.ExportPublicKey(), Kdf = s.Crypto.IlanEdilenKdf });
    }

    /// <summary>Sınanan her yuva için bir aday tutulur; sunucunun M2'si hepsine karşı denenir.</summary>
    private sealed class PendingConsoleSrp
    {
        public required string DeviceId;
        public required SrpClientHandshake Handshake;
        public readonly List<(string SlotId, BigInteger S, byte[] M1)> Candidates = new();
    }

    /// <summary>
    /// Bekleyen SRP yoksa yok sayılır. Hesaplanamayan yuva atlanır; kanıt en az bir yuva
    /// tuttuysa gönderilir.
    /// </summary>
    private void HandleSrpChallenge(SrpChallengeMessage msg)
    {
        var bekleyen = _pendingSrp;
        if (bekleyen is null) return;
        var proof = new SrpProofMessage { SessionId = msg.SessionId };
        foreach (var c in msg.Slots)
        {
            try
            {
                var identity = SrpParams.SlotIdentity(bekleyen.DeviceId, c.SlotId);
                var salt = SrpParams.FromBase64ToBytes(c.Salt);
                var bPub = SrpParams.FromBase64ToBigInteger(c.ServerB);
                var m1 = bekleyen.Handshake.ComputeCandidateM1(identity, salt, bPub, out var s);
                bekleyen.Candidates.Add((c.SlotId, s, m1));
                proof.Proofs.Add(new SrpSlotProof { SlotId = c.SlotId, ClientM1 = SrpParams.ToBase64(m1) });
            }
            catch { }
        }
        if (proof.Proofs.Count > 0) _ = _conn!.SendControlAsync(ControlType.SrpProof, proof);
    }

    /// <summary>M2 herhangi bir yuvanın adayıyla tutarsa true; geçersiz base64 false verir.</summary>
    private static bool VerifySrpM2(PendingConsoleSrp bekleyen, string m2B64)
    {
        byte[] m2;
        try { m2 = SrpParams.FromBase64ToBytes(m2B64); } catch { return false; }
        foreach (var c in bekleyen.Candidates)
            if (SrpClientHandshake.ComputeM2(bekleyen.Handshake.A, c.M1, c.S).AsSpan().SequenceEqual(m2)) return true;
        return false;
    }

    private void HandleInnerPeer(Guid sid, ReadOnlyMemory<byte> payload)
    {
        switch (Codec.PeekPeerType(payload))
        {
            case PeerType.CompressedEager:
                var acik = Codec.UnwrapZip(payload);
                if (acik is not null) HandleInnerPeer(sid, acik);
                break;
            case PeerType.ScreenInfo:
            {
                var info = Codec.DecodePeer<ScreenInfoMessage>(payload);
                ScreenInfoReceived?.Invoke(sid, info);
                MaybeRequestH264(sid, info);
                break;
            }
            case PeerType.Frame:
            {
                var (x, y, fw, fh, data) = Codec.DecodeFrame(payload);
                FrameReceived?.Invoke(sid, x, y, fw, fh, data.ToArray());
                break;
            }
            case PeerType.VideoFrame:
                DecodeVideo(sid, payload);
                break;
            case PeerType.CursorShape:
            {
                var cm = Codec.DecodePeer<CursorShapeMessage>(payload);
                CursorShapeReceived?.Invoke(sid, cm.Cursor, cm.IcerikKaydirir);
                break;
            }
            case PeerType.PrivacyScreenResult:
            {
                var pr = Codec.DecodePeer<PrivacyResultMessage>(payload);
                PrivacyResultReceived?.Invoke(sid, pr.Ok, pr.Reason);
                break;
            }
            case PeerType.SessionNotice:
            {
                var nm = Codec.DecodePeer<NoticeMessage>(payload);
                if (nm.Kind == "uac-blocked-elev" && !string.IsNullOrEmpty(nm.Arg))
                    NoticeReceived?.Invoke(sid, "elev-hint", false, nm.Arg);
                NoticeReceived?.Invoke(sid, nm.Kind, nm.On, nm.Kind == "elev-hint" ? nm.Arg : nm.Text);
                break;
            }
            case PeerType.Chat:
            {
                var chat = Codec.DecodePeer<ChatMessage>(payload);
                ChatReceived?.Invoke(sid, chat.From, chat.Text);
                break;
            }
            case PeerType.FrameAckRequest:
                _ = SendFrameAck(sid);
                break;
        }
    }

    /// <summary>
    /// H.264 yalnız fabrika bu ekran boyu için bir çözücü verirse istenir; oturum başına bir kez.
    /// </summary>
    private void MaybeRequestH264(Guid sid, ScreenInfoMessage info)
    {
        if (!_rs.TryGetValue(sid, out var s) || s.H264Requested || s.H264Failed) return;
        s.Cozucu ??= CozucuAc(info.Width, info.Height);
        if (s.Cozucu is null) return;
        s.H264Requested = true;
        if (info.Codec != "h264") _ = SendSelectCodec(sid, "h264");
    }

    private static IH264Cozucu? CozucuAc(int w, int h)
    {
        try { return H264Ac?.Invoke(w, h); } catch { return null; }
    }

    /// <summary>
    /// Onay çözmeden önce gider. Kare çizilemeyen anahtar-olmayan karede anahtar kare istenir.
    /// Çözme hatasında çözücü yeniden kurulur; o da olmazsa H.264 bırakılır ve JPEG istenir.
    /// </summary>
    private void DecodeVideo(Guid sid, ReadOnlyMemory<byte> payload)
    {
        if (!_rs.TryGetValue(sid, out var s)) return;
        var (keyframe, w, h, data) = Codec.DecodeVideoFrame(payload);
        var annexB = data.ToArray();
        _ = SendFrameAck(sid);
        try
        {
            s.Cozucu ??= CozucuAc(w, h) ?? throw new InvalidOperationException("H.264 çözücü yok.");
            bool cizildi = EmitDecoded(sid, s.Cozucu.Coz(annexB, w, h, keyframe));
            if (!keyframe && !cizildi) VideoNeedKeyGonder(sid);
        }
        catch
        {
            VideoNeedKeyGonder(sid);
            try
            {
                s.Cozucu?.Dispose();
                s.Cozucu = CozucuAc(w, h) ?? throw new InvalidOperationException("H.264 çözücü yok.");
                if (keyframe) EmitDecoded(sid, s.Cozucu.Coz(annexB, w, h, keyframe));
            }
            catch
            {
                s.H264Failed = true;
                s.Cozucu?.Dispose();
                s.Cozucu = null;
                _ = SendSelectCodec(sid, "jpeg");
            }
        }
    }

    private bool EmitDecoded(Guid sid, IReadOnlyList<(byte[] bgra, int w, int h)> kareler)
    {
        bool cizildi = false;
        foreach (var (bgra, fw, fh) in kareler)
        {
            if (!_videoSinks.TryGetValue(sid, out var sink)) continue;
            try { sink(new VideoFrameData(sid, fw, fh, bgra)); cizildi = true; } catch { }
        }
        return cizildi;
    }

    /// <summary>Anahtar kare isteği tüm oturumlarda en çok 300 ms'de bir gider.</summary>
    private void VideoNeedKeyGonder(Guid sid)
    {
        long simdi = Environment.TickCount64;
        if (simdi - _sonNeedKeyTick < KeyRequestIntervalMs) return;
        _sonNeedKeyTick = simdi;
        _ = SendSecure(sid, Codec.EncodePeer(PeerType.VideoNeedKeyFrame, new EmptyMessage()));
    }

    /// <summary>Önce döngüler ve kalp atışı durur, sonra oturumlar ve soket kapanır.</summary>
    public async ValueTask DisposeAsync()
    {
        _cts?.Cancel();
        foreach (var kv in _rs) kv.Value.Dispose();
        _rs.Clear();
        if (_conn is not null) await _conn.DisposeAsync();
        _cts?.Dispose();
    }

    private sealed class Oturum : IDisposable
    {
        public string Password = "";
        public IH264Cozucu? Cozucu;
        public bool H264Requested, H264Failed;
        public readonly SessionCrypto Crypto = new();

        public void Dispose()
        {
            Crypto.Dispose();
            Cozucu?.Dispose();
        }
    }
}
