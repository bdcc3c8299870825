using RentaZa.Core.Protocol;
using RentaZa.Core.Security;
using RentaZa.Core.Wire;

namespace RentaZa.Client;

/// <summary>
/// Bu makineye gelen tek oturum (ajan tarafı): parola ya da SRP denetimi, uçtan uca anahtar
/// değişimi, ekran bilgisi, kareler, giriş, ekran/kalite seçimi ve sohbet. macOS'a ve arayüze
/// bağlı değildir; masaüstünü çağıran <see cref="IMasaustuOturumu"/> olarak verir.
/// </summary>
public sealed class MacOturum : IAsyncDisposable
{
    /// <summary>Onayı gelmemiş en çok bu kadar kare gönderilir.</summary>
    private const int EnFazlaBekleyen = 3;
    /// <summary>Bu süre onay gelmezse bekleyenler sıfırlanır ve tam kare gönderilir.</summary>
    private const int OnaySuresiMs = 2000;
    private const int KareAraligiMs = 33;

    private readonly IncomingConnectMessage _gelen;
    private readonly YerelAyar _ayar;
    private readonly RentaZaConnection _hub;
    private readonly IMasaustuOturumu _masaustu;
    private readonly string _ad;
    private readonly SessionCrypto _crypto = new();
    private readonly CancellationTokenSource _cts = new();
    /// <summary>Dosya penceresinin istekleri: liste, klasör işlemleri, indirme ve yükleme.</summary>
    private readonly MacDosyalar _dosyalar;
    private List<(string Slot, SrpServerHandshake Srp, string Sifre)>? _srp;
    /// <summary>Eşleşen parola; anahtar bununla türetilir. null iken oturum kabul edilmemiştir.</summary>
    private volatile string? _sifre;
    private TcpFrameTransport? _dogrudan;
    private Task? _dongu;
    private volatile bool _h264;
    private int _tamKare = 1, _anahtarIste = 1, _bekleyenOnay, _kapandi;
    private long _sonOnayTick;
    /// <summary>Ekran bilgisi gönderilen masaüstü nesli; -1 iken bir sonraki karede yeniden gönderilir.</summary>
    private int _nesil = -1;

    public Guid Id { get; }
    /// <summary>Bağlanan konsolun görünen adı.</summary>
    public string KarsiAd => _gelen.FromName;
    public bool Kabul => _sifre != null;

    public event Action<MacOturum>? Basladi;
    /// <summary>(oturum, kimden, metin)</summary>
    public event Action<MacOturum, string, string>? SohbetGeldi;
    public event Action<MacOturum>? Kapandi;

    /// <param name="ad">Sohbette bu tarafın görünen adı.</param>
    public MacOturum(IncomingConnectMessage gelen, YerelAyar ayar, RentaZaConnection hub, IMasaustuOturumu masaustu, string ad)
    {
        _gelen = gelen;
        _ayar = ayar;
        _hub = hub;
        _masaustu = masaustu;
        _ad = ad;
        Id = Guid.Parse(gelen.SessionId);
        _h264 = masaustu.H264Var;
        _dosyalar = new MacDosyalar(HazirsaGonderAsync, _cts.Token);
    }

    /// <summary>SRP istenmişse her yuva için soruyu gönderir; değilse parolayı denetleyip yanıtlar.</summary>
    public async Task BaslatAsync()
    {
        if (!string.IsNullOrEmpty(_gelen.SrpA))
        {
            var srp = new List<(string, SrpServerHandshake, string)>();
            var slotlar = new List<SrpSlot>();
            void Ekle(string slot, string? salt, string? verifier, string? sifre)
            {
                if (string.IsNullOrEmpty(salt) || string.IsNullOrEmpty(verifier) || string.IsNullOrEmpty(sifre)) return;
                var h = new SrpServerHandshake(SrpParams.FromBase64ToBigInteger(verifier));
                srp.Add((slot, h, sifre));
                slotlar.Add(new SrpSlot { SlotId = slot, Salt = salt, ServerB = SrpParams.ToBase64(h.B) });
            }
            Ekle("pin", _ayar.AccessSaltB64, _ayar.AccessVerifierB64, _ayar.AccessPassword);
            if (_ayar.SabitSifreVar) Ekle("perm", _ayar.PermSaltB64, _ayar.PermVerifierB64, _ayar.PermPassword);
            _srp = srp;
            await _hub.SendControlAsync(ControlType.SrpChallenge,
                new SrpChallengeMessage { SessionId = _gelen.SessionId, Slots = slotlar }, _cts.Token).ConfigureAwait(false);
            return;
        }
        if (_ayar.SifreDogru(_gelen.Password)) await KabulEtAsync(_gelen.Password, null).ConfigureAwait(false);
        else await ReddetAsync("wrong-password").ConfigureAwait(false);
    }

