// Stand-in for the real RentaZa servers (membership, billing, licence, support, updates and hub), for
// runs and tests on this machine only: in memory, HTTPS on 127.0.0.1 with a self-signed *.example
// certificate. Start: --port 8443 --cert /tmp/rentaza-stub.pem [--updates DIR]
using RentaZaSunucu;

int port = 8443;
string sertifika = Path.Combine(Path.GetTempPath(), "rentaza-stub.pem");
string? guncelleme = null;
for (int i = 0; i + 1 < args.Length; i += 2)
    switch (args[i])
    {
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--cert": sertifika = Path.GetFullPath(args[i + 1]); break;
        case "--updates": guncelleme = args[i + 1]; break;
        default: Console.Error.WriteLine("Kullanım: --port N --cert PEM [--updates DIZIN]"); return 2;
    }

var app = Sunucu.Olustur(port, sertifika, guncelleme);
await app.StartAsync();
var adres = new Uri(app.Urls.First());
Console.WriteLine($"RENTAZA_SUNUCU=127.0.0.1:{adres.Port}");
Console.WriteLine($"SSL_CERT_FILE={sertifika}");
await app.WaitForShutdownAsync();
return 0;
