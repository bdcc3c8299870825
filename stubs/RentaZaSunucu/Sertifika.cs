// Stand-in for the real servers: makes the self-signed TLS certificate the stand-in serves for
// every *.example host name, in place of the real servers' public certificates.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace RentaZaSunucu;

public static class Sertifika
{
    /// <summary>
    /// OpenSSL lets "*.example" stand only for names under a two-label domain, so the host names
    /// the clients call are listed one by one as well.
    /// </summary>
    static readonly string[] Adlar =
        ["*.example", "server.example", "membership.example", "rentaza.example", "support-api.example", "updates.example", "hub.example"];

    /// <summary>
    /// One certificate per process, so several stand-ins hosted by one test process share the one a
    /// client process trusted first.
    /// </summary>
    static X509Certificate2? _sertifika;
    static readonly object Kilit = new();

    /// <summary>
    /// Gives the certificate and writes it as PEM to <paramref name="pemYolu"/> (the file to trust
    /// through SSL_CERT_FILE), its key to pemYolu + ".key". A still valid pair already at that path
    /// is reused, so test processes started together trust the same certificate.
    /// </summary>
    public static X509Certificate2 Hazirla(string pemYolu)
    {
        lock (Kilit)
        {
            _sertifika ??= Oku(pemYolu) ?? Uret();
            Yaz(pemYolu, _sertifika.ExportCertificatePem());
            Yaz(pemYolu + ".key", _sertifika.GetECDsaPrivateKey()!.ExportPkcs8PrivateKeyPem());
            return _sertifika;
        }
    }

    static X509Certificate2? Oku(string pemYolu)
    {
        try
        {
            var s = X509Certificate2.CreateFromPemFile(pemYolu, pemYolu + ".key");
            if (s.NotAfter > DateTime.Now.AddDays(1) && s.Subject == "CN=*.example")
                return X509CertificateLoader.LoadPkcs12(s.Export(X509ContentType.Pkcs12), null);
        }
        catch (Exception e) when (e is IOException or CryptographicException or UnauthorizedAccessException) { }
        return null;
    }

    static X509Certificate2 Uret()
    {
        using var anahtar = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var istek = new CertificateRequest("CN=*.example", anahtar, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        foreach (var ad in Adlar) san.AddDnsName(ad);
        istek.CertificateExtensions.Add(san.Build());
        istek.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        istek.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        istek.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var s = istek.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        // Kestrel on Linux needs the key in an exportable, reloaded form.
        return X509CertificateLoader.LoadPkcs12(s.Export(X509ContentType.Pkcs12), null);
    }

    /// <summary>Written beside and moved in, so a reader never sees half a file.</summary>
    static void Yaz(string yol, string metin)
    {
        if (File.Exists(yol) && File.ReadAllText(yol) == metin) return;
        var dizin = Path.GetDirectoryName(Path.GetFullPath(yol))!;
        Directory.CreateDirectory(dizin);
        var gecici = Path.Combine(dizin, Path.GetFileName(yol) + "." + Environment.ProcessId + ".tmp");
        File.WriteAllText(gecici, metin);
        File.Move(gecici, yol, true);
    }
}
