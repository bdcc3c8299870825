using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using RentaZa.Client;
using RentaZa.Core.Protocol;
using RentaZa.Core.Security;
using RentaZa.Core.Wire;
using Xunit;
using static RentaZa.Tests.Ortak.TestOrtami;
using static RentaZa.Mac.Tests.Arac;

namespace RentaZa.Mac.Tests;

/// <summary>
/// AnaPencere connecting through the stand-in hub to a host in this process, which the licence
/// pre-check stops (the licence stand-in always refuses), and the device tree.
/// </summary>
public class BaglanmaTests
{
    /// <summary>
    /// The licence stand-in always refuses, so the connect stops at the licence pre-check: the
    /// refusal shows and the online host is never asked.
    /// </summary>
    [AvaloniaFact]
    public void Connect_by_id_and_pin_is_stopped_by_the_licence_check()
    {
        using var ev = new Ev();
        using var _ = Baslat();
        var ana = AnaAc();
        Baglan(ana, ev.Ayar.DeviceId, ev.Ayar.AccessPassword);
        LisansReddiniBekle(ana, ev);
    }

    [AvaloniaFact]
    public void Guest_licence_label_shows_what_the_licence_server_says()
    {
        using var _ = Baslat();
        var ana = AnaAc();
        Bekle(() => Metin(ana, "lblLisans") == "⛔ Deneme süresi etkin değil.");
    }

    /// <summary>
    /// Own devices under "Cihazlarım", then the saved groups, then unsaved recents, each with the
    /// online rows first; the filter; a double click connects with the password saved on the
    /// account and stops at the licence check, the label keeping the package state.
    /// </summary>
    [AvaloniaFact]
    public void Member_tree_orders_and_filters_rows_and_a_rows_connect_stops_at_the_licence_check()
    {
        using var ev = new Ev();
        using var _ = Baslat();
        var email = YeniEposta();
        var token = UyeOl(email);
        Assert.True(TestAppBuilder.Depo.PaketVer(email));
        Assert.True(Calistir(() => App.Uye.ClaimDeviceAsync(token, "123123123", "Ofis")).ok);
        Assert.True(Calistir(() => App.Uye.AddConnectionToGroupAsync(token, "Müşteriler", "555666777", "Depo PC")).ok);
        Assert.True(Calistir(() => App.Uye.AddConnectionToGroupAsync(token, "Müşteriler", ev.Ayar.DeviceId, "Kasa")).ok);
        Calistir(() => App.Uye.SaveConnPasswordAsync(token, ev.Ayar.DeviceId, ev.Ayar.AccessPassword));
        App.Ayar.GecmisEkle("888999000", "Eski");

        var ana = AnaAc();
        var liste = ana.FindControl<ListBox>("lstCihaz")!;
        string Satirlar() => string.Join(" | ", liste.Items.OfType<CihazSatir>().Select(c => c.Ad + "/" + c.GrupAdi + (c.Online ? "/on" : "")));
        Bekle(() => Satirlar() == "Ofis/Cihazlarım | Kasa/Müşteriler/on | Depo PC/Müşteriler | Eski/Son Bağlantı");
        Bekle(() => Metin(ana, "lblLisans").StartsWith("✅ Paket etkin"));

        var ara = ana.FindControl<TextBox>("txtAra")!;
        ara.Text = "müşteri";
        Bekle(() => Satirlar() == "Kasa/Müşteriler/on | Depo PC/Müşteriler");
        ara.Text = AnaPencere.GrupRakam("888999000")[..7];
        Bekle(() => Satirlar() == "Eski/Son Bağlantı");
        ara.Text = "";
        Bekle(() => liste.ItemCount == 4);

        var satir = (Control)liste.ContainerFromIndex(1)!;
        var nokta = satir.TranslatePoint(new Point(40, 12), ana)!.Value;
        ana.MouseDown(nokta, MouseButton.Left);
        ana.MouseUp(nokta, MouseButton.Left);
        ana.MouseDown(nokta, MouseButton.Left, RawInputModifiers.None);
        ana.MouseUp(nokta, MouseButton.Left);
        LisansReddiniBekle(ana, ev);
        Assert.StartsWith("✅ Paket etkin", Metin(ana, "lblLisans"));
    }

