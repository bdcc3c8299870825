/*
 * Holds one row of the device list. Identity and status flags are set once by the constructor, and
 * the labels and brushes are worked out from Online and IsUnsavedRecent. Only RateLimitText can
 * change later. Its setter notifies both itself and HasRateLimit, so bound views refresh both
 * values.
 */
using System.ComponentModel;
using Avalonia.Media;

namespace RentaZa.Mac;

// Sol panel cihaz listesi satırı
public sealed class CihazSatir : INotifyPropertyChanged
{
    private string _rateLimitText = "";

    public string DeviceId { get; }
    public string Ad { get; }
    public string GrupAdi { get; }
    /// <summary>
    /// A group name of only whitespace counts as no group.
    /// </summary>
    public bool HasGrup => !string.IsNullOrWhiteSpace(GrupAdi);
    public bool Online { get; }
    public bool SupportsSrp { get; }
    public bool IsUnsavedRecent { get; }
    public bool CanAddToGroup { get; }

    public string AltSatir => "ID: " + AnaPencere.GrupRakam(DeviceId);

    /// <summary>
    /// The brushes are static, so each colour is parsed once and every row shares the same brush
    /// objects.
    /// </summary>
    private static readonly IBrush AktifSatirFirca = new SolidColorBrush(Color.Parse("#F8FAFC"));
    private static readonly IBrush PasifSatirFirca = new SolidColorBrush(Color.Parse("#94A3B8"));
    private static readonly IBrush AktifNoktaFirca = new SolidColorBrush(Color.Parse("#22C55E"));
    private static readonly IBrush PasifNoktaFirca = new SolidColorBrush(Color.Parse("#475569"));
    private static readonly IBrush AktifDurumFirca = new SolidColorBrush(Color.Parse("#34D399"));
    private static readonly IBrush PasifDurumFirca = new SolidColorBrush(Color.Parse("#64748B"));
    private static readonly IBrush NormalGrupZeminFirca = new SolidColorBrush(Color.Parse("#192842"));
    private static readonly IBrush NormalGrupKenarFirca = new SolidColorBrush(Color.Parse("#2B4268"));
    private static readonly IBrush NormalGrupYaziFirca = new SolidColorBrush(Color.Parse("#93C5FD"));
    private static readonly IBrush SonBaglantiZeminFirca = new SolidColorBrush(Color.Parse("#2B2112"));
    private static readonly IBrush SonBaglantiKenarFirca = new SolidColorBrush(Color.Parse("#78531A"));
    private static readonly IBrush SonBaglantiYaziFirca = new SolidColorBrush(Color.Parse("#FCD34D"));

    /// <summary>
    /// These values send no change notification because Online and IsUnsavedRecent never change
    /// after construction. A new status needs a new row.
    /// </summary>
    public IBrush NoktaRengi => Online ? AktifNoktaFirca : PasifNoktaFirca;
    public IBrush SatirRengi => Online ? AktifSatirFirca : PasifSatirFirca;
    public string DurumEtiketi => Online ? "● Çevrimiçi — Çift Tıkla" : "Çevrimdışı";
    public IBrush DurumRengi => Online ? AktifDurumFirca : PasifDurumFirca;
    public IBrush GrupZemin => IsUnsavedRecent ? SonBaglantiZeminFirca : NormalGrupZeminFirca;
    public IBrush GrupKenar => IsUnsavedRecent ? SonBaglantiKenarFirca : NormalGrupKenarFirca;
    public IBrush GrupYaziRengi => IsUnsavedRecent ? SonBaglantiYaziFirca : NormalGrupYaziFirca;

    public string RateLimitText
    {
        get => _rateLimitText;
        set
        {
            // Assigning the same text returns early and raises no events.
            if (_rateLimitText == value) return;
            _rateLimitText = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RateLimitText)));
            // HasRateLimit is computed from the same field and has no setter of its own, so it
            // must be announced here or bindings to it go stale.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasRateLimit)));
        }
    }
    /// <summary>
    /// Unlike HasGrup, this uses IsNullOrEmpty, so text of only spaces still counts as a rate
    /// limit.
    /// </summary>
    public bool HasRateLimit => !string.IsNullOrEmpty(_rateLimitText);

    public event PropertyChangedEventHandler? PropertyChanged;

    public CihazSatir(string deviceId, string ad, string grupAdi, bool online, bool supportsSrp,
        string rateLimitText = "", bool isUnsavedRecent = false, bool canAddToGroup = false)
    {
        DeviceId = deviceId;
        Ad = ad;
        GrupAdi = grupAdi;
        Online = online;
        SupportsSrp = supportsSrp;
        // The constructor writes the field directly, so the starting text raises no
        // PropertyChanged.
        _rateLimitText = rateLimitText;
        IsUnsavedRecent = isUnsavedRecent;
        CanAddToGroup = canAddToGroup;
    }

    /// <summary>
    /// For example, Ad "Ofis" and DeviceId "123" give "Ofis (123)".
    /// </summary>
    public override string ToString() => Ad + " (" + DeviceId + ")";
}
