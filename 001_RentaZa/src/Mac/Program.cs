/*
 * Entry point of the Mac app, which picks one mode from the arguments in this order: package
 * self-test, update apply, headless agent, or the Avalonia desktop UI. The H.264 decoder factory
 * is installed before the agent and UI paths, so both of them use it.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using RentaZa.Client;
using RentaZa.Core.Protocol;
using RentaZa.Mac;
using SkiaSharp;

namespace RentaZa.Mac;

internal static class Program
{
    /// <summary>
    /// Returns the exit code: the self-test result, 0 after an update or an agent run, or the
    /// result of the Avalonia lifetime.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // Paket doğrulama (self-test) istendiyse yerel SkiaSharp testini çalıştır.
        if (PaketDogrulama.SelfTestIstendiMi(args))
            return PaketDogrulama.CalistirSelfTest("Mac",
                () => SkiaYerelTest());

        // Güncelleme: paketi uygula ve Avalonia başlatmadan çık.
        if (args.Length >= 3 && string.Equals(args[0], "--apply-update", StringComparison.OrdinalIgnoreCase))
        {
            // Expected form: --apply-update args[1] <pid> [--expect <code>]. Options are searched
            // from index 3, the last --expect wins, and an unparsable pid leaves 0.
            string? expectedCode = null;
            for (int i = 3; i < args.Length - 1; i++)
                if (string.Equals(args[i], "--expect", StringComparison.OrdinalIgnoreCase))
                    expectedCode = args[i + 1];
            _ = int.TryParse(args[2], out int pid);
            MacGuncelleme.Uygula(args[1], pid, expectedCode);
            return 0;
        }

        // Donanım H.264 çözücü fabrikası (VideoToolbox yoksa veya kapatıldıysa null).
        KonsolMotor.H264Ac = (w, h) => MacH264.Var && !App.Ayar.DisableHwEncode
            ? new MacH264.Cozucu(w, h) : null;

        // Arka plan ajanı modu: arayüz olmadan çalışır.
        if (args.Any(a => string.Equals(a, "--agent", StringComparison.OrdinalIgnoreCase)))
            return CalistirArkaPlanAjan();

        PaketDogrulama.OnizlemeOrtaminiHazirla(args, "Mac", !OperatingSystem.IsMacOS());

        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    /// <summary>
    /// Arka plan ajanı — süreç sonlanana veya Ctrl+C gelene kadar çalışır.
    /// </summary>
    static int CalistirArkaPlanAjan()
    {
        // The agent blocks on this event, which ProcessExit or Ctrl+C sets. Cancelling Ctrl+C
        // keeps the process running long enough to leave Wait and dispose ajan and desktop.
        using var bitir = new System.Threading.ManualResetEventSlim(false);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => bitir.Set();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; bitir.Set(); };
        var ayar = YerelAyar.Yukle();
        using var desktop = new MacMasaustu(null);
        // The session callback ignores its argument and opens a session on desktop.
        using var ajan = new MacAjan(ayar, _ => desktop.OturumAc(), "1.19.86");
        ajan.Baslat();
        bitir.Wait();
        return 0;
    }

    /// <summary>
    /// Draws a 64x64 circle, encodes it as PNG and JPEG, decodes the JPEG and checks its size, then
    /// returns both byte counts. Any failure throws.
    /// </summary>
    static string SkiaYerelTest()
    {
        using var bmp = new SKBitmap(64, 64, SKColorType.Bgra8888, SKAlphaType.Opaque);
        using (var c = new SKCanvas(bmp)) { c.Clear(new SKColor(15, 23, 42));
            using var p = new SKPaint { Color = new SKColor(56, 189, 248), IsAntialias = true }; c.DrawCircle(32, 32, 20, p); }
        using var img = SKImage.FromBitmap(bmp);
        using var png = img.Encode(SKEncodedImageFormat.Png, 95) ?? throw new InvalidOperationException("SkiaSharp PNG kodlama başarısız.");
        using var jpg = img.Encode(SKEncodedImageFormat.Jpeg, 85) ?? throw new InvalidOperationException("SkiaSharp JPEG kodlama başarısız.");
        using var cz = SKBitmap.Decode(jpg.ToArray()) ?? throw new InvalidOperationException("SkiaSharp JPEG çözme başarısız.");
        if (cz.Width != 64 || cz.Height != 64) throw new InvalidOperationException("SkiaSharp boyut doğrulaması başarısız.");
        return $"SkiaOK({png.Size}B/{jpg.Size}B)";
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
