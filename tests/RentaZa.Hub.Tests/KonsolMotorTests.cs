using System.Text;
using RentaZa.Client;
using RentaZa.Core.Protocol;
using RentaZa.Core.Security;
using RentaZa.Core.Wire;
using Xunit;

namespace RentaZa.Hub.Tests;

/// <summary>
/// KonsolMotor against the stand-in hub. The agent side is a bare RentaZaConnection driven by the
/// test, as an agent would drive it.
/// </summary>
public class KonsolMotorTests : IClassFixture<HubSunucusu>
{
    private static Task<T> Bekle<T>(TaskCompletionSource<T> tcs) => tcs.Task.WaitAsync(TimeSpan.FromSeconds(10));

    private static bool Kontrol(RentaZaFrame f, ControlType t) => f.Channel == Channel.Control && Codec.PeekControlType(f.Payload) == t;

    /// <summary>Next frame that matches, skipping the others.</summary>
    private static async Task<RentaZaFrame> Al(RentaZaConnection c, Func<RentaZaFrame, bool> istenen)
    {
        using var sure = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        while (true)
        {
            var f = await c.ReceiveFrameAsync(sure.Token) ?? throw new EndOfStreamException();
            if (istenen(f)) return f;
        }
    }

    /// <summary>Hello, then a device list round trip, so the hub has registered the socket.</summary>
    private static async Task<RentaZaConnection> Baglan(ClientRole rol, string id, bool srp = false)
    {
        var c = new RentaZaConnection(await SoketKurucu.BaglanAsync(KonsolMotor.VarsayilanSunucu, false));
        await c.SendControlAsync(ControlType.Hello, new HelloMessage { Role = rol, DeviceId = id, DisplayName = "Ajan " + id, SupportsSrp = srp });
        await c.SendControlAsync(ControlType.DeviceListRequest, new DeviceListRequest());
        await Al(c, f => Kontrol(f, ControlType.DeviceList));
        return c;
    }

    private static async Task<KonsolMotor> KonsolAc(Action<KonsolMotor> olaylar)
    {
        var m = new KonsolMotor();
        olaylar(m);
        await m.ConnectAsync(KonsolMotor.VarsayilanSunucu, "Konsol", DeviceSecurity.GenerateDeviceId());
        return m;
    }

    [Fact]
    public async Task Bos_liste_sonra_gelen_ajan_listede_ve_gelip_gidisi_konsola_ulasir()
    {
        var ajanId = DeviceSecurity.GenerateDeviceId();
        var liste = new TaskCompletionSource<IReadOnlyList<DeviceInfo>>();
        var durum = new TaskCompletionSource<DevicePresenceMessage>();
        await using var konsol = await KonsolAc(m =>
        {
            m.DeviceListReceived += l => liste.TrySetResult(l);
            m.PresenceChanged += p => { if (p.DeviceId == ajanId) durum.TrySetResult(p); };
        });
        await konsol.RequestDeviceListAsync(ajanId);
        Assert.Empty(await Bekle(liste));

        var ajan = await Baglan(ClientRole.Agent, ajanId, srp: true);
        Assert.True((await Bekle(durum)).Online);
        liste = new();
        await konsol.RequestDeviceListAsync(ajanId);
        var cihaz = Assert.Single(await Bekle(liste));
        Assert.Equal((ajanId, "Ajan " + ajanId, true, true), (cihaz.DeviceId, cihaz.DisplayName, cihaz.Online, cihaz.SupportsSrp));

        durum = new();
        await ajan.DisposeAsync();
        Assert.False((await Bekle(durum)).Online);
    }

    [Fact]
    public async Task Bagli_olmayan_cihaza_baglanma_offline_doner()
    {
        var sonuc = new TaskCompletionSource<ConnectResultMessage>();
        await using var konsol = await KonsolAc(m => m.ConnectResult += r => sonuc.TrySetResult(r));
        var hedef = DeviceSecurity.GenerateDeviceId();
        await konsol.ConnectToDeviceAsync(hedef, "482913");
        var r = await Bekle(sonuc);
        Assert.Equal((false, "offline", hedef), (r.Ok, r.Reason, r.TargetDeviceId));
    }