    /// <summary>Konsolun SRP kanıtı: bir yuvanın M1'i doğrulanırsa M2 ile kabul eder, yoksa reddeder.</summary>
    public async Task SrpKanitAsync(SrpProofMessage kanit)
    {
        var srp = Interlocked.Exchange(ref _srp, null);
        if (srp == null) return;
        var a = SrpParams.FromBase64ToBigInteger(_gelen.SrpA!);
        foreach (var p in kanit.Proofs)
        {
            foreach (var (slot, h, sifre) in srp)
            {
                if (slot != p.SlotId) continue;
                byte[]? m2;
                // An invalid A or M1 throws; it counts as a failed proof.
                try { m2 = h.VerifyClient(a, SrpParams.FromBase64ToBytes(p.ClientM1)); }
                catch { m2 = null; }
                if (m2 != null)
                {
                    await KabulEtAsync(sifre, SrpParams.ToBase64(m2)).ConfigureAwait(false);
                    return;
                }
            }
        }
        await ReddetAsync("wrong-password").ConfigureAwait(false);
    }

    private async Task KabulEtAsync(string sifre, string? m2)
    {
        _sifre = sifre;
        await _hub.SendControlAsync(ControlType.ConnectAccept,
            new ConnectAcceptMessage { SessionId = _gelen.SessionId, Accepted = true, SrpM2 = m2 }, _cts.Token).ConfigureAwait(false);
        Basladi?.Invoke(this);
    }

    private async Task ReddetAsync(string neden)
    {
        try
        {
            await _hub.SendControlAsync(ControlType.ConnectAccept,
                new ConnectAcceptMessage { SessionId = _gelen.SessionId, Accepted = false, Reason = neden }, _cts.Token).ConfigureAwait(false);
        }
        finally { Bitir(); }
    }

    /// <summary>Bu oturumun bir eş çerçevesi (hub'dan ya da doğrudan hattan).</summary>
    public async Task PeerAsync(ReadOnlyMemory<byte> yuk)
    {
        var sifre = _sifre;
        if (sifre == null || yuk.Length == 0 || Volatile.Read(ref _kapandi) != 0) return;
        var tur = Codec.PeekPeerType(yuk);
        if (tur == PeerType.KeyExchange)
        {
            if (_crypto.Ready) return;
            var ke = Codec.DecodePeer<KeyExchangeMessage>(yuk);
            _crypto.DeriveKey(ke.PublicKey, sifre, ke.Kdf);
            await _hub.SendPeerAsync(Id, PeerType.KeyExchange,
                new KeyExchangeMessage { PublicKey = _crypto.ExportPublicKey(), Kdf = _crypto.IlanEdilenKdf }, _cts.Token).ConfigureAwait(false);
            _dongu = Task.Run(KareDongusuAsync);
            return;
        }
        if (tur != PeerType.EncryptedPeer) return;
        if (_crypto.UnwrapPeer(yuk) is { Length: > 0 } ic) IcIsle(ic);
    }

