using System.Text.Json;
using System.Text.Json.Serialization;
using RentaZa.Client;

namespace RentaZa.Agent;

/// <summary>
/// Panel'in ayarları (App.Config). Cihaz kimliği, erişim ve sabit şifre, son bağlantılar, üyelik,
/// donanım kodlama, sekme birleştirme ve açılışta başlatma tek bir <see cref="YerelAyar"/>'dadır
/// (ayar.json): gelen oturumu denetleyen ajan (MacOturum) şifreyi oradan okur, Panel de aynısını
/// gösterir. Kalanı <see cref="ConfigDir"/> altındaki agent.json'da düz JSON olarak durur.
/// </summary>
public sealed class AgentConfig
{
    /// <summary>Ayar klasörü: YerelAyar.Klasor (RENTAZA_CONFIG_DIR ile değişir).</summary>
    public static string ConfigDir => YerelAyar.Klasor;

    private static string Yol => Path.Combine(ConfigDir, "agent.json");

    /// <summary>Paylaşılan yerel ayar; ajan (MacAjan) bununla kurulur.</summary>
    [JsonIgnore]
    public YerelAyar Ayar { get; private set; } = null!;

    /// <summary>Okunamayan ya da bozuk agent.json varsayılanlarla başlar.</summary>
    public static AgentConfig Load()
    {
        AgentConfig? c = null;
        try
        {
            if (File.Exists(Yol)) c = JsonSerializer.Deserialize<AgentConfig>(File.ReadAllText(Yol));
        }
        catch { }
        c ??= new AgentConfig();
        c.Ayar = YerelAyar.Yukle();
        return c;
    }

    public void Save()
    {
        Ayar.Kaydet();
        Directory.CreateDirectory(ConfigDir);
        File.WriteAllText(Yol, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    // ---------- YerelAyar'a gidenler (kendisi kaydeder; özellikler Save ile) ----------

    [JsonIgnore] public string DeviceId => Ayar.DeviceId;
    public string GetPassword() => Ayar.AccessPassword;
    public void RegeneratePassword() => Ayar.SifreYenile();
    [JsonIgnore] public bool HasPermanentPassword => Ayar.SabitSifreVar;
    public void SetPermanentPassword(string password) => Ayar.SabitSifreAyarla(password);

    [JsonIgnore] public IEnumerable<string> RecentRemoteIds => Ayar.RecentDeviceIds;
    [JsonIgnore] public IDictionary<string, string> RecentRemoteLabels => Ayar.RecentDeviceLabels;
    public void AddRecentRemoteId(string id, string label) => Ayar.GecmisEkle(id, label);
    public void RemoveRecentRemoteId(string id) => Ayar.GecmisCikar(id);

    public string? GetMemberToken() => Ayar.MemberToken;

    /// <summary>"Beni hatırla" kapalıysa token diske yazılmaz (önceki kayıt da silinir).</summary>
    public void SetMember(string email, string? name, string token, bool remember)
    {
        RememberMe = remember;
        Save();
        if (remember) Ayar.UyeYaz(email, name ?? "", token);
        else Ayar.UyeSil();
    }

    public void ClearMember() => Ayar.UyeSil();

    [JsonIgnore] public bool AutoStart { get => Ayar.AutoStart; set => Ayar.AutoStart = value; }
    [JsonIgnore] public bool MergeConnectionsInTabs { get => Ayar.MergeConnectionsInTabs; set => Ayar.MergeConnectionsInTabs = value; }
    [JsonIgnore] public bool DisableHardwareEncoding { get => Ayar.DisableHwEncode; set => Ayar.DisableHwEncode = value; }

    // ---------- agent.json ----------

    public string ServerUrl { get; set; } = KonsolMotor.VarsayilanSunucu;
    public bool AllowInsecureTls { get; set; }
    public bool RememberMe { get; set; }
    public string? Language { get; set; }
    /// <summary>Onaylanan kullanım koşulları sürümü; açılış TermsText.Surum ile karşılaştırır.</summary>
    public string? AcceptedTermsVersion { get; set; }

    public double? WinWidth { get; set; }
    public double? WinHeight { get; set; }
    public double? WinLeft { get; set; }
    public double? WinTop { get; set; }
    public bool WinMaximized { get; set; }

    public bool HideWallpaperOnConnect { get; set; }
    public bool RecordIncomingSessions { get; set; }
    /// <summary>0: hepsi saklanır.</summary>
    public int RecordingRetentionDays { get; set; } = 30;
    public bool GpuSafeMode { get; set; }
    public int UncleanShutdownCount { get; set; }
    public bool DesktopDuplicationBlack { get; set; }
    public bool UnattendedAllowed { get; set; }

    /// <summary>Cihaz ID → bağlanırken kullanılan şifre.</summary>
    [JsonInclude]
    private Dictionary<string, string> SavedConnPasswords { get; set; } = new();

    public string? GetSavedConnPassword(string deviceId) =>
        SavedConnPasswords.TryGetValue(deviceId, out var p) ? p : null;

    public void SetSavedConnPassword(string deviceId, string password)
    {
        SavedConnPasswords[deviceId] = password;
        Save();
    }

    public void RemoveSavedConnPassword(string deviceId)
    {
        if (SavedConnPasswords.Remove(deviceId)) Save();
    }

    public void SaveWindowPlacement(double left, double top, double width, double height, bool maximized)
    {
        (WinLeft, WinTop, WinWidth, WinHeight, WinMaximized) = (left, top, width, height, maximized);
        Save();
    }
}
