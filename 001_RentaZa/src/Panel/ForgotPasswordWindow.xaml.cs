/*
 * Runs a two-step password reset dialog. The first step checks the email's rough shape, asks
 * MembershipClient for a reset code and then reveals step two. The second step sends the email,
 * code and new password. On success it stores the email in ResetEmail and closes with DialogResult
 * true, so the owner can read it after ShowDialog. _codeSent is the shared state that lets step
 * two act only after a code request has finished.
 */
using System.Windows;
using System.Windows.Input;
using RentaZa.Core.Protocol;

namespace RentaZa.Panel;

// Şifremi Unuttum: 1) e-posta → sıfırlama kodu istenir; 2) kod + yeni şifre →
// şifre sıfırlanır, ResetEmail ebeveyn pencereye döner.
public partial class ForgotPasswordWindow : Window
{
    private readonly MembershipClient _api;
    /// <summary>
    /// Set only after ForgotPasswordAsync returns; until then OnReset returns at once, so Enter in
    /// the password box does nothing.
    /// </summary>
    private bool _codeSent;

    /// <summary>Sıfırlandıktan sonra ebeveynin prefill yapıp sürmesi için.</summary>
    public string? ResetEmail { get; private set; }

    public ForgotPasswordWindow(MembershipClient api, string? prefillEmail = null)
    {
        InitializeComponent();
        FlowDirection = Loc.Flow;
        _api = api;
        // A whitespace-only prefill leaves the box unchanged; any other prefill is trimmed.
        if (!string.IsNullOrWhiteSpace(prefillEmail)) txtEmail.Text = prefillEmail.Trim();
        Loaded += (_, _) => txtEmail.Focus();
    }

    /// <summary>
    /// Enter is routed to the same handlers as the buttons, so the same checks run for both.
    /// </summary>
    private void OnEmailKeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) OnSendCode(sender, e); }
    private void OnNewPwKeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) OnReset(sender, e); }

    private async void OnSendCode(object sender, RoutedEventArgs e)
    {
        var email = txtEmail.Text.Trim();
        if (string.IsNullOrWhiteSpace(email)) { Err(Loc.T("Fp_EnterEmail")); txtEmail.Focus(); return; }
        if (!email.Contains('@') || !email.Contains('.')) { Err(Loc.T("Msg_ValidEmail")); txtEmail.Focus(); return; }

        Err(null);
        btnSend.IsEnabled = false; btnSend.Content = Loc.T("Fp_Sending");
        // Her iki durumda aynı görünüm (hesap var/yok sızdırılmaz).
        await _api.ForgotPasswordAsync(email);
        btnSend.IsEnabled = true; btnSend.Content = Loc.T("Fp_SendCode");

        // The call's result is not examined; step two is revealed after every request.
        _codeSent = true;
        boxSent.Visibility = Visibility.Visible;
        pnlStep2.Visibility = Visibility.Visible;
        txtCode.Focus();
    }

    private async void OnReset(object sender, RoutedEventArgs e)
    {
        if (!_codeSent) return;
        var email = txtEmail.Text.Trim();
        var code = txtCode.Text.Trim();
        // The password is not trimmed, so spaces count toward the six-character minimum: a
        // 5-character entry is rejected.
        var newPw = txtNewPw.Password;

        if (string.IsNullOrWhiteSpace(code)) { Err(Loc.T("Fp_EnterCode")); txtCode.Focus(); return; }
        if (newPw.Length < 6) { Err(Loc.T("Reg_PwMin6")); txtNewPw.Focus(); return; }

        Err(null);
        btnReset.IsEnabled = false; btnReset.Content = Loc.T("Fp_Resetting");
        var res = await _api.ResetPasswordAsync(email, code, newPw);
        btnReset.IsEnabled = true; btnReset.Content = Loc.T("Fp_Reset");

        // ResetEmail is set before DialogResult, so it is already filled when the owner's
        // ShowDialog returns true.
        if (res.Ok) { Bildirim.Bilgi(this, Loc.T("Fp_Success"), 3200); ResetEmail = email; DialogResult = true; Close(); }
        else Err(res.Error ?? Loc.T("Err_EmptyResponse"));
    }

    /// <summary>
    /// A null or empty message hides the label; any other text is shown.
    /// </summary>
    private void Err(string? msg)
    {
        if (string.IsNullOrEmpty(msg)) { lblError.Visibility = Visibility.Collapsed; return; }
        lblError.Text = msg;
        lblError.Visibility = Visibility.Visible;
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
