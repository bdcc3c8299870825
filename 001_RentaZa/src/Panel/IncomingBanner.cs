using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace RentaZa.Panel
{
    /// <summary>Bu bilgisayara bağlanan biri varken ekranın üstünde ortalanmış kısa bir şerit gösterir.
    /// Bağlantı sürerken şerit kırmızıdır ve bağlanan adlarla süreyi gösterir. Bağlantı bitince kısa bir
    /// süre yeşil görünür.</summary>
    public partial class IncomingBanner : Window
    {
        private static readonly Brush RedBg = new SolidColorBrush(Color.FromRgb(220, 38, 38));
        private static readonly Brush GreenBg = new SolidColorBrush(Color.FromRgb(22, 163, 74));

        /// <summary>
        /// The interval is reset on every use: SetNames sets 4 s for the red strip and ShowEnded
        /// sets 5 s for the green one.
        /// </summary>
        private readonly DispatcherTimer _hideTimer = new() { Interval = TimeSpan.FromSeconds(4) };
        private readonly DispatcherTimer _sureTimer = new() { Interval = TimeSpan.FromSeconds(1) };
        private DateTime? _baglantiBaslangici;
        private IReadOnlyList<string> _aktifAdlar = Array.Empty<string>();

        public IncomingBanner()
        {
            InitializeComponent();
            FlowDirection = Loc.Flow;
            Loaded += (_, _) => Reposition();
            SizeChanged += (_, _) => Reposition();
            // Stopping inside Tick makes the timer fire only once per Start. After Hide, the next
            // duration tick sees the window invisible and stops that timer too.
            _hideTimer.Tick += (_, _) => { _hideTimer.Stop(); Hide(); };
        }

        private void Reposition()
        {
            var wa = SystemParameters.WorkArea;
            // Centers on ActualWidth, which is only final after layout, so this also runs on
            // Loaded and SizeChanged. Example: a work area 1920 wide and a strip 400 wide give
            // Left = 760.
            Left = wa.Left + (wa.Width - ActualWidth) / 2;
            // Çalışma alanının üst kenarına yapışmasın diye küçük bir boşluk.
            Top = wa.Top + 8;
        }

        public void SetNames(IReadOnlyList<string> names)
        {
            // Süre ilk bağlantıdan itibaren sayılır; yeni biri katılınca sayaç sıfırlanmaz.
            _baglantiBaslangici ??= DateTime.UtcNow;
            _aktifAdlar = names;

            rootBorder.Background = RedBg;
            lblIcon.Text = "🔴";
            btnKes.Visibility = Visibility.Visible;
            lblTitle.Text = Loc.T("Incoming_Title");
            AltMetniTazele();
            Reposition();
            _hideTimer.Stop();
            // ShowEnded sets 5 s for the green strip; the red one hides after 4 s again.
            _hideTimer.Interval = TimeSpan.FromSeconds(4);
            _hideTimer.Start();

            // Removing the handler first keeps repeated SetNames calls from attaching OnSureTick
            // more than once, which would refresh the text several times per tick.
            _sureTimer.Tick -= OnSureTick;
            _sureTimer.Tick += OnSureTick;
            _sureTimer.Start();
        }

        private void OnSureTick(object? s, EventArgs e)
        {
            // The duration text only updates while the strip is shown. Once it is hidden, the
            // counter stops until SetNames starts it again.
            if (!IsVisible)
            {
                _sureTimer.Stop();
                return;
            }
            AltMetniTazele();
            Reposition();
        }

        private void AltMetniTazele()
        {
            var names = new List<string>();
            // Blank names are dropped, and duplicates are compared ignoring case, keeping the
            // first spelling. Example: "Ali", "ali", " " show as "Ali".
            var gorulen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var n in _aktifAdlar)
                if (!string.IsNullOrWhiteSpace(n) && gorulen.Add(n)) names.Add(n);

            var ad = string.Join(", ", names);
            // The count suffix appears only when there are at least two distinct names.
            if (names.Count > 1) ad += "  ·  " + Loc.T("Incoming_Count", names.Count);
            lblSub.Text = _baglantiBaslangici is { } t
                ? Loc.T("Incoming_ViewingFor", ad, RemoteWindow.SureBiciminde(DateTime.UtcNow - t))
                : Loc.T("Incoming_Viewing", ad);
        }

        /// <summary>Bağlantı bittiğinde şeridi kısa bir süre yeşil olarak, bağlantının ne kadar sürdüğüyle
        /// birlikte gösterir.</summary>
        public void ShowEnded(IReadOnlyList<string> names)
        {
            rootBorder.Background = GreenBg;
            lblIcon.Text = "✅";
            btnKes.Visibility = Visibility.Collapsed;
            lblTitle.Text = Loc.T("IncomingEnded_Title");
            var nameLine = names.Count > 0
                ? Loc.T("IncomingEnded_Sub", string.Join(", ", names))
                : Loc.T("IncomingEnded_SubGeneric");
            lblSub.Text = _baglantiBaslangici is { } t
                ? $"{nameLine}  ·  {Loc.T("IncomingEnded_Lasted", RemoteWindow.SureBiciminde(DateTime.UtcNow - t))}"
                : nameLine;
            // Clearing the start time comes after the elapsed text is built, so the next SetNames
            // starts a fresh duration.
            _sureTimer.Stop();
            _baglantiBaslangici = null;
            _aktifAdlar = Array.Empty<string>();

            if (!IsVisible) Show();
            Reposition();
            _hideTimer.Stop();
            _hideTimer.Interval = TimeSpan.FromSeconds(5);
            _hideTimer.Start();
        }

        private void OnMessage(object sender, RoutedEventArgs e)
        {
            // Restarting gives the strip a full interval again after the message button is used.
            _hideTimer.Stop();
            _hideTimer.Start();
            try { App.Agent?.SohbetiAc(); } catch { }
        }

        private async void OnDisconnect(object sender, RoutedEventArgs e)
        {
            btnKes.IsEnabled = false;
            try
            {
                if (App.Agent != null) await App.Agent.TumOturumlariKapatAsync();
            }
            catch { }
            // Disabled only while the sessions close, so a later incoming session can be cut too.
            btnKes.IsEnabled = true;
        }
    }
}
