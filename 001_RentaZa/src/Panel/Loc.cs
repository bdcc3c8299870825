/*
 * Holds the current UI language as an index into the parallel Codes and Names arrays and serves
 * localized strings for it. Code calls T, while XAML binds to the indexer of the single Instance.
 * SetLanguage raises a change for "Item[]" so every indexer binding reads its text again, then
 * fires LanguageChanged for other listeners. Unknown codes fall back to index 0, Turkish.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;

namespace RentaZa.Panel
{
    /// <summary>Arayüz dili. Metinler kod içinden <c>Loc.T</c> ile, XAML'den <c>Loc.Instance</c> dizinleyicisine
    /// bağlanarak alınır; dil değişince bağlı metinler yenilenir.</summary>
    public sealed class Loc : INotifyPropertyChanged
    {
        /// <summary>
        /// Codes and Names must keep the same length and order, because index i in each refers to
        /// the same language.
        /// </summary>
        public static readonly string[] Codes = { "tr", "en", "de", "fr", "es", "pt", "ru", "id", "ar", "zh" };
        public static readonly string[] Names = { "Türkçe", "English", "Deutsch", "Français", "Español", "Português", "Русский", "Bahasa Indonesia", "العربية", "中文" };
        public static Loc Instance { get; } = new();

        /// <summary>
        /// Starts at 0, Turkish, until SetLanguage is called.
        /// </summary>
        private static int _idx;
        public static string CurrentCode => Codes[_idx];
        public static int CurrentIndex => _idx;
        /// <summary>
        /// Only Arabic is right-to-left. The windows shown here read Flow once in their
        /// constructor, so they keep their direction after a language change.
        /// </summary>
        public static bool IsRtl => CurrentCode == "ar";
        public static FlowDirection Flow => IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

        public event PropertyChangedEventHandler? PropertyChanged;

        public string this[string key] => Strings.Get(key, _idx);

        public static void SetLanguage(string code)
        {
            // Null becomes "tr" and case is ignored: "EN" gives index 1, while an unknown code
            // such as "xx" gives -1 and falls back to 0.
            var i = Array.IndexOf(Codes, (code ?? "tr").ToLowerInvariant());
            _idx = i < 0 ? 0 : i;
            // "Item[]" is the property name WPF listens on for indexer bindings, so one event
            // refreshes every bound key.
            Instance.PropertyChanged?.Invoke(Instance, new PropertyChangedEventArgs("Item[]"));
            LanguageChanged?.Invoke();
        }

        public static void SetLanguageIndex(int i)
        {
            if (i < 0 || i >= Codes.Length) i = 0; // UI combo kurulurken geçici -1 gelebilir
            SetLanguage(Codes[i]);
        }

        /// <summary>Sisteme göre varsayılan dil. Bölge TR ise Türkçe; değilse arayüz dili destekleniyorsa o,
        /// desteklenmiyorsa İngilizce.</summary>
        public static string DetectSystem()
        {
            // The region is checked first, so an English UI on a Turkish-region system still gives
            // "tr". A region lookup that throws is ignored.
            try { if (string.Equals(RegionInfo.CurrentRegion.TwoLetterISORegionName, "TR", StringComparison.OrdinalIgnoreCase)) return "tr"; } catch { }
            var dil = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
            // For example, a de-DE UI gives "de", which is in Codes; "ja" is not, so the result is
            // "en".
            return Array.IndexOf(Codes, dil) >= 0 ? dil : "en";
        }

        public static event Action? LanguageChanged;

        /// <summary>
        /// Without arguments, the text is returned unformatted, so braces in it stay as written.
        /// </summary>
        public static string T(string key) => Strings.Get(key, _idx);
        /// <summary>Biçimlendirilmiş metin; biçim hatasında ham metni döndürür.</summary>
        public static string T(string key, params object[] args)
        {
            // If Format throws, for example because there are fewer args than placeholders, the
            // raw template is shown instead of failing.
            try { return string.Format(Strings.Get(key, _idx), args); }
            catch { return Strings.Get(key, _idx); }
        }
    }
}
