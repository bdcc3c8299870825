using Avalonia.Media;
using System.ComponentModel;

namespace RentaZa.Linux
{
    /// <summary>Listede gösterilen bir Max cihazı satırı.</summary>
    public sealed class CihazSatir : INotifyPropertyChanged
    {
        /// <summary>Cihazın kimliği.</summary>
        public string DeviceId { get; }
        /// <summary>Cihazın adı.</summary>
        public string Ad { get; }
        /// <summary>Şu an bağlı mı.</summary>
        public bool Online { get; }
        /// <summary>Bu cihaz SrP destekliyor mu.</summary>
        public bool SupportsSrp { get; }
        /// <summary>"● / ○  Ad · id" — satırın tek metinli başlığı.</summary>
        public string BaslikSatiri => (Online ? "● " : "○ ") + Ad + "  ·  " + DeviceId;
        /// <summary>Bağlıyken parlak, değilken soluk — hazır cihazların bir bakışta ayırt edilmesi için.</summary>
        public IBrush SatirRengi => Online ? AktifFirca : PasifFirca;

        private string _rateLimitText = "";
        /// <summary>
        /// Bir mesaj için beklenen süreyi anlatan metin — boşken görünmez.
        /// </summary>
        public string RateLimitText
        {
            get => _rateLimitText;
            set
            {
                // An unchanged value raises no events, so re-setting the same text causes no
                // redundant redraws.
                if (_rateLimitText == value) return;
                _rateLimitText = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RateLimitText)));
                // HasRateLimit reads the same field, so it is raised here too; without it a bound
                // visibility would stay stale when the text changes.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasRateLimit)));
            }
        }

        /// <summary>Yalnızca <see cref="RateLimitText"/> dolu iken true.</summary>
        public bool HasRateLimit => !string.IsNullOrEmpty(_rateLimitText);

        /// <summary>
        /// Only RateLimitText and HasRateLimit can change; the other values are fixed at
        /// construction and never raise this event.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        public CihazSatir(string deviceId, string ad, bool online, bool supportsSrp, string rateLimitText = "")
        {
            DeviceId = deviceId;
            Ad = ad;
            Online = online;
            SupportsSrp = supportsSrp;
            // Set on the field rather than the property, so no change events fire while the row is
            // still being built.
            _rateLimitText = rateLimitText;
        }

        /// <summary>
        /// Returns the title line so a list with no item template still shows the status dot, name
        /// and ID.
        /// </summary>
        public override string ToString() => BaslikSatiri;

        // Sabit fırçalar: tüm cihaz satırları aynı iki nesneyi paylaşır — bağlıysa parlak, değilse soluk.
        private static readonly IBrush AktifFirca = new SolidColorBrush(Avalonia.Media.Color.Parse("#E8EEF6"));
        private static readonly IBrush PasifFirca = new SolidColorBrush(Avalonia.Media.Color.Parse("#8B9BB4"));
    }
}
