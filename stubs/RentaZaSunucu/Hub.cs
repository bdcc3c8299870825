// Stand-in for the real RentaZa hub: the WebSocket relay at /ws between consoles and agents, in
// memory. It lists connected agents, pushes their presence, passes connect requests, SRP messages
// and answers between the two sides, and relays each session's peer frames as they are.
using System.Collections.Concurrent;
using RentaZa.Core.Protocol;
using RentaZa.Core.Wire;

namespace RentaZaSunucu;

public sealed class Hub
{
    /// <summary>Time an agent has to answer an IncomingConnect.</summary>
    const int CevapSuresiMs = 15_000;

    /// <summary>One connected socket and the Hello it sent.</summary>
    sealed class Uc(RentaZaConnection baglanti, HelloMessage hello)
    {
        public readonly RentaZaConnection Baglanti = baglanti;
        public readonly HelloMessage Hello = hello;
        public bool Ajan => Hello.Role == ClientRole.Agent;
    }

    /// <summary>
    /// One session between a console and an agent. Durum is 0 while the agent has not answered,
    /// 1 once accepted, 2 once ended; it changes only by compare-exchange, so exactly one
    /// ConnectResult goes out.
    /// </summary>
    sealed class Oturum(Guid id, Uc konsol, Uc ajan)
    {
        public readonly Guid Id = id;
        public readonly Uc Konsol = konsol, Ajan = ajan;
        public int Durum;

        /// <summary>The other end of the session from <paramref name="uc"/>; null when uc is neither end.</summary>
        public Uc? Karsi(Uc uc) => ReferenceEquals(uc, Konsol) ? Ajan : ReferenceEquals(uc, Ajan) ? Konsol : null;
    }

    readonly ConcurrentDictionary<(string DeviceId, ClientRole Role), Uc> _uclar = new();
    readonly ConcurrentDictionary<Guid, Oturum> _oturumlar = new();

    /// <summary>Whether an agent with this device id is connected now.</summary>
    public bool Cevrimici(string deviceId) => _uclar.ContainsKey((deviceId, ClientRole.Agent));

    /// <summary>Maps the hub at /ws and feeds the store's online check from it.</summary>
    public static void Ekle(WebApplication app)
    {
        var hub = new Hub();
        app.Services.GetRequiredService<Depo>().Cevrimici = hub.Cevrimici;
        app.UseWebSockets();
        app.Map("/ws", async (HttpContext c) =>
        {
            if (!c.WebSockets.IsWebSocketRequest) { c.Response.StatusCode = 400; return; }
            await hub.CalistirAsync(new RentaZaConnection(await c.WebSockets.AcceptWebSocketAsync()), c.RequestAborted);
        });
    }

    /// <summary>
    /// Serves one socket until it closes. The first frame must be a Hello; a later Hello with the
    /// same (DeviceId, Role) takes the registry slot over.
    /// </summary>
    async Task CalistirAsync(RentaZaConnection baglanti, CancellationToken ct)
    {
        Uc? uc = null;
        try
        {
            var ilk = await baglanti.ReceiveFrameAsync(ct);
            if (ilk is not { Channel: Channel.Control } f || Codec.PeekControlType(f.Payload) != ControlType.Hello) return;
            uc = new Uc(baglanti, Codec.DecodeControl<HelloMessage>(f.Payload));
            _uclar[(uc.Hello.DeviceId, uc.Hello.Role)] = uc;
            if (uc.Ajan) await DurumYayAsync(uc.Hello.DeviceId, true);
            while (await baglanti.ReceiveFrameAsync(ct) is { } cerceve)
            {
                if (cerceve.Channel == Channel.Peer) await EsAktarAsync(uc, cerceve);
                else await KontrolAsync(uc, cerceve.Payload);
            }
        }
        catch { }
        finally
        {
            if (uc != null) await AyrildiAsync(uc);
            await baglanti.DisposeAsync();
        }
    }

