using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using RentaZa.Client;
using Xunit;
using RentaZa.Tests.Ortak;
using static RentaZa.Tests.Ortak.TestOrtami;

// The tests share RENTAZA_CONFIG_DIR (the self-test moves it) and the agent's LAN port.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RentaZa.Mac.Tests;

/// <summary>Starting the app, finding the controls of the code-built windows, waiting.</summary>
static class Arac
{
    public const string Sifre = "gizli-123";
    /// <summary>The run's folder that TestAppBuilder gave the app (the stand-in's certificate is there).</summary>
    static readonly string Kok = Environment.GetEnvironmentVariable("RENTAZA_CONFIG_DIR")!;
    /// <summary>
    /// Starts the app as Program does on Linux, with a fresh settings folder: App loads the
    /// settings again. Disposing closes the windows, dialogs first, before the test ends: xunit
    /// waits for the app's async void handlers, and one awaiting an open dialog never ends.
    /// </summary>
    public static IDisposable Baslat()
    {
        // Inside the run's own folder: late handlers of a closed window may still save there.
        var klasor = Path.Combine(Kok, Guid.NewGuid().ToString("N")[..8]);
        Environment.SetEnvironmentVariable("RENTAZA_CONFIG_DIR", klasor);
        Application.Current!.OnFrameworkInitializationCompleted();
        return new Kapatici();
    }

    sealed class Kapatici : IDisposable
    {
        public void Dispose()
        {
            foreach (var w in Acik.AsEnumerable().Reverse().ToList()) w.Close();
            Dispatcher.UIThread.RunJobs();
        }
    }

    /// <summary>The default start: the main window with the saved member.</summary>
    public static AnaPencere AnaAc()
    {
        var ana = new AnaPencere(App.Ayar.MemberEmail, App.Ayar.MemberName, App.Ayar.MemberToken);
        ana.Show();
        return ana;
    }

    /// <summary>Registers a verified account on the stand-in and saves it as this Mac's member.</summary>
    public static string UyeOl(string email, bool kaydet = true)
    {
        var r = Calistir(() => App.Uye.RegisterAsync(new() { Email = email, Ad = "Ayşe", Soyad = "Yılmaz", Password = Sifre }));
        Assert.True(r.Ok, r.Error);
        Assert.True(Calistir(() => App.Uye.VerifyEmailAsync(r.Token!, TestAppBuilder.Depo.Uyeler[email].DogrulamaKodu!)).ok);
        if (kaydet) App.Ayar.UyeYaz(email, "Ayşe Yılmaz", r.Token!);
        return r.Token!;
    }


    public static T Bekle<T>(TaskCompletionSource<T> tcs)
    {
        TestOrtami.Bekle(() => tcs.Task.IsCompleted);
        return tcs.Task.Result;
    }

    public static T PencereyiBekle<T>(Func<T, bool>? kosul = null) where T : Window
    {
        T? w = null;
        TestOrtami.Bekle(() => (w = Acik.OfType<T>().LastOrDefault(x => kosul?.Invoke(x) ?? true)) != null);
        return w!;
    }

    public static Window PencereyiBekle(string baslik) => PencereyiBekle<Window>(w => w.Title == baslik);

    public static IEnumerable<T> Alt<T>(ILogical kok) => kok.GetLogicalDescendants().OfType<T>();
    public static Button Dugme(ILogical kok, string icerik) => Alt<Button>(kok).First(b => b.Content as string == icerik);
    public static TextBox Kutu(ILogical kok, string filigran) => Alt<TextBox>(kok).First(t => t.Watermark == filigran);
    public static CheckBox Kutucuk(ILogical kok, string icerik) => Alt<CheckBox>(kok).First(b => b.Content as string == icerik);
    public static bool MetinVar(ILogical kok, string metin) => Alt<TextBlock>(kok).Any(t => t.Text == metin);

    public static void Tikla(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    public static void Tikla(Window w, string ad) => Tikla(w.FindControl<Button>(ad)!);
    public static string Metin(Window w, string ad) => w.FindControl<TextBlock>(ad)!.Text ?? "";
    public static void Yaz(Window w, string ad, string metin) => w.FindControl<TextBox>(ad)!.Text = metin;

    /// <summary>A mouse click in the middle of a control that reacts to PointerPressed.</summary>
    public static void Bas(Window w, Control c)
    {
        var p = c.TranslatePoint(new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), w)!.Value;
        w.MouseDown(p, MouseButton.Left);
        w.MouseUp(p, MouseButton.Left);
    }
}
