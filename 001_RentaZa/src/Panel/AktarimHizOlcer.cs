using System.Diagnostics;

namespace RentaZa.Panel;

/// <summary>
/// Bir aktarımın yumuşatılmış hızı ve kalan süresi. Hız en az yarım saniyelik aralıklarla ölçülür ve
/// üstel ortalamayla yumuşatılır; ilk ölçümden önce hız 0, kalan süre bilinmiyor (-1) döner.
/// </summary>
public sealed class AktarimHizOlcer
{
    private const double EnKisaAralikSn = 0.5;
    private const double YeniPay = 0.3;

    private readonly Stopwatch _saat = Stopwatch.StartNew();
    private double _sonAn = -1;
    private long _sonBayt;
    private double _hiz;

    public (double hizBps, double kalanSn) Guncelle(long current, long total)
    {
        var simdi = _saat.Elapsed.TotalSeconds;
        // İlk örnek ya da geri dönen konum (aktarım daha geriden yeniden başladı): yalnız başlangıç alınır.
        if (_sonAn < 0 || current < _sonBayt)
        {
            _sonAn = simdi;
            _sonBayt = current;
        }
        else if (simdi - _sonAn >= EnKisaAralikSn)
        {
            var anlik = (current - _sonBayt) / (simdi - _sonAn);
            _hiz = _hiz <= 0 ? anlik : YeniPay * anlik + (1 - YeniPay) * _hiz;
            _sonAn = simdi;
            _sonBayt = current;
        }
        return (_hiz, _hiz > 0 && total > current ? (total - current) / _hiz : -1);
    }

    /// <summary>"1.5 MB/s" biçiminde hız; bilinmiyorsa boş.</summary>
    public static string HizMetni(double bps)
    {
        if (!(bps > 0)) return "";
        string[] ek = { "B", "KB", "MB", "GB" };
        var i = 0;
        while (bps >= 1024 && i < ek.Length - 1) { bps /= 1024; i++; }
        return $"{bps:0.#} {ek[i]}/s";
    }

    /// <summary>"m:ss" ya da "s:dd:ss" biçiminde kalan süre; bilinmiyorsa, bir saniyeden az ya da 99 saatten
    /// çoksa boş.</summary>
    public static string KalanMetni(double sec)
    {
        if (!(sec >= 1 && sec < 99 * 3600)) return "";
        var t = TimeSpan.FromSeconds(Math.Ceiling(sec));
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes}:{t.Seconds:00}";
    }
}