    /// <summary>
    /// A remote tab tries again when AnaPencere hands the windows a new hub connection; that
    /// reconnect opens an outgoing session too, so the licence check stops it as well.
    /// </summary>
    [AvaloniaFact]
    public async Task Reconnect_of_a_remote_tab_is_stopped_by_the_licence_check()
    {
        using var ev = new Ev();
        using var _ = Baslat();
        await using var eski = new KonsolMotor();
        await using var yeni = new KonsolMotor();
        Calistir(() => yeni.ConnectAsync(KonsolMotor.VarsayilanSunucu, "Konsol", DeviceSecurity.GenerateDeviceId()));
        UzakPencere.OturumAc(eski, Guid.NewGuid(), ev.Ayar.DeviceId, ev.Ayar.AccessPassword, "Ev", false, "Konsol");
        UzakPencere.MotorDegisti(yeni);
        var son = DateTime.UtcNow.AddSeconds(2);
        Bekle(() => DateTime.UtcNow > son);
        Assert.False(ev.Istendi.Task.IsCompleted);
    }

    static void Baglan(AnaPencere ana, string id, string sifre)
    {
        Yaz(ana, "txtKimlik", id);
        Yaz(ana, "txtSifre", sifre);
        Tikla(ana, "btnBaglan");
    }

    /// <summary>
    /// The refusal shows, no remote window opens, and the host gets no connect: a request sent
    /// before the refusal would reach it within the wait.
    /// </summary>
    static void LisansReddiniBekle(AnaPencere ana, Ev ev)
    {
        Bekle(() => Metin(ana, "lblDurum") == "⛔ Bağlanılamadı · Deneme süresi etkin değil.");
        var son = DateTime.UtcNow.AddSeconds(1);
        Bekle(() => DateTime.UtcNow > son);
        Assert.Empty(Acik.OfType<UzakPencere>());
        Assert.False(ev.Istendi.Task.IsCompleted);
    }

    /// <summary>The host: its own settings and an agent socket on the hub that records an incoming connect.</summary>
    sealed class Ev : IDisposable
    {
        public readonly YerelAyar Ayar;
        public readonly TaskCompletionSource<bool> Istendi = new();
        readonly RentaZaConnection _hub;

        public Ev()
        {
            var onceki = Environment.GetEnvironmentVariable("RENTAZA_CONFIG_DIR");
            Environment.SetEnvironmentVariable("RENTAZA_CONFIG_DIR", Directory.CreateTempSubdirectory("rentaza-ev-").FullName);
            Ayar = YerelAyar.Yukle();
            Environment.SetEnvironmentVariable("RENTAZA_CONFIG_DIR", onceki);
            _hub = Task.Run(AcAsync).GetAwaiter().GetResult();
        }

        async Task<RentaZaConnection> AcAsync()
        {
            var hub = new RentaZaConnection(await SoketKurucu.BaglanAsync(KonsolMotor.VarsayilanSunucu, false));
            await hub.SendControlAsync(ControlType.Hello, new HelloMessage { Role = ClientRole.Agent, DeviceId = Ayar.DeviceId, DisplayName = "Ev", SupportsSrp = true });
            // The hub answers the list after it has registered the Hello, so the host is online from here on.
            await hub.SendControlAsync(ControlType.DeviceListRequest, new DeviceListRequest());
            var kayitli = new TaskCompletionSource();
            _ = Task.Run(async () =>
            {
                try
                {
                    while (await hub.ReceiveFrameAsync(default) is { } f)
                        if (f.Channel != Channel.Peer && Codec.PeekControlType(f.Payload) is var t)
                        {
                            if (t == ControlType.DeviceList) kayitli.TrySetResult();
                            if (t == ControlType.IncomingConnect) Istendi.TrySetResult(true);
                        }
                }
                catch { }
            });
            await kayitli.Task.WaitAsync(TimeSpan.FromSeconds(10));
            return hub;
        }

        public void Dispose() => _hub.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }
}