    /// <summary>
    /// A peer frame goes, unchanged, to the other end of an accepted session the sender belongs to;
    /// any other peer frame is dropped.
    /// </summary>
    async Task EsAktarAsync(Uc gonderen, RentaZaFrame cerceve)
    {
        if (!_oturumlar.TryGetValue(cerceve.SessionId, out var o) || o.Durum != 1) return;
        if (o.Karsi(gonderen) is { } hedef) await GonderAsync(hedef, c => c.SendPeerRawAsync(o.Id, cerceve.Payload.ToArray()));
    }

    async Task KontrolAsync(Uc uc, ReadOnlyMemory<byte> yuk)
    {
        switch (Codec.PeekControlType(yuk))
        {
            case ControlType.DeviceListRequest:
            {
                var sorgu = Codec.DecodeControl<DeviceListRequest>(yuk).Query;
                var cihazlar = _uclar.Values
                    .Where(a => a.Ajan && (string.IsNullOrEmpty(sorgu)
                        || a.Hello.DeviceId.Contains(sorgu, StringComparison.OrdinalIgnoreCase)
                        || a.Hello.DisplayName.Contains(sorgu, StringComparison.OrdinalIgnoreCase)))
                    .Select(a => new DeviceInfo { DeviceId = a.Hello.DeviceId, DisplayName = a.Hello.DisplayName, Online = true, SupportsSrp = a.Hello.SupportsSrp })
                    .ToList();
                await GonderAsync(uc, c => c.SendControlAsync(ControlType.DeviceList, new DeviceListMessage { Devices = cihazlar }));
                break;
            }
            case ControlType.ConnectRequest when !uc.Ajan:
            {
                var istek = Codec.DecodeControl<ConnectRequestMessage>(yuk);
                if (!_uclar.TryGetValue((istek.TargetDeviceId, ClientRole.Agent), out var ajan))
                {
                    await GonderAsync(uc, c => c.SendControlAsync(ControlType.ConnectResult,
                        new ConnectResultMessage { Ok = false, Reason = "offline", TargetDeviceId = istek.TargetDeviceId }));
                    break;
                }
                var o = new Oturum(Guid.NewGuid(), uc, ajan);
                _oturumlar[o.Id] = o;
                _ = ZamanAsimiAsync(o);
                await GonderAsync(ajan, c => c.SendControlAsync(ControlType.IncomingConnect, new IncomingConnectMessage
                {
                    SessionId = o.Id.ToString("D"),
                    FromName = uc.Hello.DisplayName,
                    Password = istek.Password,
                    SrpA = istek.SrpA,
                }));
                break;
            }
            case ControlType.SrpChallenge when uc.Ajan:
            {
                var m = Codec.DecodeControl<SrpChallengeMessage>(yuk);
                if (Bul(m.SessionId) is { Durum: 0 } o && ReferenceEquals(o.Ajan, uc))
                    await GonderAsync(o.Konsol, c => c.SendControlAsync(ControlType.SrpChallenge, m));
                break;
            }
            case ControlType.SrpProof when !uc.Ajan:
            {
                var m = Codec.DecodeControl<SrpProofMessage>(yuk);
                if (Bul(m.SessionId) is { Durum: 0 } o && ReferenceEquals(o.Konsol, uc))
                    await GonderAsync(o.Ajan, c => c.SendControlAsync(ControlType.SrpProof, m));
                break;
            }
            case ControlType.ConnectAccept when uc.Ajan:
            {
                var m = Codec.DecodeControl<ConnectAcceptMessage>(yuk);
                if (Bul(m.SessionId) is not { } o || !ReferenceEquals(o.Ajan, uc)) break;
                if (Interlocked.CompareExchange(ref o.Durum, m.Accepted ? 1 : 2, 0) != 0) break;
                if (!m.Accepted) _oturumlar.TryRemove(o.Id, out _);
                await GonderAsync(o.Konsol, c => c.SendControlAsync(ControlType.ConnectResult, new ConnectResultMessage
                {
                    Ok = m.Accepted,
                    SessionId = o.Id.ToString("D"),
                    TargetDeviceId = o.Ajan.Hello.DeviceId,
                    Reason = m.Reason,
                    SrpM2 = m.SrpM2,
                }));
                break;
            }
            case ControlType.SessionClosed:
            {
                var m = Codec.DecodeControl<SessionClosedMessage>(yuk);
                if (Bul(m.SessionId) is not { } o || o.Karsi(uc) is not { } kalan) break;
                await KapatAsync(o, kalan, m.Reason);
                break;
            }
            // Ping, HatDurum and anything unknown need no answer.
        }
    }