    private void IcIsle(byte[] ic)
    {
        switch (Codec.PeekPeerType(ic))
        {
            case PeerType.MouseMove:
                var mm = Codec.DecodePeer<MouseMoveMessage>(ic);
                _masaustu.FareHareket(mm.Nx, mm.Ny);
                break;
            case PeerType.MouseButton:
                var mb = Codec.DecodePeer<MouseButtonMessage>(ic);
                _masaustu.FareDugme(mb.Nx, mb.Ny, mb.Button, mb.Down);
                break;
            case PeerType.MouseWheel:
                _masaustu.FareTekerlek(Codec.DecodePeer<MouseWheelMessage>(ic).Delta);
                break;
            case PeerType.KeyEvent:
                var k = Codec.DecodePeer<KeyEventMessage>(ic);
                _masaustu.Tus(k.VirtualKey, k.Down);
                break;
            case PeerType.SelectMonitor:
                _masaustu.SelectMonitor(Codec.DecodePeer<SelectMonitorMessage>(ic).Index);
                // Seçim aynı ekran olsa da ekran bilgisi yeniden gider: sonradan açılan pencere onu kaçırmış olabilir.
                Volatile.Write(ref _nesil, -1);
                TamKareIste();
                break;
            case PeerType.SelectQuality:
                _masaustu.KaliteAyarla(Codec.DecodePeer<SelectQualityMessage>(ic).Level);
                TamKareIste();
                break;
            case PeerType.SelectCodec:
                _h264 = Codec.DecodePeer<SelectCodecMessage>(ic).Codec == "h264" && _masaustu.H264Var;
                TamKareIste();
                break;
            case PeerType.PrivacyScreen:
                var karartmaNedeni = _masaustu.Karart(Codec.DecodePeer<PrivacyScreenMessage>(ic).On);
                _ = HazirsaGonderAsync(Codec.EncodePeer(PeerType.PrivacyScreenResult, new PrivacyResultMessage { Ok = karartmaNedeni == null, Reason = karartmaNedeni }));
                break;
            case PeerType.FreezeInput:
                // FreezeInput has no answer message: a refusal reaches the console as a notice.
                if (_masaustu.GirisDondur(Codec.DecodePeer<FreezeInputMessage>(ic).On) is { } dondurmeNedeni)
                    _ = BildirimGonderAsync("freeze-input", "Giriş dondurulamadı: " + dondurmeNedeni);
                break;
            case PeerType.VideoNeedKeyFrame:
                Volatile.Write(ref _anahtarIste, 1);
                break;
            case PeerType.FrameAck:
                if (Interlocked.Decrement(ref _bekleyenOnay) < 0) Interlocked.Exchange(ref _bekleyenOnay, 0);
                Volatile.Write(ref _sonOnayTick, Environment.TickCount64);
                break;
            case PeerType.Chat:
                var c = Codec.DecodePeer<ChatMessage>(ic);
                SohbetGeldi?.Invoke(this, c.From, c.Text);
                break;
            default:
                _dosyalar.Isle(ic);
                break;
        }
    }

    private void TamKareIste()
    {
        Volatile.Write(ref _tamKare, 1);
        Volatile.Write(ref _anahtarIste, 1);
    }

