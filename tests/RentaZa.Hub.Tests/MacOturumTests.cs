using System.Collections.Concurrent;
using RentaZa.Client;
using RentaZa.Core.Protocol;
using RentaZa.Core.Security;
using RentaZa.Core.Wire;
using Xunit;

namespace RentaZa.Hub.Tests;

/// <summary>
/// KonsolMotor against MacOturum through the stand-in hub. The agent's loop is the part of MacAjan
/// that hands hub frames to sessions; the desktop records the input it is given.
/// </summary>
public class MacOturumTests : IClassFixture<HubSunucusu>, IDisposable
{
    private readonly string _klasor = Directory.CreateTempSubdirectory("rentaza-mac-").FullName;
    private readonly YerelAyar _ayar;
    private readonly ConcurrentDictionary<Guid, MacOturum> _oturumlar = new();
    private readonly Masaustu _masaustu = new();
    private readonly TaskCompletionSource<(MacOturum, string)> _sohbet = new();
    private readonly TaskCompletionSource<MacOturum> _kapandi = new();

    public MacOturumTests()
    {
        Environment.SetEnvironmentVariable("RENTAZA_CONFIG_DIR", _klasor);
        _ayar = YerelAyar.Yukle();
        _ayar.SabitSifreAyarla("sabit-parola");
    }

    public void Dispose() => Directory.Delete(_klasor, true);

    private static Task<T> Bekle<T>(TaskCompletionSource<T> tcs) => tcs.Task.WaitAsync(TimeSpan.FromSeconds(10));

    private sealed class Masaustu : IMasaustuOturumu
    {
        public readonly TaskCompletionSource<(int, int)> Fare = new();
        public readonly TaskCompletionSource<int> Tuslar = new();
        private int _kare;
        public bool H264Var => false;
        public IReadOnlyList<MonitorInfo> Monitors { get; } = [new MonitorInfo { Width = 256, Height = 128, Primary = true, Name = "Ekran 1" }];
        public int Generation => 1;
        public MacVideo Video(bool tamKare, bool h264, bool keyIste) =>
            new(false, tamKare, 256, 128, null, Interlocked.Increment(ref _kare) > 2 ? [] : [new MacKaro(0, 0, 128, 128, [1, 2, 3])]);
        public void SelectMonitor(int index) { }
        public void KaliteAyarla(int level) { }
        public void FareHareket(int nx, int ny) => Fare.TrySetResult((nx, ny));
        public void FareDugme(int nx, int ny, MouseButtonKind dugme, bool basili) { }
        public void FareTekerlek(int delta) { }
        public void Tus(int sanalTus, bool basili) => Tuslar.TrySetResult(sanalTus);
        public void Dispose() { }
    }

    /// <summary>Agent side: Hello as an SRP agent, then hub frames go to MacOturum sessions.</summary>
    private async Task<RentaZaConnection> AjanAc()
    {
        var hub = new RentaZaConnection(await SoketKurucu.BaglanAsync(KonsolMotor.VarsayilanSunucu, false));
        await hub.SendControlAsync(ControlType.Hello, new HelloMessage { Role = ClientRole.Agent, DeviceId = _ayar.DeviceId, DisplayName = "Mac", SupportsSrp = true });
        await hub.SendControlAsync(ControlType.DeviceListRequest, new DeviceListRequest());
        _ = Task.Run(async () =>
        {
            while (await hub.ReceiveFrameAsync(default) is { } f)
            {
                if (f.Channel == Channel.Peer)
                {
                    if (_oturumlar.TryGetValue(f.SessionId, out var p)) await p.PeerAsync(f.Payload);
                    continue;
                }
                switch (Codec.PeekControlType(f.Payload))
                {
                    case ControlType.IncomingConnect:
                        var g = Codec.DecodeControl<IncomingConnectMessage>(f.Payload);
                        var o = new MacOturum(g, _ayar, hub, _masaustu, "Mac");
                        o.SohbetGeldi += (s, _, metin) => _sohbet.TrySetResult((s, metin));
                        o.Kapandi += s => _kapandi.TrySetResult(s);
                        _oturumlar[o.Id] = o;
                        await o.BaslatAsync();
                        break;
                    case ControlType.SrpProof:
                        var k = Codec.DecodeControl<SrpProofMessage>(f.Payload);
                        await _oturumlar[Guid.Parse(k.SessionId)].SrpKanitAsync(k);
                        break;
                    case ControlType.SessionClosed:
                        _oturumlar[Guid.Parse(Codec.DecodeControl<SessionClosedMessage>(f.Payload).SessionId)].KarsiKapatti();
                        break;
                }
            }
        });
        return hub;
    }

    private async Task<(KonsolMotor, ConnectResultMessage)> Baglan(string sifre, bool elle, TaskCompletionSource<(int, int, int)>? kare = null)
    {
        var sonuc = new TaskCompletionSource<ConnectResultMessage>();
        var m = new KonsolMotor();
        m.ConnectResult += r => sonuc.TrySetResult(r);
        if (kare != null) m.FrameReceived += (_, x, y, w, _, _) => kare.TrySetResult((x, y, w));
        await m.ConnectAsync(KonsolMotor.VarsayilanSunucu, "Konsol", DeviceSecurity.GenerateDeviceId());
        await m.ConnectToDeviceAsync(_ayar.DeviceId, sifre, manuallyEntered: elle, targetSupportsSrp: elle);
        return (m, await Bekle(sonuc));
    }

    [Fact]
    public async Task Pin_ile_oturum_kareler_giris_sohbet_ve_kapanis()
    {
        await using var ajan = await AjanAc();
        var kare = new TaskCompletionSource<(int, int, int)>();
        var sohbet = new TaskCompletionSource<string>();
        var (konsol, sonuc) = await Baglan(_ayar.AccessPassword, elle: false, kare);
        await using var _ = konsol;
        konsol.ChatReceived += (_, _, metin) => sohbet.TrySetResult(metin);
        Assert.True(sonuc.Ok);
        Assert.Equal((0, 0, 128), await Bekle(kare));

        var sid = Guid.Parse(sonuc.SessionId);
        await konsol.SendMouseMove(sid, 100, 200);
        await konsol.SendKey(sid, 0x41, true, false);
        Assert.Equal((100, 200), await Bekle(_masaustu.Fare));
        Assert.Equal(0x41, await Bekle(_masaustu.Tuslar));

        await konsol.SendChat(sid, "Konsol", "merhaba");
        var (oturum, gelen) = await Bekle(_sohbet);
        Assert.Equal("merhaba", gelen);
        await oturum.SohbetGonderAsync("selam");
        Assert.Equal("selam", await Bekle(sohbet));

        await konsol.CloseSessionAsync(sid);
        Assert.Same(oturum, await Bekle(_kapandi));
    }

    [Fact]
    public async Task Srp_ile_sabit_parola_kabul_edilir()
    {
        await using var ajan = await AjanAc();
        var kare = new TaskCompletionSource<(int, int, int)>();
        var (konsol, sonuc) = await Baglan("sabit-parola", elle: true, kare);
        await using var _ = konsol;
        Assert.True(sonuc.Ok);
        Assert.False(string.IsNullOrEmpty(sonuc.SrpM2));
        // Frames only decrypt when both ends derived the key from the same password.
        Assert.Equal((0, 0, 128), await Bekle(kare));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Yanlis_parola_reddedilir(bool srp)
    {
        await using var ajan = await AjanAc();
        var (konsol, sonuc) = await Baglan("000000", srp);
        await using var _ = konsol;
        Assert.False(sonuc.Ok);
        Assert.Equal("wrong-password", sonuc.Reason);
    }
}
