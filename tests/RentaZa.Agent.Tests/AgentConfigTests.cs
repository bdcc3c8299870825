using RentaZa.Agent;
using RentaZa.Agent.Recording;
using RentaZa.Client;
using RentaZa.Core.Protocol;
using RentaZa.Core.Recording;
using RentaZa.Core.Security;
using RentaZa.Hub.Tests;
using Xunit;

namespace RentaZa.Agent.Tests;

/// <summary>
/// The Panel's settings (App.Config) in a settings folder of their own (RENTAZA_CONFIG_DIR), the
/// agent the Panel runs in process (MacAjan) taking the password the Panel shows, and the session
/// recordings kept under that folder.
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
        using var ajan = new MacAjan(cfg.Ayar, _ => new Masaustu(), AppBuild.Version);
        ajan.Baslat();
        cfg.SetPermanentPassword("sabit-parola");
        cfg.RegeneratePassword();

        await using var konsol = new KonsolMotor();
        var sonuc = new TaskCompletionSource<ConnectResultMessage>();
        konsol.ConnectResult += r => sonuc.TrySetResult(r);
        await konsol.ConnectAsync(KonsolMotor.VarsayilanSunucu, "Konsol", DeviceSecurity.GenerateDeviceId());
        await HubSunucusu.CevrimiciBekleAsync(konsol, cfg.DeviceId);

        foreach (var sifre in new[] { cfg.GetPassword(), "sabit-parola" })
        {
            sonuc = new();
            await konsol.ConnectToDeviceAsync(cfg.DeviceId, sifre, manuallyEntered: true, targetSupportsSrp: true);
            var r = await sonuc.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.True(r.Ok, r.Reason);
        }
    }

    /// <summary>
    /// The licence's hardware ID the Panel sends (DonanimKimlik of App.Config's device ID) stays
    /// when the settings are reset to a new device ID, so a reset gives no new trial.
    /// </summary>
    [Fact]
    public void Lisans_kimligi_ayar_sifirlaninca_degismez()
    {
        var once = AgentConfig.Load();
        File.Delete(Path.Combine(AgentConfig.ConfigDir, "ayar.json"));
        var sonra = AgentConfig.Load();
        Assert.NotEqual(once.DeviceId, sonra.DeviceId);
        Assert.Equal(DonanimKimlik.Getir(once.DeviceId), DonanimKimlik.Getir(sonra.DeviceId));
    }

    /// <summary>
    /// A recording as LocalDesktopChannel writes it (SessionRecorder), read back as the Panel's
    /// player reads it (RecordingReader); days older than the retention are removed.
    /// </summary>
    [Fact]
    public void Kayit_RecordingReader_ile_okunur_eski_gunler_silinir()
    {
        byte[][] birimler = [[0, 0, 0, 1, 0x67, 1, 2], [0, 0, 0, 1, 0x41, 3], [0, 0, 0, 1, 0x65, 4, 5, 6, 7], [0, 0, 0, 1, 0x41]];
        bool[] anahtar = [true, false, true, false];
        string yol;
        using (var kayit = new SessionRecorder("Ofis/PC"))
        {
            yol = kayit.FilePath;
            for (int i = 0; i < birimler.Length; i++)
            {
                if (i > 0) Thread.Sleep(30);
                kayit.Write(birimler[i], 1920, 1080, anahtar[i]);
            }
        }
        Assert.Matches(@"[/\\]\d{4}-\d\d-\d\d[/\\]\d\d-\d\d-\d\d_Ofis-PC\.mlrec$", yol);
        Assert.StartsWith(SessionRecorder.BaseDirectory, yol);

        using (var okuyucu = RecordingReader.Open(yol))
        {
            var dizin = okuyucu.Index;
            Assert.Equal(anahtar, dizin.Select(e => e.IsKeyframe));
            Assert.Equal(birimler, dizin.Select(okuyucu.ReadFrame));
            Assert.All(dizin, e => Assert.Equal((1920, 1080), (e.Width, e.Height)));
            Assert.All(dizin.Zip(dizin.Skip(1)), p => Assert.True(p.Second.RelativeMs >= p.First.RelativeMs + 25));
            Assert.Equal(TimeSpan.FromMilliseconds(dizin[3].RelativeMs), okuyucu.Duration);
            // Between the two keyframes playing starts at the first, after the second at the second.
            Assert.Equal(0, okuyucu.FindKeyframeIndex(TimeSpan.FromMilliseconds(dizin[1].RelativeMs)));
            Assert.Equal(2, okuyucu.FindKeyframeIndex(TimeSpan.FromMilliseconds(dizin[2].RelativeMs + 10)));
        }

        var eski = Directory.CreateDirectory(Path.Combine(SessionRecorder.BaseDirectory, "2000-01-01")).FullName;
        File.WriteAllBytes(Path.Combine(eski, "10-00-00_Eski.mlrec"), []);
        SessionRecorder.RemoveOld(0);
        Assert.True(Directory.Exists(eski));
        SessionRecorder.RemoveOld(1);
        Assert.False(Directory.Exists(eski));
        Assert.True(File.Exists(yol));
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
        public string? Karart(bool acik) => null;
        public string? GirisDondur(bool acik) => null;
        public void Dispose() { }
    }
}