    Oturum? Bul(string sessionId)
        => Guid.TryParse(sessionId, out var id) && _oturumlar.TryGetValue(id, out var o) ? o : null;

    /// <summary>
    /// Ends a session and tells the surviving end. A console still waiting for its answer gets the
    /// one ConnectResult instead, failed with <paramref name="neden"/>. False when the session had
    /// already ended.
    /// </summary>
    async Task<bool> KapatAsync(Oturum o, Uc kalan, string? neden)
    {
        int onceki = Interlocked.Exchange(ref o.Durum, 2);
        _oturumlar.TryRemove(o.Id, out _);
        if (onceki == 2) return false;
        if (onceki == 0 && ReferenceEquals(kalan, o.Konsol))
            await GonderAsync(kalan, c => c.SendControlAsync(ControlType.ConnectResult, new ConnectResultMessage
            {
                Ok = false, SessionId = o.Id.ToString("D"), TargetDeviceId = o.Ajan.Hello.DeviceId, Reason = neden,
            }));
        else
            await GonderAsync(kalan, c => c.SendControlAsync(ControlType.SessionClosed,
                new SessionClosedMessage { SessionId = o.Id.ToString("D"), Reason = neden }));
        return true;
    }

    async Task ZamanAsimiAsync(Oturum o)
    {
        await Task.Delay(CevapSuresiMs);
        if (Volatile.Read(ref o.Durum) != 0 || !await KapatAsync(o, o.Konsol, "timeout")) return;
        // The agent hears of it too, so it drops the request it never answered.
        await GonderAsync(o.Ajan, c => c.SendControlAsync(ControlType.SessionClosed,
            new SessionClosedMessage { SessionId = o.Id.ToString("D"), Reason = "timeout" }));
    }

    /// <summary>A socket went: its sessions end, and an agent's consoles see it go offline.</summary>
    async Task AyrildiAsync(Uc uc)
    {
        var anahtar = (uc.Hello.DeviceId, uc.Hello.Role);
        bool kayittan = _uclar.TryRemove(KeyValuePair.Create(anahtar, uc));
        foreach (var o in _oturumlar.Values.ToList())
            if (o.Karsi(uc) is { } kalan) await KapatAsync(o, kalan, uc.Ajan ? "offline" : "peer-disconnected");
        if (kayittan && uc.Ajan) await DurumYayAsync(uc.Hello.DeviceId, false);
    }

    async Task DurumYayAsync(string deviceId, bool cevrimici)
    {
        var m = new DevicePresenceMessage { DeviceId = deviceId, Online = cevrimici, LastSeenUtc = DateTime.UtcNow.ToString("O") };
        foreach (var k in _uclar.Values.Where(u => !u.Ajan).ToList())
            await GonderAsync(k, c => c.SendControlAsync(ControlType.DevicePresence, m));
    }

    /// <summary>A send to a socket that is going away is dropped; its own loop cleans up.</summary>
    static async Task GonderAsync(Uc uc, Func<RentaZaConnection, Task> gonder)
    {
        try { await gonder(uc.Baglanti); } catch { }
    }
}
