using System.Windows;
using System.Windows.Input;
using RentaZa.Core.Protocol;

namespace RentaZa.Panel;

/// <summary>
/// Girişte ikinci doğrulama adımı: şifre tamam, şimdi 6 haneli TOTP kodu
/// (veya tek seferlik yedek kod). Challenge, şifre adımından gelir; bu
/// pencere yalnızca kodu sunucuya ileten ince katman.
/// </summary>
public partial class TwoFactorLoginWindow : Window
{
    private readonly MembershipClient _api;
    private readonly string _challenge;

    /// <summary>Doğrulama başarılıysa sunucudan dönen tam <see cref="AuthResponse"/>.</summary>
    public AuthResponse? Result { get; private set; }

    public TwoFactorLoginWindow(MembershipClient api, string challenge)
    {
        InitializeComponent();
        FlowDirection = Loc.Flow;
        _api = api;
        _challenge = challenge;
        Loaded += (_, _) => txtCode.Focus();
    }

    private void OnKeyDownSubmit(object sender, KeyEventArgs e)
    {
        // Enter is the only keyboard submit path, because the button has IsDefault set to false.
        // It sends nothing while the button is disabled for a request in flight.
        if (e.Key == Key.Enter && btnVerify.IsEnabled) OnVerify(sender, e);
    }

    private async void OnVerify(object sender, RoutedEventArgs e)
    {
        string code = txtCode.Text.Trim();
        // Only an empty entry is rejected here, since a backup code need not be six digits. The
        // server judges the format.
        if (code.Length == 0)
        {
            Err(Loc.T("TwoFactor_EnterCode"));
            return;
        }

        // Disabled during the request so that a second click cannot send the same challenge again.
        btnVerify.IsEnabled = false;
        btnVerify.Content = Loc.T("Saving");
        var res = await _api.TwoFactorLoginAsync(new TwoFactorLoginRequest
        {
            Challenge = _challenge,
            Code = code,
        });
        // Restored before the result is checked, so the button works again after a wrong code.
        btnVerify.IsEnabled = true;
        btnVerify.Content = Loc.T("TwoFactor_Verify");

        if (res.Ok)
        {
            Result = res;
            DialogResult = true;
            Close();
        }
        else
        {
            // The server's message takes priority. Selecting the text lets the next typing replace
            // the rejected code.
            Err(res.Error ?? Loc.T("TwoFactor_CodeWrong"));
            txtCode.SelectAll();
            txtCode.Focus();
        }
    }

    private void Err(string msg)
    {
        lblError.Text = msg;
        lblError.Visibility = Visibility.Visible;
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
