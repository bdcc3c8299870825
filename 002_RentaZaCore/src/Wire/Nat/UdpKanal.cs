using System.Buffers.Binary;
using System.Net;
using System.Threading.Channels;

namespace RentaZa.Core.Wire.Nat;

/// <summary>
/// NatUcu'nun ortak UDP soketi üzerinden bir karşı uca açılmış doğrudan hat. İki şerit taşır:
/// güvenilir şerit (girdi ve kontrol: sıralı teslim, yeniden gönderim, kümülatif + aralık onayı)
/// ve kayıplı şerit (görüntü: düşen datagram yeniden gönderilmez, eksik kare atılır ve
/// KayipKareDustu çağrılır, hiçbir şeyi bekletmez).
///
/// Datagram biçimi (little-endian). Her datagram [u8 tür][16 bayt kanal etiketi] ile başlar:
///   1 Yokla       [i64 gönderenin TickCount64'ü][kanıt]   delme; kanıt = kanitYap() çıktısı
///   2 YoklaYanit  [i64 yankılanan tick][kanıt]           yoklamaya yanıt; RTT ölçülür
///   3 Guvenli     [u32 sıra][u8 bayrak][parça]           bayrak bit0 = çerçevenin son parçası,
///                                                        bit1 = girdi şeridi (GirdiCerceveGeldi)
///   4 Kayipli     [u32 kare no][u16 parça no][u16 parça sayısı][parça]
///   5 Onay        [u32 kümülatif][u8 n][n × (u32 baş, u32 son)]
///                 kümülatiften küçük her sıra ve her [baş, son) aralığı alındı demektir
///   6 Ping        [i64 tick]      7 Pong [i64 yankılanan tick]   canlılık, NAT tazeliği, RTT
/// Taşınan çerçeve = [16 bayt SessionId][yük]; en çok ParcaBoyu baytlık parçalara bölünür.
/// Güvenilir şeritte her parça kendi sıra numarasını alır.
/// </summary>
public sealed class UdpKanal : IRentaZaTransport
{
    internal const byte Yokla = 1, YoklaYanit = 2, Guvenli = 3, Kayipli = 4, Onay = 5, Ping = 6, Pong = 7;
    internal const int BaslikBoyu = 17;
    private const int ParcaBoyu = 1180;
    /// <summary>Onaylanmamış en çok datagram; dolunca gönderen bekler.</summary>
    private const int Pencere = 512;
    /// <summary>En eski onaysız datagram bu kadar bekleyince hat "tıkanma" ile ölür.</summary>
    private const long TikanmaMs = 10_000;
    private const int EnFazlaAralik = 32;

    private sealed class Bekleyen(byte[] veri, long tick)
    {
        public readonly byte[] Veri = veri;
        public readonly long IlkGonderim = tick;
        public long SonGonderim = tick;
        public bool Tekrar;
    }

    private readonly NatUcu _uc;
    private readonly IPEndPoint _karsi;
    private readonly Channel<RentaZaFrame> _gelen = System.Threading.Channels.Channel.CreateUnbounded<RentaZaFrame>();
    private readonly CancellationTokenSource _kapanis = new();
    private readonly object _kilit = new();

    private uint _sonrakiSira;
    private readonly Dictionary<uint, Bekleyen> _bekleyen = new();
    private uint _kareNo;

    private uint _beklenenSira;
    private readonly Dictionary<uint, (byte Bayrak, byte[] Parca)> _siraDisi = new();
    private readonly MemoryStream _birikim = new();
    private long _holBaslangic;

    private uint _kayipBeklenen;
    private uint _kayipKare;
    private byte[]?[]? _kayipParcalar;
    private int _kayipEksik;

    private long _sonAlim;
    private long _sonPing;
    private int _rtt = -1;

    internal UdpKanal(NatUcu uc, byte[] etiket, IPEndPoint karsi)
    {
        _uc = uc;
        Etiket = etiket;
        _karsi = karsi;
        _sonAlim = Environment.TickCount64;
    }

    internal byte[] Etiket { get; }

