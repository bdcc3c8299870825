/*
 * Registration dialog. It validates the name, email and password fields locally, then sends a
 * RegisterRequest through MembershipClient. On success it stores the response in Result and closes
 * with a true DialogResult; otherwise it shows the error inline.
 */
using System.Windows;
using System.Windows.Controls;
using RentaZa.Core.Protocol;

namespace RentaZa.Panel;

public partial class RegisterWindow : Window
{
    private readonly MembershipClient _api;
    public AuthResponse? Result { get; private set; }

    public RegisterWindow(MembershipClient api)
    {
        InitializeComponent();
        FlowDirection = Loc.Flow;
        _api = api;
        Loaded += (_, _) => txtAd.Focus();
    }

    private async void OnRegister(object sender, RoutedEventArgs e)
    {
        var email = txtEmail.Text.Trim();
        if (string.IsNullOrWhiteSpace(txtAd.Text) || string.IsNullOrWhiteSpace(txtSoyad.Text))
        {
            Err(Loc.T("Reg_NameRequired")); return;
        }
        // This check is loose: it only requires an '@' and a '.' anywhere in the address.
        if (!email.Contains('@') || !email.Contains('.'))

        {
            Err(Loc.T("Msg_ValidEmail")); return;
        }
        if (txtPw.Password.Length < 6) { Err(Loc.T("Reg_PwMin6")); return; }
        if (txtPw.Password != txtPw2.Password) { Err(Loc.T("Reg_PwNotSame")); return; }

        // The button stays disabled while the request runs, so repeated clicks cannot send
        // duplicate registrations.
        btnRegister.IsEnabled = false;
        btnRegister.Content = Loc.T("Saving");
        var resp = await _api.RegisterAsync(new RegisterRequest
        {
            Email = email, Ad = txtAd.Text.Trim(), Soyad = txtSoyad.Text.Trim(),
            Telefon = txtTelefon.Text.Trim(), Password = txtPw.Password,
        });
        btnRegister.IsEnabled = true;
        btnRegister.Content = Loc.T("Register");

        if (resp.Ok)
        {
            // Result is set before the dialog closes, so the caller can read the response once
            // ShowDialog returns.
            Result = resp;
            DialogResult = true;
            Close();
        }
        else
        {
            // A server-supplied error is preferred, with a localized generic message used when
            // none is given.
            Err(resp.Error ?? Loc.T("Reg_Failed"));
        }
    }

    private void Err(string msg) { lblError.Text = msg; lblError.Visibility = Visibility.Visible; }

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    private void OnTermsClick(object sender, RoutedEventArgs e) => new TermsWindow { Owner = this }.ShowDialog();
}
