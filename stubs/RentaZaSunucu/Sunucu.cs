// Stand-in for the real RentaZa servers: builds the one ASP.NET Core app that answers for every
// *.example host (membership, billing, licence, support, updates, hub) on 127.0.0.1 over HTTPS.
using System.Net;
using Microsoft.Extensions.FileProviders;

namespace RentaZaSunucu;

public static class Sunucu
{
    /// <summary>
    /// Builds the stand-in for https://127.0.0.1:<paramref name="port"/> (0 picks a free port; read
    /// it from app.Urls after StartAsync). The certificate is written to
    /// <paramref name="sertifikaPem"/>; files under <paramref name="guncellemeDizini"/> are served
    /// at /Indir/RentaZa/. The store is app.Services.GetRequiredService&lt;Depo&gt;().
    /// </summary>
    public static WebApplication Olustur(int port, string sertifikaPem, string? guncellemeDizini)
    {
        var sertifika = Sertifika.Hazirla(sertifikaPem);
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(sertifika)));
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.AddSingleton<Depo>();
        var app = builder.Build();

        if (guncellemeDizini != null)
            // The file provider keeps requests inside the folder; anything missing is a 404.
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(Path.GetFullPath(guncellemeDizini)),
                RequestPath = "/Indir/RentaZa",
                ServeUnknownFileTypes = true,
            });
        app.UyelikUclariniEkle();
        app.LisansUclariniEkle();
        app.DestekUclariniEkle();
        Hub.Ekle(app);
        return app;
    }
}