    public EndPoint KarsiUc => _karsi;
    /// <summary>Kanıtlanmış, kalıcı hat (ConsoleClient işaretler).</summary>
    public bool Kalici { get; set; }
    /// <summary>Karşı taraf girdi şeridini ayırabiliyor; değilse girdi normal çerçeve olarak gider.</summary>
    public bool KarsiGirdiDestekli { get; set; }
    public bool Kapandi => _kapanis.IsCancellationRequested;
    /// <summary>Hattı öldüren sebep ("tıkanma"); Abort/Dispose ile kapanınca null kalır.</summary>
    public string? OlumSebebi { get; private set; }
    /// <summary>Gidiş-dönüş süresi; ölçülmediyse -1.</summary>
    public int GidisDonusMs => Volatile.Read(ref _rtt);
    public long SonAlimTick => Volatile.Read(ref _sonAlim);
    public bool TazeMi(int ms) => Environment.TickCount64 - SonAlimTick < ms;
    /// <summary>Güvenilir şeritte eksik bir datagram yüzünden sonrakilerin bekletildiği süre; yoksa 0.</summary>
    public long HolBlokSuresiMs
    {
        get
        {
            long bas = Volatile.Read(ref _holBaslangic);
            return bas == 0 ? 0 : Environment.TickCount64 - bas;
        }
    }
    public uint SonrakiGonderimSirasi { get { lock (_kilit) return _sonrakiSira; } }

    /// <summary>[bas, son) aralığındaki her güvenilir datagram karşıdan onaylandı mı.</summary>
    public bool GonderimOnaylandiMi(uint bas, uint son)
    {
        lock (_kilit)
        {
            if ((int)(son - _sonrakiSira) > 0) return false;
            for (uint s = bas; s != son; s++)
                if (_bekleyen.ContainsKey(s)) return false;
            return true;
        }
    }

    public Action<RentaZaFrame>? GirdiCerceveGeldi { get; set; }
    public Action<RentaZaFrame>? KayipCerceveGeldi { get; set; }
    public Action? KayipKareDustu { get; set; }

    public Task SendPeerRawAsync(Guid sessionId, byte[] payload, CancellationToken ct = default)
        => GuvenliGonderAsync(sessionId, payload, false, ct);

    public Task SendGirdiPeerAsync(Guid sessionId, byte[] payload, CancellationToken ct = default)
        => GuvenliGonderAsync(sessionId, payload, KarsiGirdiDestekli, ct);

