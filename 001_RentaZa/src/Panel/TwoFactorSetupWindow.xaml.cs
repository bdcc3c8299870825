/*
 * On load, asks the membership client to start TOTP setup with the session token, shows the
 * returned secret in groups of four and draws its otpauth URI as a QR image on the client side.
 * Confirm sends a six-digit code, and on success sets Enabled and swaps the setup panel for the
 * backup-code panel. The confirm button is enabled only after setup succeeds, and is disabled
 * again while a confirm request is in flight.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using RentaZa.Core.Protocol;
using QRCoder;

namespace RentaZa.Panel;

/// <summary>
/// 2FA (TOTP) kurulum penceresi: QR koduyla Authenticator uygulamasına
/// eklenir, 6 haneli kodla doğrulanınca açılır ve yedek kodlar gösterilir.
/// </summary>
public partial class TwoFactorSetupWindow : Window
{
    private readonly MembershipClient _api;
    private readonly string _token;

    /// <summary>Kod doğrulandıkça/onaylandıkça true (Confirm tarafından set edilir).</summary>
    public bool Enabled { get; private set; }

    public TwoFactorSetupWindow(MembershipClient api, string token)
    {
        InitializeComponent();
        FlowDirection = Loc.Flow;
        _api = api;
        _token = token;
        Loaded += async (_, _) => await StartSetupAsync();
    }

    private async Task StartSetupAsync()
    {
        // If setup fails, the button stays disabled, so a code can't be confirmed without a secret
        // from the server.
        btnConfirm.IsEnabled = false;
        var res = await _api.TwoFactorSetupAsync(_token);
        if (!res.Ok)
        {
            Err(res.Error ?? Loc.T("Err_ServerUnreachable"));
            return;
        }
        btnConfirm.IsEnabled = true;

        txtSecret.Text = InsertSpaces(res.Secret);

        // QR istemci tarafında QRCoder ile çiziliyor (8px/modül).
        byte[] pngBytes = new PngByteQRCode(
            new QRCodeGenerator().CreateQrCode(res.OtpAuthUri, QRCodeGenerator.ECCLevel.Q))
            .GetGraphic(8, true);
        var bmp = new BitmapImage();
        using (var ms = new MemoryStream(pngBytes))
        {
            bmp.BeginInit();
            // OnLoad decodes the whole stream during EndInit, which lets the using block dispose
            // the MemoryStream before the image is shown.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.StreamSource = ms;
            bmp.EndInit();
        }
        bmp.Freeze();
        imgQr.Source = bmp;
        txtCode.Focus();
    }

    /// <summary>Gizli anahtarı okunurluk için 4 karakterlik gruplara böl (ör. "JBSW Y3DP EHPK 3PXP").</summary>
    private static string InsertSpaces(string s)
    {
        var parts = new System.Collections.Generic.List<string>();
        // For a 10-character secret the groups are "ABCD", "EFGH", "IJ": Math.Min shortens the
        // last group. An empty secret yields an empty string.
        for (int i = 0; i < s.Length; i += 4)
            parts.Add(s.Substring(i, Math.Min(4, s.Length - i)));
        return string.Join(" ", parts);
    }

    private async void OnConfirm(object sender, RoutedEventArgs e)
    {
        string code = txtCode.Text.Trim();
        // Only a code of exactly six characters that char.IsDigit accepts is sent. Anything else
        // is rejected here without a server call.
        if (code.Length != 6 || !code.All(char.IsDigit))
        {
            Err(Loc.T("TwoFactor_EnterCode"));
            return;
        }

        btnConfirm.IsEnabled = false;
        btnConfirm.Content = Loc.T("Saving");
        var res = await _api.TwoFactorConfirmAsync(_token, code);
        btnConfirm.IsEnabled = true;
        btnConfirm.Content = Loc.T("TwoFactor_ConfirmEnable");

        if (!res.Ok)
        {
            Err(res.Error ?? Loc.T("TwoFactor_CodeWrong"));
            return;
        }

        Enabled = true;
        // Each backup code goes on its own line, which is also the text the copy button puts on
        // the clipboard.
        txtBackupCodes.Text = string.Join("\n", res.BackupCodes);
        setupPanel.Visibility = Visibility.Collapsed;
        backupPanel.Visibility = Visibility.Visible;
    }

    private void OnCopyBackupCodes(object sender, RoutedEventArgs e)
    {
        // Clipboard errors are ignored, and the codes stay visible in the text box.
        try { Clipboard.SetText(txtBackupCodes.Text); } catch { }
    }

    private void Err(string msg)
    {
        lblError.Text = msg;
        lblError.Visibility = Visibility.Visible;
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
