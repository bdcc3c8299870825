/*
 * Dialog that signs the user in through MembershipClient and hands the outcome to its caller
 * through Result and RememberChecked, with DialogResult true. Direct login, the two-factor step
 * and registration all finish the same way, while the forgotten-password flow only refills the
 * email field. Result is set only on a successful response, so closing the window any other way
 * leaves it null.
 */
using System.Windows;
using RentaZa.Core.Protocol;

namespace RentaZa.Panel;

public partial class LoginWindow : Window
{
    private readonly MembershipClient _api;
    public AuthResponse? Result { get; private set; }
    public bool RememberChecked { get; private set; }

    public LoginWindow(MembershipClient api)
    {
        InitializeComponent();
        FlowDirection = Loc.Flow;
        _api = api;
        // Focus is set on Loaded, once the text box is part of the shown window.
        Loaded += (_, _) => txtEmail.Focus();
    }

    private void OnKeyDownSubmit(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // The button is disabled while a request runs, so Enter sends no second one meanwhile.
        if (e.Key == System.Windows.Input.Key.Enter && btnLogin.IsEnabled) OnLogin(sender, e);
    }

    private async void OnLogin(object sender, RoutedEventArgs e)
    {
        var email = txtEmail.Text.Trim();
        // Only the login id is trimmed; the password is sent exactly as typed.
        if (string.IsNullOrWhiteSpace(email)) { Err(Loc.T("Msg_ValidLoginId")); txtEmail.Focus(); return; }
        if (string.IsNullOrEmpty(txtPw.Password)) { Err(Loc.T("Msg_EnterPw")); txtPw.Focus(); return; }

        // The button stays disabled while LoginAsync runs, so neither a click nor Enter can send a
        // second request. It is enabled again before the result is checked, so a failed attempt
        // can be retried.
        btnLogin.IsEnabled = false;
        btnLogin.Content = Loc.T("LoggingIn");
        var r = await _api.LoginAsync(new LoginRequest { Email = email, Password = txtPw.Password });
        btnLogin.IsEnabled = true;
        btnLogin.Content = Loc.T("Login");

        if (r.Ok)
        {
            Result = r;
            // The checkbox is read at the moment of success, not when the window opened.
            RememberChecked = chkRemember.IsChecked == true;
            DialogResult = true;
            Close();
        }
        else if (r.RequiresTwoFactor && !string.IsNullOrEmpty(r.Challenge))
        {
            // İki aşamalı doğrulama açık: şifre doğru ama kod gerekli. Yalnızca doğrulama kodunu
            // sorar, sonucu bu pencereye tıpkı doğrudan girişteki gibi ulaştırır.
            var tf = new TwoFactorLoginWindow(_api, r.Challenge!) { Owner = this };
            // The two-factor result must have Ok true. Cancelling or failing there leaves this
            // window open and shows no error.
            if (tf.ShowDialog() == true && tf.Result is { Ok: true })
            {
                Result = tf.Result;
                RememberChecked = chkRemember.IsChecked == true;
                DialogResult = true;
                Close();
            }
        }
        else
        {
            // The server's error text is preferred; the generic message is shown only when none
            // came back.
            Err(r.Error ?? Loc.T("Msg_LoginFailed"));
        }
    }

    private void OnRegister(object sender, RoutedEventArgs e)
    {
        var w = new RegisterWindow(_api) { Owner = this };
        // A successful registration closes this dialog with the same Result and RememberChecked as
        // a direct login.
        if (w.ShowDialog() == true && w.Result?.Ok == true)
        {
            Result = w.Result;
            RememberChecked = chkRemember.IsChecked == true;
            DialogResult = true;
            Close();
        }
    }

    private void OnForgotPassword(object sender, RoutedEventArgs e)
    {
        // The forgot-password dialog starts with the currently typed address. On success, the
        // reset address is copied back and the password is cleared for a fresh attempt.
        var w = new ForgotPasswordWindow(_api, txtEmail.Text.Trim()) { Owner = this };
        if (w.ShowDialog() == true && !string.IsNullOrWhiteSpace(w.ResetEmail))
        {
            txtEmail.Text = w.ResetEmail;
            txtPw.Clear();
            txtPw.Focus();
        }
    }

    private void Err(string msg) { lblError.Text = msg; lblError.Visibility = Visibility.Visible; }
    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