    /// <summary>Kayıplı şerit (görüntü): yeniden gönderilmez, pencereyi beklemez.</summary>
    public Task SendKayipPeerAsync(Guid sessionId, byte[] payload)
    {
        if (Kapandi) throw new IOException("UDP kanalı kapandı.");
        var cerceve = Cerceve(sessionId, payload);
        int sayi = (cerceve.Length + ParcaBoyu - 1) / ParcaBoyu;
        uint kare;
        lock (_kilit) kare = _kareNo++;
        for (int i = 0; i < sayi; i++)
        {
            int o = i * ParcaBoyu, n = Math.Min(ParcaBoyu, cerceve.Length - o);
            var d = Datagram(Kayipli, 8 + n);
            BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(BaslikBoyu), kare);
            BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(BaslikBoyu + 4), (ushort)i);
            BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(BaslikBoyu + 6), (ushort)sayi);
            cerceve.AsSpan(o, n).CopyTo(d.AsSpan(BaslikBoyu + 8));
            _uc.Gonder(d, _karsi);
        }
        return Task.CompletedTask;
    }

    private async Task GuvenliGonderAsync(Guid sid, byte[] yuk, bool girdi, CancellationToken ct)
    {
        while (true)
        {
            if (Kapandi) throw new IOException("UDP kanalı kapandı.");
            lock (_kilit) if (_bekleyen.Count < Pencere) break;
            await Task.Delay(5, ct).ConfigureAwait(false);
        }
        var cerceve = Cerceve(sid, yuk);
        var giden = new List<byte[]>();
        lock (_kilit)
        {
            long simdi = Environment.TickCount64;
            for (int o = 0; o < cerceve.Length; o += ParcaBoyu)
            {
                int n = Math.Min(ParcaBoyu, cerceve.Length - o);
                var d = Datagram(Guvenli, 5 + n);
                BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(BaslikBoyu), _sonrakiSira);
                d[BaslikBoyu + 4] = (byte)((o + n >= cerceve.Length ? 1 : 0) | (girdi ? 2 : 0));
                cerceve.AsSpan(o, n).CopyTo(d.AsSpan(BaslikBoyu + 5));
                _bekleyen[_sonrakiSira++] = new Bekleyen(d, simdi);
                giden.Add(d);
            }
        }
        foreach (var d in giden) _uc.Gonder(d, _karsi);
    }

    public async Task<RentaZaFrame?> ReceiveFrameAsync(CancellationToken ct)
    {
        try { return await _gelen.Reader.ReadAsync(ct).ConfigureAwait(false); }
        catch (ChannelClosedException) { return null; }
    }

    public void Abort() => Kapat();

    public ValueTask DisposeAsync()
    {
        Kapat();
        return ValueTask.CompletedTask;
    }

    private void Kapat()
    {
        lock (_kilit)
        {
            if (_kapanis.IsCancellationRequested) return;
            _kapanis.Cancel();
        }
        _gelen.Writer.TryComplete();
        _uc.KanalCikar(this);
    }

    internal void Dokun() => Volatile.Write(ref _sonAlim, Environment.TickCount64);

    internal void RttOrnek(long ms)
    {
        if (ms < 0) return;
        int eski = Volatile.Read(ref _rtt);
        Volatile.Write(ref _rtt, eski < 0 ? (int)ms : (int)((eski * 7L + ms) / 8));
    }

    /// <summary>NatUcu'nun alım döngüsünden: bu kanalın etiketi ve karşı ucuyla gelen datagram (başlıksız).</summary>
    internal void Al(byte tur, ReadOnlySpan<byte> govde)
    {
        if (Kapandi) return;
        Dokun();
        switch (tur)
        {
            case Guvenli when govde.Length >= 5:
                GuvenliAl(BinaryPrimitives.ReadUInt32LittleEndian(govde), govde[4], govde[5..].ToArray());
                break;
            case Kayipli when govde.Length >= 8:
                KayipliAl(BinaryPrimitives.ReadUInt32LittleEndian(govde), BinaryPrimitives.ReadUInt16LittleEndian(govde[4..]),
                    BinaryPrimitives.ReadUInt16LittleEndian(govde[6..]), govde[8..].ToArray());
                break;
            case Onay when govde.Length >= 5:
                OnayIsle(govde);
                break;
            case Ping when govde.Length >= 8:
                var pong = Datagram(Pong, 8);
                govde[..8].CopyTo(pong.AsSpan(BaslikBoyu));
                _uc.Gonder(pong, _karsi);
                break;
            case Pong when govde.Length >= 8:
                RttOrnek(Environment.TickCount64 - BinaryPrimitives.ReadInt64LittleEndian(govde));
                break;
        }
    }

    private void GuvenliAl(uint sira, byte bayrak, byte[] parca)
    {
        var teslim = new List<(RentaZaFrame Cerceve, bool Girdi)>();
        byte[] onay;
        lock (_kilit)
        {
            if ((int)(sira - _beklenenSira) >= 0) _siraDisi.TryAdd(sira, (bayrak, parca));
            while (_siraDisi.Remove(_beklenenSira, out var p))
            {
                _beklenenSira++;
                _birikim.Write(p.Parca);
                if ((p.Bayrak & 1) == 0) continue;
                teslim.Add((CerceveCoz(_birikim.ToArray()), (p.Bayrak & 2) != 0));
                _birikim.SetLength(0);
            }
            Volatile.Write(ref _holBaslangic, _siraDisi.Count == 0 ? 0
                : _holBaslangic != 0 ? _holBaslangic : Environment.TickCount64);
            onay = OnayYap();
        }
        _uc.Gonder(onay, _karsi);
        foreach (var (f, girdi) in teslim) Teslim(f, girdi ? GirdiCerceveGeldi : null);
    }

    /// <summary>Kümülatif sıra ve sıra dışı tutulan parçaların aralıkları (kilit içinde).</summary>
    private byte[] OnayYap()
    {
        var araliklar = new List<(uint Bas, uint Son)>();
        foreach (var s in _siraDisi.Keys.OrderBy(k => k - _beklenenSira))
        {
            if (araliklar.Count > 0 && araliklar[^1].Son == s) araliklar[^1] = (araliklar[^1].Bas, s + 1);
            else if (araliklar.Count < EnFazlaAralik) araliklar.Add((s, s + 1));
            else break;
        }
        var d = Datagram(Onay, 5 + araliklar.Count * 8);
        BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(BaslikBoyu), _beklenenSira);
        d[BaslikBoyu + 4] = (byte)araliklar.Count;
        for (int i = 0; i < araliklar.Count; i++)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(BaslikBoyu + 5 + i * 8), araliklar[i].Bas);
            BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(BaslikBoyu + 9 + i * 8), araliklar[i].Son);
        }
        return d;
    }

    private void OnayIsle(ReadOnlySpan<byte> govde)
    {
        uint kumulatif = BinaryPrimitives.ReadUInt32LittleEndian(govde);
        int n = Math.Min(govde[4], (govde.Length - 5) / 8);
        var araliklar = new (uint Bas, uint Son)[n];
        for (int i = 0; i < n; i++)
            araliklar[i] = (BinaryPrimitives.ReadUInt32LittleEndian(govde[(5 + i * 8)..]),
                            BinaryPrimitives.ReadUInt32LittleEndian(govde[(9 + i * 8)..]));
        long ornek = -1;
        lock (_kilit)
        {
            long simdi = Environment.TickCount64;
            foreach (var s in _bekleyen.Keys.ToList())
            {
                bool alindi = (int)(s - kumulatif) < 0;
                foreach (var (bas, son) in araliklar)
                    alindi |= (int)(s - bas) >= 0 && (int)(s - son) < 0;
                if (!alindi) continue;
                // Karn: yeniden gönderilmiş datagramın onayı RTT ölçmez.
                if (_bekleyen.Remove(s, out var b) && !b.Tekrar) ornek = simdi - b.IlkGonderim;
            }
        }
        if (ornek >= 0) RttOrnek(ornek);
    }

    private void KayipliAl(uint kare, ushort no, ushort sayi, byte[] parca)
    {
        bool dustu = false;
        RentaZaFrame? tam = null;
        lock (_kilit)
        {
            if ((int)(kare - _kayipBeklenen) < 0) return;
            if (_kayipParcalar is not null && kare != _kayipKare)
            {
                if ((int)(kare - _kayipKare) < 0) return;
                dustu = true;                      // yarım kalan kare atıldı
                _kayipParcalar = null;
            }
            if (_kayipParcalar is null)
            {
                if (kare != _kayipBeklenen) dustu = true;   // arada hiç parçası gelmeyen kare(ler)
                _kayipKare = kare;
                _kayipParcalar = new byte[]?[Math.Max(1, (int)sayi)];
                _kayipEksik = _kayipParcalar.Length;
            }
            if (no < _kayipParcalar.Length && _kayipParcalar[no] is null)
            {
                _kayipParcalar[no] = parca;
                _kayipEksik--;
            }
            if (_kayipEksik == 0)
            {
                tam = CerceveCoz(_kayipParcalar.SelectMany(p => p!).ToArray());
                _kayipParcalar = null;
                _kayipBeklenen = kare + 1;
            }
        }
        if (dustu) { try { KayipKareDustu?.Invoke(); } catch { } }
        if (tam is { } f) Teslim(f, KayipCerceveGeldi);
    }

    private void Teslim(RentaZaFrame f, Action<RentaZaFrame>? geriCagri)
    {
        if (geriCagri is null) { _gelen.Writer.TryWrite(f); return; }
        try { geriCagri(f); } catch { }
    }

    /// <summary>NatUcu'nun zamanlayıcısından: yeniden gönderim, tıkanma denetimi, ping.</summary>
    internal void Zamanla(long simdi)
    {
        if (Kapandi) return;
        var yeniden = new List<byte[]>();
        bool tikandi = false;
        lock (_kilit)
        {
            int rtt = _rtt;
            long rto = rtt < 0 ? 300 : Math.Clamp(2 * rtt + 50, 100, 2000);
            foreach (var b in _bekleyen.Values)
            {
                if (simdi - b.IlkGonderim > TikanmaMs) { tikandi = true; break; }
                if (simdi - b.SonGonderim < rto) continue;
                b.SonGonderim = simdi;
                b.Tekrar = true;
                yeniden.Add(b.Veri);
            }
        }
        if (tikandi)
        {
            OlumSebebi ??= "tıkanma";
            Kapat();
            return;
        }
        foreach (var d in yeniden) _uc.Gonder(d, _karsi);
        if (simdi - _sonPing < 1000) return;
        _sonPing = simdi;
        var ping = Datagram(Ping, 8);
        BinaryPrimitives.WriteInt64LittleEndian(ping.AsSpan(BaslikBoyu), simdi);
        _uc.Gonder(ping, _karsi);
    }

    private byte[] Datagram(byte tur, int govdeBoyu)
    {
        var d = new byte[BaslikBoyu + govdeBoyu];
        d[0] = tur;
        Etiket.AsSpan(0, 16).CopyTo(d.AsSpan(1));
        return d;
    }

    private static byte[] Cerceve(Guid sid, byte[] yuk)
    {
        var c = new byte[16 + yuk.Length];
        sid.TryWriteBytes(c);
        yuk.CopyTo(c, 16);
        return c;
    }

    private static RentaZaFrame CerceveCoz(byte[] c)
        => new(Channel.Peer, new Guid(c.AsSpan(0, 16)), c.AsMemory(16));
}
