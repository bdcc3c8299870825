using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace RentaZa.Core.Wire.Nat;

/// <summary>
/// Oturumların paylaştığı UDP ucu: tek soket, oturum başına 16 baytlık kanal etiketi.
/// Adaylar yalnız bu makinenin kendi arayüzlerinden toplanır; dış adres keşif sunucusu yoktur,
/// bu yüzden NAT türü, eşleme ve süzme "bilinmiyor" kalır. Delme: iki uç da birbirinin
/// adaylarına kanıtlı Yokla datagramı gönderir; kanıtı doğrulanan ilk yoklama ya da yanıt o
/// etiket için bir UdpKanal açar (biçim: UdpKanal.cs başı).
/// </summary>
public sealed class NatUcu
{
    private static readonly Lazy<NatUcu?> _ortak = new(() =>
    {
        try { return new NatUcu(0); }
        catch (SocketException) { return null; }
    });

    /// <summary>Ortak uç açılabildiyse true.</summary>
    public static bool Etkin => _ortak.Value is not null;
    public static NatUcu Ortak => _ortak.Value ?? throw new InvalidOperationException("UDP NAT ucu açılamadı.");

    private sealed record Kanit(Func<byte[]> Yap, Func<byte[], bool> Dogrula);

    private const long OnbellekOmruMs = 60_000;
    private const int YoklamaAraligiMs = 200;

    private readonly Socket _soket;
    private readonly int _port;
    private readonly ConcurrentDictionary<string, Kanit> _kanitlar = new();
    private readonly ConcurrentDictionary<string, UdpKanal> _kanallar = new();
    private volatile NatResult? _onbellek;
    private long _onbellekTick;

    public Action<string>? Gunluk { get; set; }

    /// <summary>0.0.0.0:port üzerinde IPv4 UDP ucu açar (0 = işletim sistemi seçer).</summary>
    public NatUcu(int port)
    {
        _soket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        _soket.Bind(new IPEndPoint(IPAddress.Any, port));
        _port = ((IPEndPoint)_soket.LocalEndPoint!).Port;
        _ = Task.Run(AlimDongusuAsync);
        _ = Task.Run(ZamanlayiciAsync);
    }

    /// <summary>Etiketi kaydeder; bu etiketle gelen yoklamalar bu kanıt işlevleriyle tanınır.</summary>
    public void HazirOl(byte[] etiket, Func<byte[]> kanitYap, Func<byte[], bool> kanitDogrula)
        => _kanitlar[Anahtar(etiket)] = new Kanit(kanitYap, kanitDogrula);

    public Task<string[]> HizliAdaylarAsync() => Task.FromResult(YerelAdaylar());

    public bool OnbellekTazeMi => _onbellek is not null && Environment.TickCount64 - Interlocked.Read(ref _onbellekTick) < OnbellekOmruMs;

    public Task<NatResult> AdaylarAsync(CancellationToken ct)
        => Task.FromResult(OnbellekTazeMi ? _onbellek! : Topla());

    public Task<NatResult> TazeAdaylarAsync(int zamanAsimiMs, CancellationToken ct) => Task.FromResult(Topla());

    /// <summary>Önbellek ms'den eskiyse atılır; sonraki AdaylarAsync yeniden toplar.</summary>
    public void TazelemeyiZorla(int ms)
    {
        if (Environment.TickCount64 - Interlocked.Read(ref _onbellekTick) > ms) _onbellek = null;
    }

    private NatResult Topla()
    {
        var adresler = YerelAdaylar();
        var r = new NatResult(adresler, "bilinmiyor", NatEsleme.Bilinmiyor, NatSuzme.Bilinmiyor, 0,
            $"NAT türü bilinmiyor, {adresler.Length} yerel aday");
        Interlocked.Exchange(ref _onbellekTick, Environment.TickCount64);
        _onbellek = r;
        return r;
    }

