using System.Windows;

namespace RentaZa.Panel;

/// <summary>
/// Kullanım koşulları (EULA) penceresi. Metin <see cref="TermsText"/>'ten gelir
/// ve dil değiştiğinde yenilenir.
/// <para>
/// ONAY KAPISI (<see cref="OnayIste"/>): Pencere onay alınmadan kapanmaz;
/// "Çıkış" seçilirse <c>false</c> döner.
/// </para>
/// </summary>
public partial class TermsWindow : Window
{
    /// <summary>Onay alınmadan kapanmaz (X/Kapat gizli), "Çıkış"→geri dönüş=false.</summary>
    private readonly bool _onayZorunlu;
    private bool _cikis; // "Çıkış"tan kapanıyorsak Closing'i durdurma

    public TermsWindow() : this(false) { }

    public TermsWindow(bool onayZorunlu)
    {
        InitializeComponent();
        FlowDirection = Loc.Flow;
        txtBody.Text = TermsText.Text;
        Loc.LanguageChanged += ApplyLanguage;
        // Unsubscribing on close stops Loc from holding and updating a closed window.
        Closed += (_, _) => Loc.LanguageChanged -= ApplyLanguage;

        _onayZorunlu = onayZorunlu;
        if (onayZorunlu)
        {
            // Onayla/Çıkışla kapatılabilir pencere (X ve Kapat gizli)
            btnX.Visibility = Visibility.Collapsed;
            btnClose.Visibility = Visibility.Collapsed;
            chkAccept.Visibility = Visibility.Visible;
            btnQuit.Visibility = Visibility.Visible;
            btnAccept.Visibility = Visibility.Visible;
            chkAccept.Checked += (_, _) => btnAccept.IsEnabled = true;
            chkAccept.Unchecked += (_, _) => btnAccept.IsEnabled = false;
            // Onay alınmadan kapatılamaz (ALT+F4 vb. de)
            Closing += (_, e) =>
            {
                // Cancels every close, including Alt+F4 and the system menu, unless Quit set
                // _cikis or Accept set DialogResult to true.
                if (!_cikis && DialogResult != true) e.Cancel = true;
            };
        }
    }

    /// <summary>Kullanım koşulları onay kapısı. True = onaylandı.</summary>
    public static bool OnayIste(Window? owner = null)
    {
        var w = new TermsWindow(true)
        {
            Owner = owner,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
        };
        // Only Accept yields true. Quit gives false, and ShowDialog's null is also treated as not
        // accepted.
        return w.ShowDialog() == true;
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    private void OnAccept(object sender, RoutedEventArgs e)
    {
        // Re-checks the box so that Accept never succeeds without consent, whatever the button's
        // enabled state.
        if (chkAccept.IsChecked != true) return;
        DialogResult = true;
        Close();
    }

    private void OnQuit(object sender, RoutedEventArgs e)
    {
        // Must be set before DialogResult, because assigning DialogResult closes a modal window
        // and runs the Closing check right away.
        _cikis = true;
        DialogResult = false;
        Close();
    }

    private void ApplyLanguage()
    {
        FlowDirection = Loc.Flow;
        txtBody.Text = TermsText.Text;
    }
}
