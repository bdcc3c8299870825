using System.Net;
using System.Net.Sockets;
using System.Text;
using RentaZa.Core.Protocol;
using RentaZa.Core.Wire;
using Xunit;

namespace RentaZa.Core.Tests;

public class WireTests
{
    [Fact]
    public void Kontrol_ve_es_kayitlari_JSON_ile_gidip_gelir()
    {
        var kontrol = Codec.EncodeControl(ControlType.ConnectRequest,
            new ConnectRequestMessage { TargetDeviceId = "123456789", SrpA = "QQ==" });
        Assert.Equal(ControlType.ConnectRequest, Codec.PeekControlType(kontrol));
        Assert.Contains("\"targetDeviceId\":\"123456789\"", Encoding.UTF8.GetString(kontrol, 1, kontrol.Length - 1));
        var istek = Codec.DecodeControl<ConnectRequestMessage>(kontrol);
        Assert.Equal(("123456789", "QQ=="), (istek.TargetDeviceId, istek.SrpA));

        var es = Codec.EncodePeer(PeerType.KeyExchange, new KeyExchangeMessage { PublicKey = "pk", Kdf = "hkdf" });
        Assert.Equal(PeerType.KeyExchange, Codec.PeekPeerType(es));
        Assert.Equal(new KeyExchangeMessage { PublicKey = "pk", Kdf = "hkdf" }, Codec.DecodePeer<KeyExchangeMessage>(es));
    }

    [Fact]
    public void Frame_gidip_gelir()
    {
        var p = Codec.EncodeFrame(128, -3, 64, 32, new byte[] { 0xFF, 0xD8, 0xFF });
        Assert.Equal(PeerType.Frame, Codec.PeekPeerType(p));
        var (x, y, w, h, veri) = Codec.DecodeFrame(p);
        Assert.Equal((128, -3, 64, 32), (x, y, w, h));
        Assert.Equal(new byte[] { 0xFF, 0xD8, 0xFF }, veri.ToArray());
    }

    [Fact]
    public void VideoFrame_gidip_gelir()
    {
        var p = Codec.EncodeVideoFrame(true, 1920, 1080, new byte[] { 0, 0, 0, 1, 0x67 });
        Assert.Equal(PeerType.VideoFrame, Codec.PeekPeerType(p));
        var (anahtar, w, h, veri) = Codec.DecodeVideoFrame(p);
        Assert.Equal((true, 1920, 1080), (anahtar, w, h));
        Assert.Equal(new byte[] { 0, 0, 0, 1, 0x67 }, veri.ToArray());
        Assert.False(Codec.DecodeVideoFrame(Codec.EncodeVideoFrame(false, 2, 2, default)).Keyframe);
    }

    [Fact]
    public void FileChunk_gidip_gelir()
    {
        var tid = Guid.NewGuid();
        var p = Codec.EncodeFileChunk(tid, 5_000_000_000L, new byte[] { 7, 8 });
        Assert.Equal(PeerType.FileChunk, Codec.PeekPeerType(p));
        var (t, ofs, veri) = Codec.DecodeFileChunk(p);
        Assert.Equal((tid, 5_000_000_000L), (t, ofs));
        Assert.Equal(new byte[] { 7, 8 }, veri.ToArray());
    }

    [Fact]
    public void ClipData_gidip_gelir()
    {
        var id = Guid.NewGuid();
        var p = Codec.EncodeClipData(id, -1, 65536, new byte[] { 1, 2, 3 });
        Assert.Equal(PeerType.ClipData, Codec.PeekPeerType(p));
        var c = Codec.DecodeClipData(p);
        Assert.Equal((id, -1, 65536L), (c.Id, c.FileIndex, c.Offset));
        Assert.Equal(new byte[] { 1, 2, 3 }, c.Bytes.ToArray());
    }

    [Fact]
    public void Mic_govdesi_PeerBody_ile_okunur()
    {
        var p = Codec.EncodeMic(new byte[] { 9, 8, 7 });
        Assert.Equal(PeerType.MicFrame, Codec.PeekPeerType(p));
        Assert.Equal(new byte[] { 9, 8, 7 }, Codec.PeerBody(p).ToArray());
    }

    [Fact]
    public void EncodePeerZ_CompressedEager_UnwrapZip_ile_acilir()
    {
        var mesaj = new KeyExchangeMessage { PublicKey = new string('A', 10_000) };
        var z = Codec.EncodePeerZ(PeerType.KeyExchange, mesaj);
        Assert.Equal(PeerType.CompressedEager, Codec.PeekPeerType(z));
        Assert.True(z.Length < 1000);
        var ic = Codec.UnwrapZip(z)!;
        Assert.Equal(PeerType.KeyExchange, Codec.PeekPeerType(ic));
        Assert.Equal(mesaj, Codec.DecodePeer<KeyExchangeMessage>(ic));
    }

    [Fact]
    public async Task TcpFrameTransport_cerceveleri_iki_yonde_tasir()
    {
        var dinle = new TcpListener(IPAddress.Loopback, 0);
        dinle.Start();
        try
        {
            var kabul = dinle.AcceptTcpClientAsync();
            var istemciTcp = new TcpClient();
            await istemciTcp.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)dinle.LocalEndpoint).Port);
            await using var istemci = new TcpFrameTransport(istemciTcp);
            var sunucu = new TcpFrameTransport(await kabul);
            using var sure = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var sid = Guid.NewGuid();

            await istemci.SendFrameAsync(Channel.Control, sid, new byte[] { 1, 2 }, sure.Token);
            var gelen = (await sunucu.ReceiveFrameAsync(sure.Token))!.Value;
            Assert.Equal((Channel.Control, sid), (gelen.Channel, gelen.SessionId));
            Assert.Equal(new byte[] { 1, 2 }, gelen.Payload.ToArray());

            var buyuk = new byte[200_000];
            Random.Shared.NextBytes(buyuk);
            await sunucu.SendPeerRawAsync(sid, buyuk, sure.Token);
            var donen = (await istemci.ReceiveFrameAsync(sure.Token))!.Value;
            Assert.Equal((Channel.Peer, sid), (donen.Channel, donen.SessionId));
            Assert.Equal(buyuk, donen.Payload.ToArray());

            await sunucu.DisposeAsync();
            Assert.Null(await istemci.ReceiveFrameAsync(sure.Token));
        }
        finally { dinle.Stop(); }
    }
}
