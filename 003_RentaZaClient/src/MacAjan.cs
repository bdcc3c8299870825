using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RentaZa.Core.Protocol;
using RentaZa.Core.Wire;

namespace RentaZa.Client;

/// <summary>
/// Bu makinenin ajanı (Mac'te ve Windows Panel'inde aynı): hub'a ajan olarak bağlanır (SRP
/// destekli), gelen bağlantıları çağıranın masaüstü üzerinde MacOturum ile karşılar, LAN
/// dinleyicisini açar ve gelen oturumları ve sohbeti olaylarla bildirir. Hub bağlantısı düşerse
/// oturumlar biter ve 5 sn sonra yeniden bağlanılır.
/// </summary>
public sealed class MacAjan : IDisposable
{
    private const int YenidenDenemeMs = 5000;

    private readonly Func<string, IMasaustuOturumu> _masaustuAc;
    private readonly string _surum;
    private readonly ConcurrentDictionary<Guid, MacOturum> _oturumlar = new();
    private readonly CancellationTokenSource _cts = new();
    private readonly string _ad = Environment.MachineName;
    private YerelAyar _ayar;
    private MacLanDinleyici? _lan;
    private Task? _calisma;
    private volatile bool _cevrimici;

    /// <summary>Hub'a bağlı mı.</summary>
    public bool Cevrimici => _cevrimici;

    /// <summary>Cevrimici değişince, yeni değeriyle (iş parçacığı belirsiz).</summary>
    public event Action<bool>? DurumDegisti;

    /// <summary>Kabul edilmiş gelen oturumlar değişince, bağlananların adlarıyla; boş liste hepsi bitti demektir.</summary>
    public event Action<IReadOnlyList<string>>? GelenOturumlarDegisti;

    /// <summary>(oturum, kimden, metin): bağlanan birinden sohbet; yanıt o oturumun SohbetGonderAsync'iyle gider.</summary>
    public event Action<MacOturum, string, string>? SohbetGeldi;

    /// <summary>Sohbet penceresini açma isteği (SohbetiAc); sohbeti gösteren arayüz karşılar.</summary>
    public event Action? SohbetAcIstendi;

    /// <summary>Kabul edilmiş gelen oturumların bağlanan adları.</summary>
    public IReadOnlyList<string> GelenOturumAdlari =>
        _oturumlar.Values.Where(o => o.Kabul).Select(o => o.KarsiAd).ToList();

    /// <param name="masaustuAc">Gelen her oturuma, bağlananın adıyla, kendi masaüstü örneğini verir.</param>
    /// <param name="surum">Hello'da bildirilen uygulama sürümü.</param>
    public MacAjan(YerelAyar ayar, Func<string, IMasaustuOturumu> masaustuAc, string surum)
    {
        _ayar = ayar;
        _masaustuAc = masaustuAc;
        _surum = surum;
    }

    public void Baslat()
    {
        _lan = new MacLanDinleyici(id => _oturumlar.TryGetValue(id, out var o) ? o : null);
        _lan.Baslat();
        _calisma = Task.Run(() => CalisAsync(_cts.Token));
    }

