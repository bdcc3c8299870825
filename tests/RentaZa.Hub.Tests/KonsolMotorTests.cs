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
[Collection(nameof(HubSunucusu))]
public class KonsolMotorTests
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

    /// <summary>Console and agent as the two ends of an accepted session whose keys are set.</summary>
    private sealed class Oturum : IAsyncDisposable
    {
        public const string Sifre = "482913";
        public readonly List<ConnectResultMessage> Sonuclar = new();
        public KonsolMotor Konsol = null!;
        public RentaZaConnection Ajan = null!;
        public Guid Sid;
        public readonly SessionCrypto Kripto = new();

        /// <summary>The next encrypted frame the agent gets, opened.</summary>
        public async Task<ReadOnlyMemory<byte>> AjanAl()
            => Kripto.UnwrapPeer((await Al(Ajan, f => f.Channel == Channel.Peer)).Payload) ?? throw new InvalidDataException();

        public Task AjanGonder(byte[] ic) => Ajan.SendPeerRawAsync(Sid, Kripto.WrapPeer(ic));

        public async ValueTask DisposeAsync()
        {
            await Konsol.DisposeAsync();
            await Ajan.DisposeAsync();
            Kripto.Dispose();
        }
    }

    private static async Task<Oturum> OturumKur(Action<KonsolMotor> olaylar)
    {
        var o = new Oturum();
        var ajanId = DeviceSecurity.GenerateDeviceId();
        var sonuc = new TaskCompletionSource<ConnectResultMessage>();
        o.Ajan = await Baglan(ClientRole.Agent, ajanId);
        o.Konsol = await KonsolAc(m =>
        {
            m.ConnectResult += r => { lock (o.Sonuclar) o.Sonuclar.Add(r); sonuc.TrySetResult(r); };
            olaylar(m);
        });
        await o.Konsol.ConnectToDeviceAsync(ajanId, Oturum.Sifre);
        var gelen = Codec.DecodeControl<IncomingConnectMessage>((await Al(o.Ajan, f => Kontrol(f, ControlType.IncomingConnect))).Payload);
        Assert.Equal((Oturum.Sifre, "Konsol"), (gelen.Password, gelen.FromName));
        await o.Ajan.SendControlAsync(ControlType.ConnectAccept, new ConnectAcceptMessage { SessionId = gelen.SessionId, Accepted = true });
        var r = await Bekle(sonuc);
        Assert.Equal((true, gelen.SessionId, ajanId), (r.Ok, r.SessionId, r.TargetDeviceId));
        o.Sid = Guid.Parse(r.SessionId);

        // The console's key comes in clear; both ends derive with the password.
        var keCerceve = await Al(o.Ajan, f => f.Channel == Channel.Peer);
        Assert.Equal(o.Sid, keCerceve.SessionId);
        var ke = Codec.DecodePeer<KeyExchangeMessage>(keCerceve.Payload);
        o.Kripto.DeriveKey(ke.PublicKey, Oturum.Sifre, ke.Kdf);
        await o.Ajan.SendPeerAsync(o.Sid, PeerType.KeyExchange, new KeyExchangeMessage { PublicKey = o.Kripto.ExportPublicKey(), Kdf = o.Kripto.IlanEdilenKdf });
        return o;
    }

    [Fact]
    public async Task Kabul_edilen_oturum_tek_sonuc_verir_sifreli_cerceveler_yalniz_iki_uc_arasinda_gider()
    {
        var sohbet = new TaskCompletionSource<(Guid, string, string)>();
        var kapandi = new TaskCompletionSource<string>();
        await using var yabanci = await Baglan(ClientRole.Console, DeviceSecurity.GenerateDeviceId());
        await using var o = await OturumKur(m =>
        {
            m.ChatReceived += (s, kimden, metin) => sohbet.TrySetResult((s, kimden, metin));
            m.SessionClosed += (s, _) => kapandi.TrySetResult(s);
        });
        await o.AjanGonder(Codec.EncodePeer(PeerType.Chat, new ChatMessage { From = "Ajan", Text = "merhaba" }));
        Assert.Equal((o.Sid, "Ajan", "merhaba"), await Bekle(sohbet));

        // A console that does not own the session neither gets its frames nor reaches the agent.
        await yabanci.SendPeerRawAsync(o.Sid, Codec.EncodePeer(PeerType.Chat, new ChatMessage { Text = "araya" }));
        await yabanci.SendControlAsync(ControlType.DeviceListRequest, new DeviceListRequest());
        Assert.Equal(Channel.Control, (await Al(yabanci, f => f.Channel == Channel.Peer || Kontrol(f, ControlType.DeviceList))).Channel);
        await o.Konsol.SendChat(o.Sid, "Konsol", "selam");
        Assert.Equal("selam", Codec.DecodePeer<ChatMessage>(await o.AjanAl()).Text);

        o.Ajan.Abort();
        Assert.Equal(o.Sid.ToString("D"), await Bekle(kapandi));
        Assert.Single(o.Sonuclar);
    }

    /// <summary>Hands the packet back as the picture, so the test sees what reached the decoder.</summary>
    private sealed class SahteCozucu : IH264Cozucu
    {
        public IReadOnlyList<(byte[] bgra, int w, int h)> Coz(byte[] paket, int w, int h, bool key) => [(paket, w, h)];
        public void Dispose() { }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task H264_yalniz_cozucu_varsa_istenir_yoksa_JPEG_karolari_gelir(bool cozucuVar)
    {
        var video = new TaskCompletionSource<VideoFrameData>();
        var karo = new TaskCompletionSource<(int X, int Y, int W, int H, byte[] Jpeg)>();
        KonsolMotor.H264Ac = (_, _) => cozucuVar ? new SahteCozucu() : null;
        try
        {
            await using var o = await OturumKur(m => m.FrameReceived += (_, x, y, w, h, jpeg) => karo.TrySetResult((x, y, w, h, jpeg)));
            o.Konsol.SetVideoSink(o.Sid, v => video.TrySetResult(v));
            await o.AjanGonder(Codec.EncodePeer(PeerType.ScreenInfo, new ScreenInfoMessage { Width = 64, Height = 32, Codec = "jpeg" }));
            if (cozucuVar)
            {
                Assert.Equal("h264", Codec.DecodePeer<SelectCodecMessage>(await o.AjanAl()).Codec);
                await o.AjanGonder(Codec.EncodeVideoFrame(true, 64, 32, [0, 0, 0, 1, 0x65]));
                Assert.Equal(PeerType.FrameAck, Codec.PeekPeerType(await o.AjanAl()));
                var v = await Bekle(video);
                Assert.Equal((o.Sid, 64, 32), (v.SessionId, v.Width, v.Height));
                Assert.Equal([0, 0, 0, 1, 0x65], v.Bgra);
            }
            else
            {
                await o.AjanGonder(Codec.EncodeFrame(0, 0, 64, 32, [0xFF, 0xD8]));
                var k = await Bekle(karo);
                Assert.Equal((0, 0, 64, 32), (k.X, k.Y, k.W, k.H));
                Assert.Equal([0xFF, 0xD8], k.Jpeg);
                // Nothing was asked for before the answer to this request.
                await o.AjanGonder(Codec.EncodePeer(PeerType.FrameAckRequest, new EmptyMessage()));
                Assert.Equal(PeerType.FrameAck, Codec.PeekPeerType(await o.AjanAl()));
            }
        }
        finally { KonsolMotor.H264Ac = null; }
    }

    [Theory]
    [InlineData("dogru")]
    [InlineData("bozuk")]
    [InlineData("yok")]
    public async Task Srp_ile_baglanma_M2_tutarsa_kabul_tutmazsa_ya_da_yoksa_srp_m2_mismatch(string m2Durumu)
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
        if (m2Durumu == "bozuk") m2[0] ^= 1;
        await ajan.SendControlAsync(ControlType.ConnectAccept, new ConnectAcceptMessage { SessionId = gelen.SessionId, Accepted = true, SrpM2 = m2Durumu == "yok" ? null : SrpParams.ToBase64(m2) });

        var r = await Bekle(sonuc);
        Assert.Equal(m2Durumu == "dogru" ? (true, null) : (false, "srp-m2-mismatch"), (r.Ok, r.Reason));
    }
}
