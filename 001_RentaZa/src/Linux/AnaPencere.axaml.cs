using Avalonia.Controls;

namespace RentaZa.Linux;

public partial class AnaPencere : Window
{
    /// <summary>
    /// A guest passes all three values as null and sees no device list.
    /// </summary>
    public AnaPencere(string? email, string? ad, string? token)
    {
        InitializeComponent();
        lblUye.Text = email is null ? "Misafir" : string.IsNullOrWhiteSpace(ad) ? email : ad + "  ·  " + email;
        lblKimlik.Text = App.Ayar.DeviceId;
        lblSifre.Text = App.Ayar.AccessPassword;
        if (string.IsNullOrEmpty(token)) { lblBos.Text = "Üye girişi yapıldığında cihazlarınız listelenir."; return; }
        Loaded += async (_, _) =>
        {
            // /mydevices says nothing about SRP, so the rows carry false.
            var cihazlar = await App.Uye.MyDevicesAsync(token);
            lstCihazlar.ItemsSource = cihazlar.Select(c => new CihazSatir(c.DeviceId, c.Ad, c.Online, false)).ToList();
            lblBos.Text = cihazlar.Count == 0 ? "Henüz kayıtlı bilgisayar bulunamadı." : "";
        };
    }
}
