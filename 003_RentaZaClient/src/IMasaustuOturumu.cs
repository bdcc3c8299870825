using RentaZa.Core.Protocol;

namespace RentaZa.Client;

/// <summary>
/// Gelen bir oturumun gördüğü yerel masaüstü: yakalama, ekranlar ve giriş. Yakalama önceki
/// kareyi tuttuğu için her oturum kendi örneğini alır. Fare konumları yakalanan ekran üzerinde
/// 0..65535 aralığındadır; tuşlar Windows sanal tuş kodlarıdır.
/// </summary>
public interface IMasaustuOturumu : IDisposable
{
    bool H264Var { get; }
    IReadOnlyList<MonitorInfo> Monitors { get; }
    /// <summary>Ekran düzeni ya da seçilen ekran değişince artar.</summary>
    int Generation { get; }
    MacVideo Video(bool tamKare, bool h264, bool keyIste);
    void SelectMonitor(int index);
    void KaliteAyarla(int level);
    void FareHareket(int nx, int ny);
    void FareDugme(int nx, int ny, MouseButtonKind dugme, bool basili);
    void FareTekerlek(int delta);
    void Tus(int sanalTus, bool basili);
    /// <summary>
    /// Yerel ekranları bilgisayarın başındakine karartır, yakalama görmeye devam eder; false geri açar.
    /// Yapamazsa nedenini, yaptıysa null döner. Oturum kapanınca (Dispose) kendiliğinden biter.
    /// </summary>
    string? Karart(bool acik);
    /// <summary>Yerel klavye ve fareyi dondurur (konsolun girişi geçer); yapamazsa nedenini döner.</summary>
    string? GirisDondur(bool acik);
}
