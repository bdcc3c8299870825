using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using RentaZa.Client;
using RentaZa.Core.Protocol;
using RentaZa.Core.Wire;
using SkiaSharp;
using Xunit;
using static RentaZa.Tests.Ortak.TestOrtami;
using static RentaZa.Mac.Tests.Arac;

namespace RentaZa.Mac.Tests;

/// <summary>
/// AnaPencere connecting through the stand-in hub to a host in this process (the part of MacAjan
/// that hands hub frames to MacOturum sessions, over a desktop that records what it is given),
/// UzakPencere showing it, and the device tree.
/// </summary>
public class BaglanmaTests
{
    [AvaloniaFact]
    public void Connects_by_id_and_pin_and_shows_the_hosts_frame()
    {
        using var ev = new Ev();
        using var _ = Baslat();
        var ana = AnaAc();
        Baglan(ana, ev.Ayar.DeviceId, ev.Ayar.AccessPassword);
        var uzak = UzakBekle();
        var img = uzak.FindControl<Image>("imgEkran")!;
        Bekle(() => img.Source is WriteableBitmap && !uzak.FindControl<TextBlock>("lblDurum")!.IsVisible);
        var wb = (WriteableBitmap)img.Source!;
        Assert.Equal(new PixelSize(256, 128), wb.PixelSize);
        using (var fb = wb.Lock())
        {
            // BGRA: the host's tiles are red.
            var p = new byte[4];
            Marshal.Copy(fb.Address + 64 * fb.RowBytes + 200 * 4, p, 0, 4);
            Assert.True(p[2] > 200 && p[1] < 60 && p[0] < 60, string.Join(",", p));
        }
        Assert.Equal("RentaZa — Ev", uzak.Title);
        Assert.Equal(ev.Ayar.DeviceId, App.Ayar.RecentDeviceIds[0]);
    }

    [AvaloniaFact]
    public void Mouse_keys_chat_monitor_and_quality_reach_the_host_and_closing_ends_the_session()
    {
        using var ev = new Ev();
        using var _ = Baslat();
        var ana = AnaAc();
        Baglan(ana, ev.Ayar.DeviceId, ev.Ayar.AccessPassword);
        var uzak = UzakBekle();
        var img = uzak.FindControl<Image>("imgEkran")!;
        // Fitted to the window once laid out.
        Bekle(() => img.Source is WriteableBitmap && img.Bounds.Width > 0 && Math.Abs(img.Bounds.Width - img.Width) < 1);

        var orta = img.TranslatePoint(new Point(img.Bounds.Width / 2, img.Bounds.Height / 2), uzak)!.Value;
        uzak.MouseDown(orta, MouseButton.Left);
        uzak.MouseUp(orta, MouseButton.Left);
        var (nx, ny) = Arac.Bekle(ev.Masaustu.Fare);
        Assert.InRange(nx, 32000, 33500);
        Assert.InRange(ny, 32000, 33500);
        uzak.KeyPress(Key.A, RawInputModifiers.None, PhysicalKey.A, "a");
        // The ISO keyboard's extra key left of Z is VK_OEM_102, not the backslash key's VK.
        uzak.KeyPress(Key.OemBackslash, RawInputModifiers.None, PhysicalKey.IntlBackslash, "<");
        Bekle(() => ev.Masaustu.Tuslar.Count == 2);
        Assert.Equal([0x41, 0xE2], ev.Masaustu.Tuslar);

        var txt = uzak.FindControl<TextBox>("txtSohbet")!;
        txt.Text = "merhaba";
        txt.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        Assert.Equal("merhaba", Arac.Bekle(ev.Sohbet));
        Calistir(() => ev.Oturum!.SohbetGonderAsync("selam"));
        Bekle(() => uzak.FindControl<Button>("btnSohbet")!.Content as string == "💬 Sohbet (1)");

        uzak.FindControl<ComboBox>("cmbMonitor")!.SelectedIndex = 1;
        Assert.Equal(1, Arac.Bekle(ev.Masaustu.Ekran));
        uzak.FindControl<ComboBox>("cmbKalite")!.SelectedIndex = 2;
        Assert.Equal(2, Arac.Bekle(ev.Masaustu.Kalite));

        uzak.Close();
        Arac.Bekle(ev.Kapandi);
    }

