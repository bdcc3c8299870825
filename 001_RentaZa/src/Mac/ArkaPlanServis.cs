using System;
using System.Diagnostics;
using System.IO;
using System.Security;

namespace RentaZa.Mac;

/// <summary>
/// launchd ile arka plan: ajan servisi (LaunchAgent, "RentaZa --agent", her zaman açık) ve
/// oturum açılışında konsolun kendisi. macOS dışında desteklenmez.
/// </summary>
public static class ArkaPlanServis
{
    private const string ServisEtiketi = "com.rentaza.agent";
    private const string UygulamaEtiketi = "com.rentaza.app";
    private const string Desteklenmiyor = "macOS dışında desteklenmiyor.";

    private static string LaunchAgents =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "LaunchAgents");
    private static string ServisPlist => Path.Combine(LaunchAgents, ServisEtiketi + ".plist");
    private static string UygulamaPlist => Path.Combine(LaunchAgents, UygulamaEtiketi + ".plist");
    private static string Alan => "gui/" + Calistir("/usr/bin/id", "-u").Cikti.Trim();

    /// <summary>Açılışta konsolu başlatan LaunchAgent'ı yazar ya da siler.</summary>
    public static void OtomatikBaslatAyarla(bool acik)
    {
        if (!OperatingSystem.IsMacOS()) return;
        try
        {
            if (acik) PlistYaz(UygulamaPlist, UygulamaEtiketi, null, false);
            else File.Delete(UygulamaPlist);
        }
        catch { }
    }

    public static (bool ok, string msg) ServisKur()
    {
        if (!OperatingSystem.IsMacOS()) return (false, Desteklenmiyor);
        try
        {
            // A previous copy is unloaded first so launchd picks up the new program path.
            Calistir("/bin/launchctl", "bootout", Alan + "/" + ServisEtiketi);
            PlistYaz(ServisPlist, ServisEtiketi, "--agent", true);
            var (kod, cikti) = Calistir("/bin/launchctl", "bootstrap", Alan, ServisPlist);
            if (kod != 0) return (false, "Servis yüklenemedi: " + cikti.Trim());
            Calistir("/bin/launchctl", "kickstart", "-k", Alan + "/" + ServisEtiketi);
            return (true, "Servis kuruldu ve başlatıldı.");
        }
        catch (Exception ex) { return (false, "Servis kurulamadı: " + ex.Message); }
    }

    public static (bool ok, string msg) ServisKaldir()
    {
        if (!OperatingSystem.IsMacOS()) return (false, Desteklenmiyor);
        try
        {
            Calistir("/bin/launchctl", "bootout", Alan + "/" + ServisEtiketi);
            File.Delete(ServisPlist);
            return (true, "Servis kaldırıldı.");
        }
        catch (Exception ex) { return (false, "Servis kaldırılamadı: " + ex.Message); }
    }

    public static (bool kurulu, bool calisiyor, string metin) DurumSorgula()
    {
        if (!OperatingSystem.IsMacOS()) return (false, false, Desteklenmiyor);
        try
        {
            bool kurulu = File.Exists(ServisPlist);
            var (kod, cikti) = Calistir("/bin/launchctl", "print", Alan + "/" + ServisEtiketi);
            bool calisiyor = kod == 0 && cikti.Contains("state = running", StringComparison.Ordinal);
            return (kurulu, calisiyor,
                !kurulu ? "Servis kurulu değil." : calisiyor ? "Servis kurulu ve çalışıyor." : "Servis kurulu, çalışmıyor.");
        }
        catch (Exception ex) { return (false, false, "Servis durumu okunamadı: " + ex.Message); }
    }

    private static void PlistYaz(string yol, string etiket, string? arguman, bool hepAcik)
    {
        var program = Environment.ProcessPath ?? throw new InvalidOperationException("Program yolu bulunamadı.");
        string Dize(string s) => "<string>" + SecurityElement.Escape(s) + "</string>";
        Directory.CreateDirectory(LaunchAgents);
        File.WriteAllText(yol,
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
            "<!DOCTYPE plist PUBLIC \"-//Apple//DTD PLIST 1.0//EN\" \"http://www.apple.com/DTDs/PropertyList-1.0.dtd\">\n" +
            "<plist version=\"1.0\"><dict>\n" +
            "<key>Label</key>" + Dize(etiket) + "\n" +
            "<key>ProgramArguments</key><array>" + Dize(program) + (arguman != null ? Dize(arguman) : "") + "</array>\n" +
            "<key>RunAtLoad</key><true/>\n" +
            (hepAcik ? "<key>KeepAlive</key><true/>\n" : "") +
            "</dict></plist>\n");
    }

    private static (int Kod, string Cikti) Calistir(string dosya, params string[] argumanlar)
    {
        var bilgi = new ProcessStartInfo(dosya) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in argumanlar) bilgi.ArgumentList.Add(a);
        using var p = Process.Start(bilgi)!;
        var cikti = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, cikti);
    }
}
