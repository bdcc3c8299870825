using System;
using System.Collections.Generic;
using RentaZa.Client;
using RentaZa.Core.Protocol;

namespace RentaZa.Mac;

/// <summary>
/// Bu Mac'in masaüstü: gelen her oturuma kendi yakalamasını (MacYakalama) ve girişini (MacGiris)
/// verir (MacAjan'a OturumAc olarak). Arayüzle çalışırken gelen oturum kapsülünü de taşır (arka
/// plan ajanında null); kapsülün sahibi budur, ajanın olaylarına ana pencere bağlar.
/// </summary>
public sealed class MacMasaustu : IDisposable
{
    public MacMasaustu(GelenOturumKapsulu? kapsul)
    {
        Kapsul = kapsul;
    }

    public GelenOturumKapsulu? Kapsul { get; }

    public IMasaustuOturumu OturumAc() => new Oturum();

    public void Dispose() => Kapsul?.Dispose();

    /// <summary>Bir oturumun yakalaması; giriş, yakalanan ekranın sınırlarına göre yerleştirilir.</summary>
    private sealed class Oturum : IMasaustuOturumu
    {
        private const string Desteklenmiyor = "bu Mac'te desteklenmiyor";
        private readonly MacYakalama _yakalama = new();

        public bool H264Var => _yakalama.H264Var;
        public IReadOnlyList<MonitorInfo> Monitors => _yakalama.Monitors;
        public int Generation => _yakalama.Generation;
        public MacVideo Video(bool tamKare, bool h264, bool keyIste) => _yakalama.Video(tamKare, h264, keyIste);
        public void SelectMonitor(int index) => _yakalama.SelectMonitor(index);
        public void KaliteAyarla(int level) => _yakalama.KaliteAyarla(level);
        public void FareHareket(int nx, int ny) => MacGiris.FareHareket(_yakalama.AktifSinirlar, nx, ny);
        public void FareDugme(int nx, int ny, MouseButtonKind dugme, bool basili) =>
            MacGiris.FareDugme(_yakalama.AktifSinirlar, nx, ny, dugme, basili);
        public void FareTekerlek(int delta) => MacGiris.Tekerlek(delta);
        public void Tus(int sanalTus, bool basili) => MacGiris.Tus(sanalTus, basili);
        // Screen blanking and input freezing are not done on the Mac (nor in the preview off macOS).
        public string? Karart(bool acik) => acik ? Desteklenmiyor : null;
        public string? GirisDondur(bool acik) => acik ? Desteklenmiyor : null;
        public void Dispose() => _yakalama.Dispose();
    }
}
