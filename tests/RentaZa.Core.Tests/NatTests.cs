using System.Net;
using System.Net.Sockets;
using System.Text;
using RentaZa.Core.Wire;
using RentaZa.Core.Wire.Nat;
using Xunit;

namespace RentaZa.Core.Tests;

public class NatTests
{
    private static readonly TimeSpan Sinir = TimeSpan.FromSeconds(10);
    private static readonly byte[] Kanit = "RENTAZA-NAT-OK"u8.ToArray();
    private static byte[] KanitYap() => Kanit.ToArray();
    private static bool KanitDogru(byte[] p) => p.AsSpan().SequenceEqual(Kanit);

    private static int BosPort()
    {
        using var u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)u.Client.LocalEndPoint!).Port;
    }

    private static Task<UdpKanal?> Del(NatUcu uc, byte[] etiket, string[] adaylar, Func<byte[]> kanit, int saniye = 5)
        => uc.DelAsync(etiket, adaylar, kanit, KanitDogru, TimeSpan.FromSeconds(saniye), default, null, 0, () => [], () => null);

    private static async Task Bekle(Func<bool> kosul)
    {
        var son = DateTime.UtcNow + Sinir;
        while (!kosul())
        {
            Assert.True(DateTime.UtcNow < son, "süre doldu");
            await Task.Delay(20);
        }
    }

    [Fact]
    public async Task Iki_uc_delip_guvenilir_seritte_sirayla_tasir_ve_araliklari_onaylar()
    {
        int pa = BosPort(), pb = BosPort();
        var a = new NatUcu(pa);
        var b = new NatUcu(pb);
        var etiket = Guid.NewGuid().ToByteArray();
        var ka = Del(a, etiket, [$"127.0.0.1:{pb}"], KanitYap);
        var kb = Del(b, etiket, [$"127.0.0.1:{pa}"], KanitYap);
        var (ua, ub) = (await ka, await kb);
        Assert.NotNull(ua);
        Assert.NotNull(ub);
        Assert.Equal(pb, ((IPEndPoint)ua!.KarsiUc).Port);
        await Bekle(() => ua.GidisDonusMs >= 0 && ub!.GidisDonusMs >= 0);

        var sid = Guid.NewGuid();
        uint bas = ua.SonrakiGonderimSirasi;
        for (int i = 0; i < 20; i++)
            await ua.SendPeerRawAsync(sid, Encoding.UTF8.GetBytes(new string((char)('a' + i), i * 300 + 1)));
        uint son = ua.SonrakiGonderimSirasi;
        Assert.True(son - bas > 20);                       // büyük çerçeveler parçalandı
        for (int i = 0; i < 20; i++)
        {
            var f = await ub!.ReceiveFrameAsync(default).WaitAsync(Sinir);
            Assert.Equal(sid, f!.Value.SessionId);
            Assert.Equal(new string((char)('a' + i), i * 300 + 1), Encoding.UTF8.GetString(f.Value.Payload.Span));
        }
        await Bekle(() => ua.GonderimOnaylandiMi(bas, son));
        Assert.False(ua.GonderimOnaylandiMi(bas, son + 1));  // gönderilmemiş sıra onaylı sayılmaz

        // Girdi şeridi, karşı destekliyorsa GirdiCerceveGeldi'ye düşer.
        var girdi = new TaskCompletionSource<RentaZaFrame>();
        ub!.GirdiCerceveGeldi = f => girdi.TrySetResult(f);
        ua.KarsiGirdiDestekli = true;
        await ua.SendGirdiPeerAsync(sid, [42]);
        Assert.Equal(42, (await girdi.Task.WaitAsync(Sinir)).Payload.Span[0]);
    }

    [Fact]
    public async Task Yanlis_kanitli_yoklama_reddedilir()
    {
        int pa = BosPort(), pb = BosPort();
        var a = new NatUcu(pa);
        var b = new NatUcu(pb);
        var etiket = Guid.NewGuid().ToByteArray();
        b.HazirOl(etiket, KanitYap, KanitDogru);
        var ua = await Del(a, etiket, [$"127.0.0.1:{pb}"], () => "SAHTE"u8.ToArray(), saniye: 1);
        Assert.Null(ua);
        Assert.Null(await Del(b, etiket, [], KanitYap, saniye: 0));   // b'de de kanal açılmadı
    }

    /// <summary>
    /// Araya giren vekil a'dan giden ikinci güvenilir datagramı ve kayıplı şeridin 1 numaralı
    /// karesini düşürür: güvenilir şerit yeniden gönderip sırayla teslim eder, kayıplı şerit kareyi
    /// atar, bildirir ve sonrakini beklemeden teslim eder.
    /// </summary>
    [Fact]
    public async Task Kayip_datagramda_guvenilir_serit_yeniden_gonderir_kayipli_serit_kareyi_atar()
    {
        int pa = BosPort(), pb = BosPort();
        var a = new NatUcu(pa);
        var b = new NatUcu(pb);
        using var vekil = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        int pv = ((IPEndPoint)vekil.Client.LocalEndPoint!).Port;
        using var dur = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        int guvenli = 0;
        _ = Task.Run(async () =>
        {
            while (!dur.IsCancellationRequested)
            {
                var r = await vekil.ReceiveAsync(dur.Token);
                bool adan = r.RemoteEndPoint.Port == pa;
                if (adan && r.Buffer[0] == 3 && ++guvenli == 2) continue;
                if (adan && r.Buffer[0] == 4 && r.Buffer[17] == 1) continue;
                await vekil.SendAsync(r.Buffer, new IPEndPoint(IPAddress.Loopback, adan ? pb : pa), dur.Token);
            }
        });
        var etiket = Guid.NewGuid().ToByteArray();
        b.HazirOl(etiket, KanitYap, KanitDogru);
        var kb = Del(b, etiket, [], KanitYap);
        var ua = await Del(a, etiket, [$"127.0.0.1:{pv}"], KanitYap);
        var ub = await kb;
        Assert.NotNull(ua);
        Assert.NotNull(ub);

        var sid = Guid.NewGuid();
        for (byte i = 0; i < 5; i++) await ua!.SendPeerRawAsync(sid, [i]);
        for (byte i = 0; i < 5; i++)
            Assert.Equal(i, (await ub!.ReceiveFrameAsync(default).WaitAsync(Sinir))!.Value.Payload.Span[0]);

        var kareler = new List<byte>();
        int dusen = 0;
        ub!.KayipCerceveGeldi = f => { lock (kareler) kareler.Add(f.Payload.Span[0]); };
        ub.KayipKareDustu = () => Interlocked.Increment(ref dusen);
        for (byte i = 0; i < 3; i++) await ua!.SendKayipPeerAsync(sid, [i]);
        await Bekle(() => { lock (kareler) return kareler.Count == 2; });
        Assert.Equal(new byte[] { 0, 2 }, kareler);
        Assert.Equal(1, dusen);
        dur.Cancel();
    }
}