    /// <summary>Çalışan, geri döngü olmayan arayüzlerin IPv4 adresleri, bu ucun portuyla.</summary>
    private string[] YerelAdaylar()
        => NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address))
            .Select(a => $"{a.Address}:{_port}")
            .Distinct()
            .ToArray();

    /// <summary>
    /// Delik delme: süre dolana dek adaylara (ve canliAdaylar()'a) her 200 ms'de kanıtlı yoklama
    /// gönderir; etiket için bir kanal açılınca onu, açılmazsa null döner. NAT türü ölçülmediği
    /// için karşının eşleme/port adımıyla port tahmini yapılmaz.
    /// </summary>
    public async Task<UdpKanal?> DelAsync(byte[] etiket, string[] adaylar, Func<byte[]> kanitYap,
        Func<byte[], bool> kanitDogrula, TimeSpan tur, CancellationToken ct, string? karsiEsleme,
        int karsiPortAdimi, Func<string[]> canliAdaylar, Func<string?> canliEsleme)
    {
        HazirOl(etiket, kanitYap, kanitDogrula);
        var anahtar = Anahtar(etiket);
        long bitis = Environment.TickCount64 + (long)tur.TotalMilliseconds, sonYoklama = 0;
        while (true)
        {
            if (_kanallar.TryGetValue(anahtar, out var k) && !k.Kapandi)
            {
                Gunluk?.Invoke($"[nat] delindi → {k.KarsiUc}");
                return k;
            }
            long simdi = Environment.TickCount64;
            if (simdi >= bitis) return null;
            if (simdi - sonYoklama >= YoklamaAraligiMs)
            {
                sonYoklama = simdi;
                foreach (var a in adaylar.Concat(canliAdaylar()).Distinct())
                    if (IPEndPoint.TryParse(a, out var ep) && ep.Port != 0 && ep.AddressFamily == AddressFamily.InterNetwork)
                        Gonder(Yoklama(UdpKanal.Yokla, etiket, simdi, kanitYap()), ep);
            }
            await Task.Delay(20, ct).ConfigureAwait(false);
        }
    }

    /// <summary>Karşının LAN girdi ucuna (ör. :47991) HazirOl ile kaydedilmiş kanıtla kısa bir delme.</summary>
    public Task<UdpKanal?> GirdiKanaliAlAsync(byte[] etiket, IPEndPoint uc, CancellationToken ct)
        => _kanitlar.TryGetValue(Anahtar(etiket), out var k)
            ? DelAsync(etiket, [uc.ToString()], k.Yap, k.Dogrula, TimeSpan.FromSeconds(3), ct, null, 0, () => [], () => null)
            : Task.FromResult<UdpKanal?>(null);

    /// <summary>Etiketin kaydını siler ve kanalını kapatır.</summary>
    public void KanalKaldir(byte[] etiket)
    {
        var anahtar = Anahtar(etiket);
        _kanitlar.TryRemove(anahtar, out _);
        if (_kanallar.TryRemove(anahtar, out var k)) k.Abort();
    }

    internal void KanalCikar(UdpKanal k)
        => _kanallar.TryRemove(new KeyValuePair<string, UdpKanal>(Anahtar(k.Etiket), k));

    internal void Gonder(byte[] datagram, IPEndPoint uc)
    {
        try { _soket.SendTo(datagram, uc); }
        catch (SocketException) { }              // ulaşılamayan aday: datagram kaybolmuş sayılır
    }

    private async Task AlimDongusuAsync()
    {
        var tampon = new byte[65536];
        EndPoint herhangi = new IPEndPoint(IPAddress.Any, 0);
        while (true)
        {
            SocketReceiveFromResult r;
            try { r = await _soket.ReceiveFromAsync(tampon, SocketFlags.None, herhangi).ConfigureAwait(false); }
            catch (SocketException) { continue; }   // Windows: ICMP "port ulaşılamaz" alımda hata verir
            catch (ObjectDisposedException) { return; }
            try { Isle(tampon.AsSpan(0, r.ReceivedBytes), (IPEndPoint)r.RemoteEndPoint); }
            catch (Exception ex) { Gunluk?.Invoke("[nat] datagram işlenemedi: " + ex.Message); }
        }
    }

    private void Isle(ReadOnlySpan<byte> d, IPEndPoint ep)
    {
        if (d.Length < UdpKanal.BaslikBoyu) return;
        byte tur = d[0];
        var anahtar = Convert.ToHexString(d.Slice(1, 16));
        var govde = d[UdpKanal.BaslikBoyu..];
        _kanallar.TryGetValue(anahtar, out var kanal);
        if (kanal is not null && !kanal.KarsiUc.Equals(ep)) return;   // kanal başka uca bağlı
        if (tur is not (UdpKanal.Yokla or UdpKanal.YoklaYanit))
        {
            kanal?.Al(tur, govde);
            return;
        }
        if (govde.Length < 8 || !_kanitlar.TryGetValue(anahtar, out var kanit)) return;
        if (!kanit.Dogrula(govde[8..].ToArray()))
        {
            Gunluk?.Invoke($"[nat] {ep} yoklamasının kanıtı geçersiz, yok sayıldı");
            return;
        }
        if (kanal is null || kanal.Kapandi)
        {
            kanal = new UdpKanal(this, d.Slice(1, 16).ToArray(), ep);
            _kanallar[anahtar] = kanal;
        }
        long tick = BinaryPrimitives.ReadInt64LittleEndian(govde);
        if (tur == UdpKanal.Yokla) Gonder(Yoklama(UdpKanal.YoklaYanit, kanal.Etiket, tick, kanit.Yap()), ep);
        else kanal.RttOrnek(Environment.TickCount64 - tick);
        kanal.Dokun();
    }

    private async Task ZamanlayiciAsync()
    {
        while (true)
        {
            await Task.Delay(50).ConfigureAwait(false);
            long simdi = Environment.TickCount64;
            foreach (var k in _kanallar.Values) k.Zamanla(simdi);
        }
    }

    private static byte[] Yoklama(byte tur, byte[] etiket, long tick, byte[] kanit)
    {
        var d = new byte[UdpKanal.BaslikBoyu + 8 + kanit.Length];
        d[0] = tur;
        etiket.AsSpan(0, 16).CopyTo(d.AsSpan(1));
        BinaryPrimitives.WriteInt64LittleEndian(d.AsSpan(UdpKanal.BaslikBoyu), tick);
        kanit.CopyTo(d, UdpKanal.BaslikBoyu + 8);
        return d;
    }

    private static string Anahtar(byte[] etiket) => Convert.ToHexString(etiket, 0, 16);
}