    [AvaloniaFact]
    public void Sessions_share_one_window_as_tabs_while_merging_and_split_when_it_is_turned_off()
    {
        using var ev1 = new Ev();
        using var ev2 = new Ev();
        using var _ = Baslat();
        var ana = AnaAc();
        Baglan(ana, ev1.Ayar.DeviceId, ev1.Ayar.AccessPassword);
        UzakBekle();
        Baglan(ana, ev2.Ayar.DeviceId, ev2.Ayar.AccessPassword);
        // The recent entry is written in the same step that opens the session's tab.
        Bekle(() => App.Ayar.RecentDeviceIds.Count == 2);
        Assert.Single(Acik.OfType<UzakPencere>());

        ana.FindControl<CheckBox>("chkSekme")!.IsChecked = false;
        Bekle(() => Acik.OfType<UzakPencere>().Count() == 2);
        Assert.False(YerelAyar.Yukle().MergeConnectionsInTabs);
    }

    [AvaloniaFact]
    public void Wrong_password_is_refused_and_the_id_stays_for_the_right_one()
    {
        using var ev = new Ev();
        using var _ = Baslat();
        var ana = AnaAc();
        Baglan(ana, ev.Ayar.DeviceId, "000000");
        Bekle(() => Metin(ana, "lblDurum").EndsWith("şifre hatalı; yeniden girin."));
        Assert.Equal("", ana.FindControl<TextBox>("txtSifre")!.Text);
        Assert.Empty(Acik.OfType<UzakPencere>());

        Baglan(ana, ana.FindControl<TextBox>("txtKimlik")!.Text!, ev.Ayar.AccessPassword);
        UzakBekle();
    }

    [AvaloniaFact]
    public void An_id_that_is_not_online_is_reported_offline()
    {
        using var _ = Baslat();
        var ana = AnaAc();
        Baglan(ana, "111 222 333", "123456");
        Bekle(() => Metin(ana, "lblDurum") == "111 222 333 çevrimdışı.");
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
    /// online rows first; the filter; a double click connects with the password saved on the account.
    /// </summary>
    [AvaloniaFact]
    public void Member_tree_orders_and_filters_rows_and_connects_from_a_row()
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
        Assert.Equal("RentaZa — Kasa", UzakBekle().Title);
    }

    /// <summary>
    /// The host drops off the hub: its tab waits, and when the host is back the tab reconnects
    /// with the same password and the host accepts a new session.
    /// </summary>
    [AvaloniaFact]
    public void A_tab_reconnects_when_its_host_comes_back_online()
    {
        using var ev = new Ev();
        using var _ = Baslat();
        var ana = AnaAc();
        Baglan(ana, ev.Ayar.DeviceId, ev.Ayar.AccessPassword);
        var uzak = UzakBekle();
        var durum = uzak.FindControl<TextBlock>("lblDurum")!;
        Bekle(() => uzak.FindControl<Image>("imgEkran")!.Source is WriteableBitmap && !durum.IsVisible);
        var ilk = ev.Oturum;

        ev.Kop();
        Bekle(() => durum.IsVisible);
        ev.Don();
        Bekle(() => ev.Oturum != ilk && !durum.IsVisible);
    }

    static void Baglan(AnaPencere ana, string id, string sifre)
    {
        Yaz(ana, "txtKimlik", id);
        Yaz(ana, "txtSifre", sifre);
        Tikla(ana, "btnBaglan");
    }

    static UzakPencere UzakBekle()
    {
        UzakPencere? p = null;
        Bekle(() => (p = Acik.OfType<UzakPencere>().FirstOrDefault()) != null);
        return p!;
    }