    [Fact]
    public async Task Kabul_edilen_oturum_tek_sonuc_verir_sifreli_cerceveler_yalniz_iki_uc_arasinda_gider()
    {
        const string sifre = "482913";
        var ajanId = DeviceSecurity.GenerateDeviceId();
        var sonuclar = new List<ConnectResultMessage>();
        var sonuc = new TaskCompletionSource<ConnectResultMessage>();
        var sohbet = new TaskCompletionSource<(Guid, string, string)>();
        var kapandi = new TaskCompletionSource<string>();
        var ajan = await Baglan(ClientRole.Agent, ajanId);
        await using var yabanci = await Baglan(ClientRole.Console, DeviceSecurity.GenerateDeviceId());
        await using var konsol = await KonsolAc(m =>
        {
            m.ConnectResult += r => { lock (sonuclar) sonuclar.Add(r); sonuc.TrySetResult(r); };
            m.ChatReceived += (s, kimden, metin) => sohbet.TrySetResult((s, kimden, metin));
            m.SessionClosed += (s, _) => kapandi.TrySetResult(s);
        });

        await konsol.ConnectToDeviceAsync(ajanId, sifre);
        var gelen = Codec.DecodeControl<IncomingConnectMessage>((await Al(ajan, f => Kontrol(f, ControlType.IncomingConnect))).Payload);
        Assert.Equal((sifre, "Konsol"), (gelen.Password, gelen.FromName));
        await ajan.SendControlAsync(ControlType.ConnectAccept, new ConnectAcceptMessage { SessionId = gelen.SessionId, Accepted = true });
        var r = await Bekle(sonuc);
        Assert.Equal((true, gelen.SessionId, ajanId), (r.Ok, r.SessionId, r.TargetDeviceId));
        var sid = Guid.Parse(r.SessionId);

        // The console's key comes in clear; both ends derive with the password.
        var keCerceve = await Al(ajan, f => f.Channel == Channel.Peer);
        Assert.Equal(sid, keCerceve.SessionId);
        var ke = Codec.DecodePeer<KeyExchangeMessage>(keCerceve.Payload);
        using var kripto = new SessionCrypto();
        kripto.DeriveKey(ke.PublicKey, sifre, ke.Kdf);
        await ajan.SendPeerAsync(sid, PeerType.KeyExchange, new KeyExchangeMessage { PublicKey = kripto.ExportPublicKey(), Kdf = kripto.IlanEdilenKdf });
        await ajan.SendPeerRawAsync(sid, kripto.WrapPeer(Codec.EncodePeer(PeerType.Chat, new ChatMessage { From = "Ajan", Text = "merhaba" })));
        Assert.Equal((sid, "Ajan", "merhaba"), await Bekle(sohbet));

        // A console that does not own the session neither gets its frames nor reaches the agent.
        await yabanci.SendPeerRawAsync(sid, Codec.EncodePeer(PeerType.Chat, new ChatMessage { Text = "araya" }));
        await yabanci.SendControlAsync(ControlType.DeviceListRequest, new DeviceListRequest());
        Assert.Equal(Channel.Control, (await Al(yabanci, f => f.Channel == Channel.Peer || Kontrol(f, ControlType.DeviceList))).Channel);
        await konsol.SendChat(sid, "Konsol", "selam");
        var ic = kripto.UnwrapPeer((await Al(ajan, f => f.Channel == Channel.Peer)).Payload);
        Assert.Equal("selam", Codec.DecodePeer<ChatMessage>(ic!).Text);

        ajan.Abort();
        Assert.Equal(gelen.SessionId, await Bekle(kapandi));
        await ajan.DisposeAsync();
        Assert.Single(sonuclar);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Srp_ile_baglanma_M2_tutarsa_kabul_tutmazsa_srp_m2_mismatch(bool dogruM2)
    {
        const string sifre = "482913";
        var ajanId = DeviceSecurity.GenerateDeviceId();
        var sonuc = new TaskCompletionSource<ConnectResultMessage>();
        await using var ajan = await Baglan(ClientRole.Agent, ajanId, srp: true);
        await using var konsol = await KonsolAc(m => m.ConnectResult += r => sonuc.TrySetResult(r));

        await konsol.ConnectToDeviceAsync(ajanId, sifre, manuallyEntered: true, targetSupportsSrp: true);
        var gelen = Codec.DecodeControl<IncomingConnectMessage>((await Al(ajan, f => Kontrol(f, ControlType.IncomingConnect))).Payload);
        Assert.Equal("", gelen.Password);
        var tuz = SrpParams.NewSalt();
        var dogrulayici = SrpParams.NewVerifierGenerator().GenerateVerifier(tuz, SrpParams.SlotIdentity(ajanId, "pin"), Encoding.UTF8.GetBytes(sifre));
        var sunucu = new SrpServerHandshake(dogrulayici);
        await ajan.SendControlAsync(ControlType.SrpChallenge, new SrpChallengeMessage
        {
            SessionId = gelen.SessionId,
            Slots = [new SrpSlot { SlotId = "pin", Salt = SrpParams.ToBase64(tuz), ServerB = SrpParams.ToBase64(sunucu.B) }],
        });
        var kanit = Codec.DecodeControl<SrpProofMessage>((await Al(ajan, f => Kontrol(f, ControlType.SrpProof))).Payload);
        var m2 = sunucu.VerifyClient(SrpParams.FromBase64ToBigInteger(gelen.SrpA!), SrpParams.FromBase64ToBytes(Assert.Single(kanit.Proofs).ClientM1));
        Assert.NotNull(m2);
        if (!dogruM2) m2[0] ^= 1;
        await ajan.SendControlAsync(ControlType.ConnectAccept, new ConnectAcceptMessage { SessionId = gelen.SessionId, Accepted = true, SrpM2 = SrpParams.ToBase64(m2) });

        var r = await Bekle(sonuc);
        Assert.Equal(dogruM2 ? (true, null) : (false, "srp-m2-mismatch"), (r.Ok, r.Reason));
    }
}