    private async Task CalisAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var ws = await SoketKurucu.BaglanAsync(KonsolMotor.VarsayilanSunucu, false, ct).ConfigureAwait(false);
                await using var hub = new RentaZaConnection(ws);
                await hub.SendControlAsync(ControlType.Hello, new HelloMessage
                {
                    Role = ClientRole.Agent,
                    DisplayName = _ad,
                    DeviceId = _ayar.DeviceId,
                    OsVersion = Environment.OSVersion.VersionString,
                    Platform = KonsolMotor.PlatformAdi,
                    AppVersion = _surum,
                    MemberToken = _ayar.MemberToken,
                    SupportsSrp = true
                }, ct).ConfigureAwait(false);
                DurumYaz(true);
                while (await hub.ReceiveFrameAsync(ct).ConfigureAwait(false) is { } f)
                {
                    // One bad message must not drop the hub connection.
                    try { await IsleAsync(hub, f).ConfigureAwait(false); }
                    catch { }
                }
            }
            catch { }
            DurumYaz(false);
            // Sessions ride on the hub socket, so they end with it.
            foreach (var o in _oturumlar.Values) o.KarsiKapatti();
            try { await Task.Delay(YenidenDenemeMs, ct).ConfigureAwait(false); }
            catch { break; }
        }
    }

    private async Task IsleAsync(RentaZaConnection hub, RentaZaFrame f)
    {
        MacOturum? o;
        if (f.Channel == Channel.Peer)
        {
            if (_oturumlar.TryGetValue(f.SessionId, out o)) await o.PeerAsync(f.Payload).ConfigureAwait(false);
            return;
        }
        switch (Codec.PeekControlType(f.Payload))
        {
            case ControlType.IncomingConnect:
                var gelen = Codec.DecodeControl<IncomingConnectMessage>(f.Payload);
                if (!Guid.TryParse(gelen.SessionId, out var sid)) return;
                // A background agent (launchd, the Windows service) is another process than the
                // window that renews the PIN or sets the fixed password, so the saved settings are
                // read again for each connect.
                _ayar = YerelAyar.Yukle();
                o = new MacOturum(gelen, _ayar, hub, _masaustuAc(gelen.FromName), _ad);
                o.Basladi += _ => OturumlarDegisti();
                o.SohbetGeldi += (oturum, kimden, metin) => SohbetGeldi?.Invoke(oturum, kimden, metin);
                o.Kapandi += oturum =>
                {
                    _oturumlar.TryRemove(oturum.Id, out _);
                    _ = oturum.DisposeAsync().AsTask();
                    OturumlarDegisti();
                };
                _oturumlar[sid] = o;
                await o.BaslatAsync().ConfigureAwait(false);
                break;
            case ControlType.SrpProof:
                var kanit = Codec.DecodeControl<SrpProofMessage>(f.Payload);
                if (Guid.TryParse(kanit.SessionId, out var ks) && _oturumlar.TryGetValue(ks, out o))
                    await o.SrpKanitAsync(kanit).ConfigureAwait(false);
                break;
            case ControlType.SessionClosed:
                var kapanan = Codec.DecodeControl<SessionClosedMessage>(f.Payload);
                if (Guid.TryParse(kapanan.SessionId, out var kid) && _oturumlar.TryGetValue(kid, out o))
                    o.KarsiKapatti();
                break;
        }
    }

    private void OturumlarDegisti() => GelenOturumlarDegisti?.Invoke(GelenOturumAdlari);

    private void DurumYaz(bool cevrimici)
    {
        if (_cevrimici == cevrimici) return;
        _cevrimici = cevrimici;
        DurumDegisti?.Invoke(cevrimici);
    }

    /// <summary>Bu taraftan yazılan mesaj kabul edilmiş tüm oturumlara gider.</summary>
    public Task SohbetGonderAsync(string metin) =>
        Task.WhenAll(_oturumlar.Values.Where(o => o.Kabul).Select(o => o.SohbetGonderAsync(metin)));

    public void SohbetiAc() => SohbetAcIstendi?.Invoke();

    /// <summary>Kabul edilmiş tüm oturumlara bir bildirim (SessionNotice) gönderir, ör. "elevation".</summary>
    public Task BildirTumOturumlaraAsync(string tur, string metin) =>
        Task.WhenAll(_oturumlar.Values.Where(o => o.Kabul).Select(o => o.BildirimGonderAsync(tur, metin)));

    /// <summary>Gelen tüm oturumları bu taraftan kapatır (kapsülün kes düğmesi).</summary>
    public Task TumOturumlariKapatAsync() =>
        Task.WhenAll(_oturumlar.Values.Select(o => o.KapatAsync()));

    public void Dispose()
    {
        _cts.Cancel();
        _lan?.Dispose();
        foreach (var o in _oturumlar.Values) o.KarsiKapatti();
        // The hub loop closes its socket on the way out; waiting keeps the desktop alive until then.
        try { _calisma?.Wait(TimeSpan.FromSeconds(3)); } catch { }
    }
}
