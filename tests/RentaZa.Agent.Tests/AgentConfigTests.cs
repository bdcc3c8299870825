using RentaZa.Agent;
using RentaZa.Client;
using RentaZa.Core.Protocol;
using RentaZa.Core.Security;
using RentaZa.Hub.Tests;
using Xunit;

namespace RentaZa.Agent.Tests;

/// <summary>
/// The Panel's settings (App.Config) in a settings folder of their own (RENTAZA_CONFIG_DIR), and
/// the agent the Panel runs in process (MacAjan) taking the password the Panel shows.
/// </summary>
[Collection(nameof(HubSunucusu))]
public class AgentConfigTests : IDisposable
{
    private readonly string _klasor = Directory.CreateTempSubdirectory("rentaza-agent-").FullName;

    public AgentConfigTests() => Environment.SetEnvironmentVariable("RENTAZA_CONFIG_DIR", _klasor);

    public void Dispose() => Directory.Delete(_klasor, true);

    [Fact]
    public void Ayarlar_kaydedilip_yeniden_yuklenir_beni_hatirla_kapaliyken_token_tutulmaz()
    {
        var cfg = AgentConfig.Load();
        cfg.SetMember("uye@example.com", "Üye", "token-1", remember: true);
        cfg.SetSavedConnPassword("123456789", "baglanti-sifresi");
        cfg.AddRecentRemoteId("123 456 789", "Ofis");
        cfg.RecordingRetentionDays = 7;
        cfg.Save();

        var yeni = AgentConfig.Load();
        Assert.Equal((cfg.DeviceId, cfg.GetPassword()), (yeni.DeviceId, yeni.GetPassword()));
        Assert.True(yeni.RememberMe);
        Assert.Equal("token-1", yeni.GetMemberToken());
        Assert.Equal("baglanti-sifresi", yeni.GetSavedConnPassword("123456789"));
        Assert.Equal("Ofis", yeni.RecentRemoteLabels["123456789"]);
        Assert.Equal(7, yeni.RecordingRetentionDays);

        yeni.SetMember("uye@example.com", "Üye", "token-2", remember: false);
        var ucuncu = AgentConfig.Load();
        Assert.False(ucuncu.RememberMe);
        Assert.Null(ucuncu.GetMemberToken());
    }

    /// <summary>
    /// The fixed password is set and the access password renewed while the agent runs, as the
    /// Panel's buttons do; a console reaches the agent with each, through SRP as the Panel's console connects.
    /// </summary>
    [Fact]
    public async Task Ajan_Panelin_gosterdigi_sifreleri_kabul_eder()
    {
        var cfg = AgentConfig.Load();
        using var ajan = new MacAjan(cfg.Ayar, () => new Masaustu(), AppBuild.Version);
        ajan.Baslat();
        cfg.SetPermanentPassword("sabit-parola");
        cfg.RegeneratePassword();

        await using var konsol = new KonsolMotor();
        var liste = new TaskCompletionSource<IReadOnlyList<DeviceInfo>>();
        var sonuc = new TaskCompletionSource<ConnectResultMessage>();
        konsol.DeviceListReceived += l => liste.TrySetResult(l);
        konsol.ConnectResult += r => sonuc.TrySetResult(r);
        await konsol.ConnectAsync(KonsolMotor.VarsayilanSunucu, "Konsol", DeviceSecurity.GenerateDeviceId());
        // A connect before the hub has the agent's Hello comes back "offline".
        for (int i = 0; ; i++)
        {
            await konsol.RequestDeviceListAsync();
            if ((await liste.Task.WaitAsync(TimeSpan.FromSeconds(10))).Any(d => d.DeviceId == cfg.DeviceId && d.Online)) break;
            Assert.True(i < 100, "Ajan hub'da görünmedi.");
            liste = new();
            await Task.Delay(100);
        }

        foreach (var sifre in new[] { cfg.GetPassword(), "sabit-parola" })
        {
            sonuc = new();
            await konsol.ConnectToDeviceAsync(cfg.DeviceId, sifre, manuallyEntered: true, targetSupportsSrp: true);
            var r = await sonuc.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.True(r.Ok, r.Reason);
        }
    }

    private sealed class Masaustu : IMasaustuOturumu
    {
        public bool H264Var => false;
        public IReadOnlyList<MonitorInfo> Monitors => [];
        public int Generation => 0;
        public MacVideo Video(bool tamKare, bool h264, bool keyIste) => new(false, tamKare, 0, 0, null, null);
        public void SelectMonitor(int index) { }
        public void KaliteAyarla(int level) { }
        public void FareHareket(int nx, int ny) { }
        public void FareDugme(int nx, int ny, MouseButtonKind dugme, bool basili) { }
        public void FareTekerlek(int delta) { }
        public void Tus(int sanalTus, bool basili) { }
        public void Dispose() { }
    }
}