    /// <summary>The host: its own settings, an agent socket on the hub, MacOturum for each incoming connect.</summary>
    sealed class Ev : IDisposable
    {
        public readonly YerelAyar Ayar;
        public readonly Masaustu Masaustu = new();
        public readonly TaskCompletionSource<string> Sohbet = new();
        public readonly TaskCompletionSource<bool> Kapandi = new();
        public MacOturum? Oturum;
        readonly ConcurrentDictionary<Guid, MacOturum> _oturumlar = new();
        RentaZaConnection _hub;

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
                                var o = new MacOturum(Codec.DecodeControl<IncomingConnectMessage>(f.Payload), Ayar, hub, Masaustu, "Ev");
                                o.Basladi += s => Oturum = s;
                                o.SohbetGeldi += (_, _, metin) => Sohbet.TrySetResult(metin);
                                o.Kapandi += s => { if (s.Kabul) Kapandi.TrySetResult(true); };
                                _oturumlar[o.Id] = o;
                                await o.BaslatAsync();
                                break;
                            case ControlType.SrpProof:
                                var k = Codec.DecodeControl<SrpProofMessage>(f.Payload);
                                if (_oturumlar.TryGetValue(Guid.Parse(k.SessionId), out var ko)) await ko.SrpKanitAsync(k);
                                break;
                            case ControlType.SessionClosed:
                                var c = Codec.DecodeControl<SessionClosedMessage>(f.Payload);
                                if (_oturumlar.TryGetValue(Guid.Parse(c.SessionId), out var co)) co.KarsiKapatti();
                                break;
                        }
                    }
                }
                catch { }
            });
            await kayitli.Task.WaitAsync(TimeSpan.FromSeconds(10));
            return hub;
        }

        /// <summary>Leaves the hub, as a host that lost its network does.</summary>
        public void Kop()
        {
            foreach (var o in _oturumlar.Values) o.KarsiKapatti();
            _hub.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }

        public void Don() => _hub = Task.Run(AcAsync).GetAwaiter().GetResult();

        public void Dispose() => Kop();
    }

    /// <summary>Two 256x128 screens of red JPEG tiles; records the input and choices it is given.</summary>
    sealed class Masaustu : IMasaustuOturumu
    {
        static readonly byte[] Kirmizi = KirmiziJpeg();
        public readonly TaskCompletionSource<(int, int)> Fare = new();
        public readonly TaskCompletionSource<int> Ekran = new(), Kalite = new();
        public readonly ConcurrentQueue<int> Tuslar = new();
        public bool H264Var => false;
        public IReadOnlyList<MonitorInfo> Monitors { get; } =
            [new MonitorInfo { Width = 256, Height = 128, Primary = true, Name = "Ekran 1" }, new MonitorInfo { Index = 1, X = 256, Width = 256, Height = 128, Name = "Ekran 2" }];
        public int Generation => 1;
        public MacVideo Video(bool tamKare, bool h264, bool keyIste) =>
            new(false, tamKare, 256, 128, null, tamKare ? [new MacKaro(0, 0, 128, 128, Kirmizi), new MacKaro(128, 0, 128, 128, Kirmizi)] : []);
        public void SelectMonitor(int index) => Ekran.TrySetResult(index);
        public void KaliteAyarla(int level) => Kalite.TrySetResult(level);
        public void FareHareket(int nx, int ny) { }
        public void FareDugme(int nx, int ny, MouseButtonKind dugme, bool basili) => Fare.TrySetResult((nx, ny));
        public void FareTekerlek(int delta) { }
        void IMasaustuOturumu.Tus(int sanalTus, bool basili) => Tuslar.Enqueue(sanalTus);
        public string? Karart(bool acik) => null;
        public string? GirisDondur(bool acik) => null;
        public void Dispose() { }

        static byte[] KirmiziJpeg()
        {
            using var b = new SKBitmap(128, 128);
            b.Erase(SKColors.Red);
            using var img = SKImage.FromBitmap(b);
            return img.Encode(SKEncodedImageFormat.Jpeg, 90).ToArray();
        }
    }
}
