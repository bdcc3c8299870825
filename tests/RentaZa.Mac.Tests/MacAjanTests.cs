using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using RentaZa.Client;
using RentaZa.Core.Protocol;
using RentaZa.Core.Security;
using Xunit;
using static RentaZa.Tests.Ortak.TestOrtami;
using static RentaZa.Mac.Tests.Arac;

namespace RentaZa.Mac.Tests;

/// <summary>
/// A console (KonsolMotor) reaching this Mac through the stand-in hub: MacAjan over MacMasaustu,
/// as the main window and the --agent mode join them. Off macOS the desktop is MacYakalama's
/// 1280x720 showcase.
/// </summary>
public class MacAjanTests
{
    sealed class Konsol : IAsyncDisposable
    {
        public readonly KonsolMotor Motor = new();
        public readonly TaskCompletionSource<ConnectResultMessage> Sonuc = new();
        public readonly TaskCompletionSource<ScreenInfoMessage> Ekran = new();
        public readonly TaskCompletionSource<(int X, int Y, int W)> Kare = new();
        public readonly TaskCompletionSource<string> Sohbet = new();
        public readonly TaskCompletionSource<string> Kapandi = new();
        public readonly TaskCompletionSource<(string, string?)> Bildirim = new();
        private volatile IReadOnlyList<DeviceInfo>? _liste;

        public Konsol()
        {
            Motor.ConnectResult += r => Sonuc.TrySetResult(r);
            Motor.ScreenInfoReceived += (_, s) => Ekran.TrySetResult(s);
            Motor.FrameReceived += (_, x, y, w, _, _) => Kare.TrySetResult((x, y, w));
            Motor.ChatReceived += (_, _, metin) => Sohbet.TrySetResult(metin);
            Motor.SessionClosed += (sid, _) => Kapandi.TrySetResult(sid);
            Motor.NoticeReceived += (_, tur, _, metin) => Bildirim.TrySetResult((tur, metin));
            Motor.DeviceListReceived += l => _liste = l;
            Calistir(() => Motor.ConnectAsync(KonsolMotor.VarsayilanSunucu, "Konsol", DeviceSecurity.GenerateDeviceId()));
        }

        public ConnectResultMessage Baglan(string id, string sifre, bool elle)
        {
            Calistir(() => Motor.ConnectToDeviceAsync(id, sifre, manuallyEntered: elle, targetSupportsSrp: elle));
            return Bekle(Sonuc);
        }

        /// <summary>Until the hub lists the agent online: a connect before its Hello is registered is "offline".</summary>
        public void AjaniBekle(string id) => Bekle(() =>
        {
            if (_liste?.Any(d => d.DeviceId == id && d.Online) == true) return true;
            Calistir(() => Motor.RequestDeviceListAsync());
            return false;
        });

        public ValueTask DisposeAsync() => Motor.DisposeAsync();
    }

    [AvaloniaFact]
    public async Task Konsol_PIN_ile_baglanir_kareyi_gorur_sohbet_kapsule_ulasir_ve_kapsul_keser()
    {
        using var _ = Baslat();
        var ana = AnaAc();
        Bekle(() => Metin(ana, "lblAjan") == "Çevrimiçi · Bağlantıya Hazır");
        await using var k = new Konsol();
        var sonuc = k.Baglan(App.Ayar.DeviceId, App.Ayar.AccessPassword, elle: false);
        Assert.True(sonuc.Ok, sonuc.Reason);
        var sid = Guid.Parse(sonuc.SessionId);
        var ekran = Bekle(k.Ekran);
        Assert.Equal((1280, 720), (ekran.Width, ekran.Height));
        Assert.Equal((0, 0, 128), Bekle(k.Kare));

        Calistir(() => k.Motor.SendChat(sid, "Konsol", "merhaba"));
        var bar = PencereyiBekle("RentaZa Uzaktan Bağlı");
        Bekle(() => MetinVar(PencereyiBekle("RentaZa Uzaktan Bağlı — Bildirim"), "merhaba"));
        Tikla(Alt<Button>(bar).Single(b => ToolTip.GetTip(b) as string == "Mesajlaşmayı Aç / Gizle"));
        var sohbet = PencereyiBekle("RentaZa Uzaktan Bağlı — Sohbet");
        Assert.Contains(Alt<SelectableTextBlock>(sohbet), t => t.Text == "merhaba");
        Alt<TextBox>(sohbet).Single().Text = "selam";
        Tikla(Dugme(sohbet, "Gönder"));
        Assert.Equal("selam", Bekle(k.Sohbet));

        Tikla(Dugme(bar, "✕"));
        Assert.Equal(sid.ToString(), Bekle(k.Kapandi), ignoreCase: true);
        Bekle(() => !Acik.Contains(bar));
    }

    /// <summary>
    /// The --agent mode: the agent without a window shows in the hub's device list and takes the
    /// fixed password through SRP; a notice it broadcasts reaches the console (as the Panel's
    /// before a service install).
    /// </summary>
    [AvaloniaFact]
    public async Task Ajan_cihaz_listesinde_gorunur_sabit_sifreyi_SRP_ile_kabul_eder_ve_bildirim_yayar()
    {
        using var _ = Baslat();
        var ayar = YerelAyar.Yukle();
        ayar.SabitSifreAyarla("sabit-parola");
        using var masaustu = new MacMasaustu(null);
        using var ajan = new MacAjan(ayar, _ => masaustu.OturumAc(), "1.19.86");
        ajan.Baslat();
        Bekle(() => ajan.Cevrimici);

        await using var k = new Konsol();
        k.AjaniBekle(ayar.DeviceId);
        var sonuc = k.Baglan(ayar.DeviceId, "sabit-parola", elle: true);
        Assert.True(sonuc.Ok, sonuc.Reason);
        Assert.False(string.IsNullOrEmpty(sonuc.SrpM2));
        // Frames decrypt only when both ends derived the key from the same password.
        Assert.Equal((0, 0, 128), Bekle(k.Kare));

        Calistir(() => ajan.BildirTumOturumlaraAsync("elevation", "Hizmet kuruluyor"));
        Assert.Equal(("elevation", "Hizmet kuruluyor"), Bekle(k.Bildirim));
    }

    [AvaloniaTheory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Ajan_yanlis_sifreyi_reddeder(bool srp)
    {
        using var _ = Baslat();
        using var masaustu = new MacMasaustu(null);
        using var ajan = new MacAjan(App.Ayar, _ => masaustu.OturumAc(), "1.19.86");
        ajan.Baslat();
        Bekle(() => ajan.Cevrimici);
        await using var k = new Konsol();
        k.AjaniBekle(App.Ayar.DeviceId);
        var sonuc = k.Baglan(App.Ayar.DeviceId, "000000", srp);
        Assert.False(sonuc.Ok);
        Assert.Equal("wrong-password", sonuc.Reason);
    }
}
