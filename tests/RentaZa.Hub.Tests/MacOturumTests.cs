using RentaZa.Client;
using RentaZa.Core.Protocol;
using RentaZa.Core.Security;
using RentaZa.Core.Wire;
using Xunit;

namespace RentaZa.Hub.Tests;

/// <summary>
/// Input from KonsolMotor reaching the desktop of a MacOturum through the stand-in hub, with
/// MacAjan handing the hub frames to the session over a desktop that records what it is given
/// (off macOS MacGiris drops input, so the Mac's own desktop would not show it).
/// </summary>
[Collection(nameof(HubSunucusu))]
public partial class MacOturumTests : IDisposable
{
    private readonly string _klasor = Directory.CreateTempSubdirectory("rentaza-mac-").FullName;
    private readonly YerelAyar _ayar;
    private readonly Masaustu _masaustu = new();
    private readonly MacAjan _ajan;

    public MacOturumTests()
    {
        Environment.SetEnvironmentVariable("RENTAZA_CONFIG_DIR", _klasor);
        _ayar = YerelAyar.Yukle();
        _ajan = new MacAjan(_ayar, _ => _masaustu, "1.19.86");
    }

    public void Dispose()
    {
        _ajan.Dispose();
        Directory.Delete(_klasor, true);
    }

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
        public const string KarartmaNedeni = "karartma yok";
        public string? Karart(bool acik) => acik ? KarartmaNedeni : null;
        public string? GirisDondur(bool acik) => null;
        public void Dispose() { }
    }

    /// <summary>Starts the agent and connects the console to it; returns once input can go (a frame has come).</summary>
    private async Task<Guid> BaglanAsync(KonsolMotor konsol)
    {
        _ajan.Baslat();
        var sonuc = new TaskCompletionSource<ConnectResultMessage>();
        var kare = new TaskCompletionSource();
        konsol.ConnectResult += r => sonuc.TrySetResult(r);
        konsol.FrameReceived += (_, _, _, _, _, _) => kare.TrySetResult();
        await konsol.ConnectAsync(KonsolMotor.VarsayilanSunucu, "Konsol", DeviceSecurity.GenerateDeviceId());
        await HubSunucusu.CevrimiciBekleAsync(konsol, _ayar.DeviceId);
        await konsol.ConnectToDeviceAsync(_ayar.DeviceId, _ayar.AccessPassword);
        var r = await Bekle(sonuc);
        Assert.True(r.Ok);
        // Input goes out encrypted, so only once the key exchange is done (a frame has come).
        await kare.Task.WaitAsync(TimeSpan.FromSeconds(10));
        return Guid.Parse(r.SessionId);
    }

    [Fact]
    public async Task Fare_ve_tus_masaustune_ulasir()
    {
        await using var konsol = new KonsolMotor();
        var sid = await BaglanAsync(konsol);
        await konsol.SendMouseMove(sid, 100, 200);
        await konsol.SendKey(sid, 0x41, true, false);
        Assert.Equal((100, 200), await Bekle(_masaustu.Fare));
        Assert.Equal(0x41, await Bekle(_masaustu.Tuslar));
    }

    /// <summary>The viewers show a refused privacy screen with its reason instead of a silent "on".</summary>
    [Fact]
    public async Task Karartamayan_masaustu_karartma_istegini_nedeniyle_reddeder()
    {
        await using var konsol = new KonsolMotor();
        var sid = await BaglanAsync(konsol);
        var sonuc = new TaskCompletionSource<(bool, string?)>();
        konsol.PrivacyResultReceived += (_, ok, neden) => sonuc.TrySetResult((ok, neden));
        await konsol.SendPrivacyScreen(sid, true, "Konsol");
        Assert.Equal((false, Masaustu.KarartmaNedeni), await Bekle(sonuc));
    }

    /// <summary>A viewer window that subscribes after the first ScreenInfo asks for it again by selecting the same monitor.</summary>
    [Fact]
    public async Task Ayni_ekran_secilince_ekran_bilgisi_yeniden_gelir()
    {
        await using var konsol = new KonsolMotor();
        var sid = await BaglanAsync(konsol);
        var bilgi = new TaskCompletionSource<ScreenInfoMessage>();
        konsol.ScreenInfoReceived += (_, m) => bilgi.TrySetResult(m);
        await konsol.SendSelectMonitor(sid, 0);
        Assert.Equal("Ekran 1", Assert.Single((await Bekle(bilgi)).Monitors).Name);
    }
}
