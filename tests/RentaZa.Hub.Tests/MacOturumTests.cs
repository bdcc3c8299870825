using System.Collections.Concurrent;
using RentaZa.Client;
using RentaZa.Core.Protocol;
using RentaZa.Core.Security;
using RentaZa.Core.Wire;
using Xunit;

namespace RentaZa.Hub.Tests;

/// <summary>
/// Input from KonsolMotor reaching the desktop of a MacOturum through the stand-in hub. The rest
/// of a session is tested through MacAjan itself in RentaZa.Mac.Tests; off macOS MacGiris drops
/// input, so only a desktop that records what it is given shows it arriving. The agent's loop is
/// the part of MacAjan that hands hub frames to sessions.
/// </summary>
[Collection(nameof(HubSunucusu))]
public class MacOturumTests : IDisposable
{
    private readonly string _klasor = Directory.CreateTempSubdirectory("rentaza-mac-").FullName;
    private readonly YerelAyar _ayar;
    private readonly ConcurrentDictionary<Guid, MacOturum> _oturumlar = new();
    private readonly Masaustu _masaustu = new();

    public MacOturumTests()
    {
        Environment.SetEnvironmentVariable("RENTAZA_CONFIG_DIR", _klasor);
        _ayar = YerelAyar.Yukle();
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
        // The hub answers the list after it has registered the Hello; a connect before that is "offline".
        var kayitli = new TaskCompletionSource();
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
                    case ControlType.DeviceList:
                        kayitli.TrySetResult();
                        break;
                    case ControlType.IncomingConnect:
                        var g = Codec.DecodeControl<IncomingConnectMessage>(f.Payload);
                        var o = new MacOturum(g, _ayar, hub, _masaustu, "Mac");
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
        await kayitli.Task.WaitAsync(TimeSpan.FromSeconds(10));
        return hub;
    }

    [Fact]
    public async Task Fare_ve_tus_masaustune_ulasir()
    {
        await using var ajan = await AjanAc();
        var sonuc = new TaskCompletionSource<ConnectResultMessage>();
        var kare = new TaskCompletionSource();
        await using var konsol = new KonsolMotor();
        konsol.ConnectResult += r => sonuc.TrySetResult(r);
        konsol.FrameReceived += (_, _, _, _, _, _) => kare.TrySetResult();
        await konsol.ConnectAsync(KonsolMotor.VarsayilanSunucu, "Konsol", DeviceSecurity.GenerateDeviceId());
        await konsol.ConnectToDeviceAsync(_ayar.DeviceId, _ayar.AccessPassword);
        var r = await Bekle(sonuc);
        Assert.True(r.Ok);
        // Input goes out encrypted, so only once the key exchange is done (a frame has come).
        await kare.Task.WaitAsync(TimeSpan.FromSeconds(10));

        var sid = Guid.Parse(r.SessionId);
        await konsol.SendMouseMove(sid, 100, 200);
        await konsol.SendKey(sid, 0x41, true, false);
        Assert.Equal((100, 200), await Bekle(_masaustu.Fare));
        Assert.Equal(0x41, await Bekle(_masaustu.Tuslar));
    }
}