    /// <summary>
    /// Ekran bilgisini ve kareleri gönderir. JPEG karolarından sonra bir FrameAckRequest, H.264'te
    /// her kare bir onay bekler; onaysız kare sayısı <see cref="EnFazlaBekleyen"/>'i geçmez.
    /// </summary>
    private async Task KareDongusuAsync()
    {
        var ct = _cts.Token;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                if (Volatile.Read(ref _bekleyenOnay) >= EnFazlaBekleyen)
                {
                    if (Environment.TickCount64 - Volatile.Read(ref _sonOnayTick) < OnaySuresiMs)
                    {
                        await Task.Delay(5, ct).ConfigureAwait(false);
                        continue;
                    }
                    // Acks stopped coming: start over with a self-contained frame.
                    Interlocked.Exchange(ref _bekleyenOnay, 0);
                    TamKareIste();
                }
                bool tam = Interlocked.Exchange(ref _tamKare, 0) == 1;
                bool anahtar = Interlocked.Exchange(ref _anahtarIste, 0) == 1;
                var v = _masaustu.Video(tam, _h264, anahtar);
                if (_masaustu.Generation != Volatile.Read(ref _nesil))
                {
                    Volatile.Write(ref _nesil, _masaustu.Generation);
                    await GonderAsync(Codec.EncodePeer(PeerType.ScreenInfo, new ScreenInfoMessage
                    {
                        Width = v.W,
                        Height = v.H,
                        Monitors = _masaustu.Monitors.ToList(),
                        Codec = _h264 ? "h264" : "jpeg",
                        Platform = KonsolMotor.PlatformAdi
                    })).ConfigureAwait(false);
                }
                bool gonderildi = false;
                if (v.H264 && v.H264Veri is { Length: > 0 } veri)
                {
                    await GonderAsync(Codec.EncodeVideoFrame(v.Anahtar, v.W, v.H, veri)).ConfigureAwait(false);
                    gonderildi = true;
                }
                else if (v.Karolar is { Count: > 0 } karolar)
                {
                    foreach (var k in karolar)
                        await GonderAsync(Codec.EncodeFrame(k.X, k.Y, k.W, k.H, k.Jpeg)).ConfigureAwait(false);
                    await GonderAsync(Codec.EncodePeer(PeerType.FrameAckRequest, new EmptyMessage())).ConfigureAwait(false);
                    gonderildi = true;
                }
                if (gonderildi && Interlocked.Increment(ref _bekleyenOnay) == 1)
                    Volatile.Write(ref _sonOnayTick, Environment.TickCount64);
                await Task.Delay(KareAraligiMs, ct).ConfigureAwait(false);
            }
        }
        catch { }
    }

    /// <summary>İç yükü şifreler; doğrudan hat varsa oradan, yoksa ya da düşerse hub'dan gönderir.</summary>
    private async Task GonderAsync(byte[] ic)
    {
        var dis = _crypto.WrapPeer(ic);
        var d = _dogrudan;
        if (d != null)
        {
            try
            {
                await d.SendPeerRawAsync(Id, dis, _cts.Token).ConfigureAwait(false);
                return;
            }
            catch when (!_cts.IsCancellationRequested)
            {
                if (Interlocked.CompareExchange(ref _dogrudan, null, d) == d) _ = d.DisposeAsync().AsTask();
            }
        }
        await _hub.SendPeerRawAsync(Id, dis, _cts.Token).ConfigureAwait(false);
    }

    public Task SohbetGonderAsync(string metin) =>
        HazirsaGonderAsync(Codec.EncodePeer(PeerType.Chat, new ChatMessage { From = _ad, Text = metin }));

    /// <summary>Konsola bir oturum bildirimi (tür ve metin) gönderir.</summary>
    public Task BildirimGonderAsync(string tur, string metin) =>
        HazirsaGonderAsync(Codec.EncodePeer(PeerType.SessionNotice, new NoticeMessage { Kind = tur, Text = metin }));

    private Task HazirsaGonderAsync(byte[] ic) =>
        !_crypto.Ready || Volatile.Read(ref _kapandi) != 0 ? Task.CompletedTask : GonderAsync(ic);

    /// <summary>
    /// MacLanDinleyici'den gelen doğrudan hat. Anahtar hazır değilse ya da oturum bittiyse
    /// reddedilir; kabul edilirse hattın sahibi bu oturumdur. Hattaki yükler oturum anahtarıyla
    /// çözülemedikçe yok sayılır.
    /// </summary>
    public bool TryAcceptDirect(TcpFrameTransport t, ReadOnlyMemory<byte> ilkYuk)
    {
        if (!_crypto.Ready || Volatile.Read(ref _kapandi) != 0) return false;
        var eski = Interlocked.Exchange(ref _dogrudan, t);
        if (eski != null) _ = eski.DisposeAsync().AsTask();
        _ = Task.Run(() => DogrudanAlAsync(t));
        return true;
    }

    private async Task DogrudanAlAsync(TcpFrameTransport t)
    {
        try
        {
            while (!_cts.IsCancellationRequested && await t.ReceiveFrameAsync(_cts.Token).ConfigureAwait(false) is { } f)
                if (f.Channel == Channel.Peer && f.SessionId == Id) await PeerAsync(f.Payload).ConfigureAwait(false);
        }
        catch { }
        Interlocked.CompareExchange(ref _dogrudan, null, t);
        try { await t.DisposeAsync().ConfigureAwait(false); } catch { }
    }

    /// <summary>Bu taraf kapatır: hub'a SessionClosed gönderir.</summary>
    public async Task KapatAsync(string? neden = null)
    {
        if (!Bitir()) return;
        try
        {
            await _hub.SendControlAsync(ControlType.SessionClosed,
                new SessionClosedMessage { SessionId = _gelen.SessionId, Reason = neden }).ConfigureAwait(false);
        }
        catch { }
    }

    /// <summary>Karşı taraf ya da hub kapattı.</summary>
    public void KarsiKapatti() => Bitir();

    private bool Bitir()
    {
        if (Interlocked.Exchange(ref _kapandi, 1) != 0) return false;
        _cts.Cancel();
        if (Interlocked.Exchange(ref _dogrudan, null) is { } d) _ = d.DisposeAsync().AsTask();
        Kapandi?.Invoke(this);
        return true;
    }

    public async ValueTask DisposeAsync()
    {
        Bitir();
        // The frame loop uses the desktop and the key, so it must end before they are released.
        if (_dongu != null) { try { await _dongu.ConfigureAwait(false); } catch { } }
        _masaustu.Dispose();
        _crypto.Dispose();
        _cts.Dispose();
    }
}
