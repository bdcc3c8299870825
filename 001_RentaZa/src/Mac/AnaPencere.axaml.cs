/*
 * Builds the main window's whole control tree in C# code rather than from markup.
 * InitializeComponent sets the window size, places a fixed-width left panel and a stretching right
 * panel side by side, and then registers names. Each builder method returns a detached subtree.
 * While building it, the builder assigns the controls that other code will need to private fields,
 * inside the object initializers. Many of those controls start hidden, empty or without handlers;
 * nothing here fills them or wires events. AdlariKaydet must run last: it reads every field and
 * registers each control under its Name in a NameScope on the window, so the controls can be found
 * by name. Renk and Ikon are the shared helpers that turn color strings into brushes and path
 * markup into fresh Path shapes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace RentaZa.Mac
{
    public partial class AnaPencere : Window
    {
        /// <summary>
        /// Path markup strings that Ikon parses with Geometry.Parse each time an icon is built.
        /// Because they are constants, a malformed string would only fail when Ikon runs during
        /// InitializeComponent, not when the class loads. KisiIkonu feeds two separate Paths: the
        /// member-card avatar and the empty-state sign-in button.
        /// </summary>
        private const string KisiIkonu = "M12 12c2.7 0 5-2.3 5-5s-2.3-5-5-5-5 2.3-5 5 2.3 5 5 5zm0 2c-3.3 0-10 1.7-10 5v2h20v-2c0-3.3-6.7-5-10-5z";
        /// <summary>
        /// Parsed twice in BuBilgisayarKartiKur, once for each copy button, since each button needs
        /// its own Path instance.
        /// </summary>
        private const string KopyalaIkonu = "M16 1H4C2.9 1 2 1.9 2 3v12h2V3h12V1zm3 4H8C6.9 5 6 5.9 6 7v14c0 1.1.9 2 2 2h11c1.1 0 2-.9 2-2V7c0-1.1-.9-2-2-2zm0 16H8V7h11v14z";
        /// <summary>
        /// KalkanIkonu and AnahtarIkonu are drawn at 13 px in the footer built by AltBolumKur, and
        /// KilitIkonu at 11 px in the same footer.
        /// </summary>
        private const string KalkanIkonu = "M12 1L3 5v6c0 5.5 3.8 10.7 9 12 5.2-1.3 9-6.5 9-12V5l-9-4zm-2 16l-4-4 1.4-1.4 2.6 2.6 6.6-6.6L18 9l-8 8z";
        private const string AnahtarIkonu = "M22.7 19l-9.1-9.1c.9-2.3.4-5-1.5-6.9-2-2-5-2.4-7.4-1.3L9 6 6 9 1.6 4.7C.4 7.1.9 10.1 2.9 12.1c1.9 1.9 4.6 2.4 6.9 1.5l9.1 9.1c.4.4 1 .4 1.4 0l2.3-2.3c.5-.4.5-1.1.1-1.4z";
        private const string KilitIkonu = "M18 8h-1V6c0-2.8-2.2-5-5-5S7 3.2 7 6v2H6c-1.1 0-2 .9-2 2v10c0 1.1.9 2 2 2h12c1.1 0 2-.9 2-2V10c0-1.1-.9-2-2-2zm-6 9c-1.1 0-2-.9-2-2s.9-2 2-2 2 .9 2 2-.9 2-2 2zm3.1-9H8.9V6c0-1.7 1.4-3.1 3.1-3.1 1.7 0 3.1 1.4 3.1 3.1v2z";
        /// <summary>
        /// EkranIkonu and KlasorIkonu are used only in SagPanelKur, at 26 and 22 px, inside the two
        /// placeholder panels that share row 3.
        /// </summary>
        private const string EkranIkonu = "M20 3H4c-1.1 0-2 .9-2 2v11c0 1.1.9 2 2 2h6v2H7v2h10v-2h-3v-2h6c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zm0 13H4V5h16v11z";
        private const string KlasorIkonu = "M10 4H4c-1.1 0-2 .9-2 2v12c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V8c0-1.1-.9-2-2-2h-8l-2-2z";

        /// <summary>
        /// One FontFamily instance is shared by lblBuId, lblBuSifre, txtKimlik and txtSifre, so all
        /// four render in the same face. Sharing is fine because a FontFamily is a plain value
        /// object, not a control that needs a single parent.
        /// </summary>
        private static readonly FontFamily Monospace = new FontFamily("monospace");

        /// <summary>
        /// Each field is assigned once during InitializeComponent, by an assignment expression
        /// inside a builder's object initializer. The null! only silences the nullable warning, so
        /// reading a field before InitializeComponent has run yields null. Every field's Name
        /// string equals the field's own name, and AdlariKaydet registers all 35 under those names.
        /// </summary>
        private TextBlock lblSurumAlt = null!;
        private Button btnGuncelle = null!;
        private Button btnMenu = null!;
        /// <summary>
        /// Shares a 34 by 34 grid cell with btnMenu and is added after it, so it paints on top of
        /// the button. It starts hidden, and its -2 right and top margins push it 2 px beyond the
        /// button's top-right corner.
        /// </summary>
        private Border bdrMenuRozet = null!;
        /// <summary>
        /// A Border, not a Button, so it raises no Click event. The hand cursor is the only click
        /// cue set on it, and this file attaches no pointer handlers.
        /// </summary>
        private Border bdrUyeKart = null!;
        private TextBlock lblBaslik = null!;
        private TextBlock lblAlt = null!;
        /// <summary>
        /// dotUye, dotAjan and bdrMenuRozet are small Borders made round by a corner radius of at
        /// least half their size: 9 px with radius 5, 8 px with radius 4, and 9 px with radius 5.
        /// </summary>
        private Border dotUye = null!;
        private Border dotAjan = null!;
        private TextBlock lblAjan = null!;
        /// <summary>
        /// lblBuId and lblBuSifre get no Text when they are built, so both show nothing until some
        /// code assigns a value through the field or by name.
        /// </summary>
        private TextBlock lblBuId = null!;
        private Button btnIdKopyala = null!;
        private TextBlock lblBuSifre = null!;
        private Button btnSifreKopyala = null!;
        private Button btnSifre = null!;
        /// <summary>
        /// A hint strip under the password row with a hand cursor and a tooltip. Its child
        /// lblSabitSifreIpucu trims with an ellipsis, so in the narrow left column long text is cut
        /// rather than wrapped.
        /// </summary>
        private Border bdrSabitSifreIpucu = null!;
        private TextBlock lblSabitSifreIpucu = null!;
        /// <summary>
        /// Starts hidden. A hidden control takes no layout space, so the connect card's StackPanel
        /// leaves no gap for it until it is shown.
        /// </summary>
        private TextBlock lblDurum = null!;
        private TextBox txtKimlik = null!;
        /// <summary>
        /// PasswordChar only changes how the characters are drawn; Text still holds exactly what
        /// was typed.
        /// </summary>
        private TextBox txtSifre = null!;
        private Button btnBaglan = null!;
        private TextBlock lblLisans = null!;
        private Button btnTalep = null!;
        private Button btnCikis = null!;
        private TextBlock lblCihazOzet = null!;
        private TextBlock lblHat = null!;
        private CheckBox chkSekme = null!;
        /// <summary>
        /// Starts hidden and sits in the right header's Auto column; showing it widens that column
        /// and narrows the title column.
        /// </summary>
        private Button btnListeYenile = null!;
        /// <summary>
        /// Starts hidden and is alone in an Auto row, so while hidden that row, including its 12 px
        /// bottom margin, collapses to zero height.
        /// </summary>
        private TextBox txtAra = null!;
        private Border bdrUyeIpucuBanner = null!;
        private Button btnBannerGiris = null!;
        /// <summary>
        /// bdrGirisBosDurum, bdrListeBosDurum and lstCihaz all sit in row 3 of the right panel, and
        /// only bdrGirisBosDurum starts visible. Code that toggles them should keep one visible at
        /// a time, because visible siblings in the same cell overlap and later children paint over
        /// earlier ones.
        /// </summary>
        private Border bdrGirisBosDurum = null!;
        private Button btnBosGiris = null!;
        private Border bdrListeBosDurum = null!;
        /// <summary>
        /// Its rows come from the ItemTemplate set in SagPanelKur, which matches only items of type
        /// CihazSatir.
        /// </summary>
        private ListBox lstCihaz = null!;

        /// <summary>
        /// Parses a color string with Color.Parse and wraps the result in an immutable brush. A new
        /// brush object is created on every call, even for strings repeated across many controls. A
        /// string that Color.Parse rejects throws, and doing so inside a builder aborts
        /// InitializeComponent partway: the remaining fields stay null and AdlariKaydet never runs.
        /// </summary>
        private static IBrush Renk(string hex) => new ImmutableSolidColorBrush(Color.Parse(hex));

        /// <summary>
        /// Returns a new square Path with side boy, filled with dolgu. Stretch.Uniform scales the
        /// parsed geometry to fit that square, so the coordinate size inside the markup does not
        /// matter. A new Path is built on every call because an Avalonia control can have only one
        /// parent, and one Path placed in two containers would fail when the second container adds
        /// it. Callers set any alignment on the returned Path before they insert it.
        /// </summary>
        private static Path Ikon(double boy, IBrush dolgu, string veri) => new Path
        {
            Width = boy,
            Height = boy,
            Stretch = Stretch.Uniform,
            Fill = dolgu,
            Data = Geometry.Parse(veri)
        };

        /// <summary>
        /// The order is fixed: window settings, then content, then names. AdlariKaydet reads fields
        /// that only the builder calls assign, so running it earlier would hit null entries and
        /// throw. The root grid has a 316 px column and a star column. At the default 960 px width
        /// the right panel gets 644 px, and at the 760 px minimum it still gets 444 px. The left
        /// grid is wrapped in a Border that sets column 0 and draws a 1 px right edge, while
        /// SagPanelKur's grid sets column 1 on itself.
        /// </summary>
        private void InitializeComponent()
        {
            Title = "RentaZa — Uzaktan Erişim";
            Width = 960;
            Height = 600;
            MinWidth = 760;
            MinHeight = 520;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = Renk("#070B12");

            Content = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("316,*"),
                Children =
                {
                    new Border
                    {
                        [Grid.ColumnProperty] = 0,
                        Background = Renk("#0D1422"),
                        BorderBrush = Renk("#1E293B"),
                        BorderThickness = new Thickness(0, 0, 1, 0),
                        Child = SolPanelKur()
                    },
                    SagPanelKur()
                }
            };

            AdlariKaydet();
        }

        /// <summary>
        /// Builds the left column as four stacked rows: header, member card, a scrolling middle and
        /// the footer. Only the middle row is star-sized, so when the window is short the two cards
        /// scroll while the header, member card and footer keep their full height. Each part sets
        /// its own Grid.RowProperty, so the order of the Children list does not decide placement.
        /// </summary>
        private Grid SolPanelKur()
        {
            // The header has three columns: a fixed badge, a stretching title block whose margins
            // keep it clear of its neighbors, and a right-hand group with the hidden btnGuncelle
            // and the menu button with its overlaid badge. When btnGuncelle becomes visible, the
            // extra width comes out of the star column, not out of the fixed 316 px panel.
            var ustBaslik = new Grid
            {
                [Grid.RowProperty] = 0,
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Children =
                {
                    new Border
                    {
                        // A 36 px square with corner radius 9, a quarter of its side, so it draws
                        // as a rounded square rather than a circle, which would need radius 18.
                        [Grid.ColumnProperty] = 0,
                        Width = 36,
                        Height = 36,
                        CornerRadius = new CornerRadius(9),
                        Background = Renk("#2563EB"),
                        Child = new TextBlock
                        {
                            Text = "M",
                            Foreground = Brushes.White,
                            FontSize = 18,
                            FontWeight = FontWeight.Bold,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center
                        }
                    },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 1,
                        Margin = new Thickness(10, 0, 6, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            new TextBlock
                            {
                                // This title stays anonymous and no code can reach it after
                                // creation, unlike lblSurumAlt below it, which is captured in a
                                // field and registered by name.
                                Text = "RentaZa",
                                Foreground = Renk("#F8FAFC"),
                                FontSize = 17,
                                FontWeight = FontWeight.Bold
                            },
                            (lblSurumAlt = new TextBlock
                            {
                                Name = "lblSurumAlt",
                                Text = "macOS Masaüstü Konsolu",
                                Foreground = Renk("#8B9BB4"),
                                FontSize = 11
                            })
                        }
                    },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 2,
                        Orientation = Orientation.Horizontal,
                        Spacing = 6,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            (btnGuncelle = new Button
                            {
                                Name = "btnGuncelle",
                                [ToolTip.TipProperty] = "Yeni sürümü indir ve uygula",
                                Content = "↻ Güncelle",
                                Height = 30,
                                Padding = new Thickness(8, 0, 8, 0),
                                IsVisible = false,
                                Background = Renk("#132A1F"),
                                BorderBrush = Renk("#10B981"),
                                BorderThickness = new Thickness(1),
                                Foreground = Renk("#6EE7B7"),
                                FontSize = 11,
                                FontWeight = FontWeight.SemiBold,
                                VerticalAlignment = VerticalAlignment.Center
                            }),
                            new Grid
                            {
                                Width = 34,
                                Height = 34,
                                VerticalAlignment = VerticalAlignment.Center,
                                Children =
                                {
                                    (btnMenu = new Button
                                    {
                                        Name = "btnMenu",
                                        [ToolTip.TipProperty] = "Ayarlar, Sabit Şifre ve Servis Menüsü",
                                        Content = "☰",
                                        Width = 34,
                                        Height = 34,
                                        Padding = new Thickness(0),
                                        HorizontalContentAlignment = HorizontalAlignment.Center,
                                        VerticalContentAlignment = VerticalAlignment.Center,
                                        Background = Renk("#162238"),
                                        BorderBrush = Renk("#2C4062"),
                                        BorderThickness = new Thickness(1),
                                        Foreground = Renk("#F8FAFC"),
                                        FontSize = 15,
                                        FontWeight = FontWeight.Bold
                                    }),
                                    (bdrMenuRozet = new Border
                                    {
                                        Name = "bdrMenuRozet",
                                        IsVisible = false,
                                        Width = 9,
                                        Height = 9,
                                        CornerRadius = new CornerRadius(5),
                                        Background = Renk("#EF4444"),
                                        HorizontalAlignment = HorizontalAlignment.Right,
                                        VerticalAlignment = VerticalAlignment.Top,
                                        Margin = new Thickness(0, -2, -2, 0)
                                    })
                                }
                            }
                        }
                    }
                }
            };

            // Built before bdrUyeKart so it can be centered in the 28 px round avatar. At 14 px
            // the icon leaves 7 px of space on each side.
            var uyeIkonu = Ikon(14, Brushes.White, KisiIkonu);
            uyeIkonu.HorizontalAlignment = HorizontalAlignment.Center;
            uyeIkonu.VerticalAlignment = VerticalAlignment.Center;

            // Assigned directly to the field because the returned grid lists it as a child later.
            // It goes in row 1, and its 14 px top margin separates it from the header. Inside, the
            // three columns hold the avatar, the two text lines and the status dot. The text sits
            // in the star column and trims with ellipses, so long text is cut instead of pushing
            // the dot out of the card.
            bdrUyeKart = new Border
            {
                Name = "bdrUyeKart",
                [Grid.RowProperty] = 1,
                Background = Renk("#1A263B"),
                BorderBrush = Renk("#2A3B56"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 9, 12, 9),
                Margin = new Thickness(0, 14, 0, 0),
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                    Children =
                    {
                        new Border
                        {
                            // 28 px with radius 14 is exactly half the size, so the avatar is a
                            // full circle.
                            [Grid.ColumnProperty] = 0,
                            Width = 28,
                            Height = 28,
                            CornerRadius = new CornerRadius(14),
                            Background = Renk("#2563EB"),
                            Child = uyeIkonu
                        },
                        new StackPanel
                        {
                            [Grid.ColumnProperty] = 1,
                            Margin = new Thickness(10, 0, 8, 0),
                            VerticalAlignment = VerticalAlignment.Center,
                            Children =
                            {
                                (lblBaslik = new TextBlock
                                {
                                    Name = "lblBaslik",
                                    Text = "Üye Girişi Yap",
                                    Foreground = Renk("#F8FAFC"),
                                    FontWeight = FontWeight.SemiBold,
                                    FontSize = 13,
                                    TextTrimming = TextTrimming.CharacterEllipsis
                                }),
                                (lblAlt = new TextBlock
                                {
                                    Name = "lblAlt",
                                    Text = "Hesap bağlı değil · Tıklayın",
                                    Foreground = Renk("#94A3B8"),
                                    FontSize = 11,
                                    TextTrimming = TextTrimming.CharacterEllipsis
                                })
                            }
                        },
                        (dotUye = new Border
                        {
                            Name = "dotUye",
                            [Grid.ColumnProperty] = 2,
                            Width = 9,
                            Height = 9,
                            CornerRadius = new CornerRadius(5),
                            Background = Renk("#64748B"),
                            VerticalAlignment = VerticalAlignment.Center
                        })
                    }
                }
            };

            // Row 2 receives whatever height is left. The vertical scrollbar appears only when the
            // two cards do not fit. Horizontal scrolling is disabled, so the cards are measured at
            // the column's width and the text trimming and wrapping inside them take effect
            // instead of the content growing sideways.
            var orta = new ScrollViewer
            {
                [Grid.RowProperty] = 2,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Margin = new Thickness(0, 12, 0, 10),
                Content = new StackPanel
                {
                    Spacing = 12,
                    Children =
                    {
                        BuBilgisayarKartiKur(),
                        UzaktanBaglanKartiKur()
                    }
                }
            };

            // Inside the 1 px right edge of the wrapping Border the column is 315 px wide; the 18
            // px side margins leave 279 px for all four rows.
            return new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
                Margin = new Thickness(18, 16, 18, 14),
                Children =
                {
                    ustBaslik,
                    bdrUyeKart,
                    orta,
                    AltBolumKur()
                }
            };
        }

        /// <summary>
        /// Builds a card with a status line (dotAjan and lblAjan), two value rows for lblBuId and
        /// lblBuSifre with their buttons, and the hint strip bdrSabitSifreIpucu, with 1 px-high
        /// Borders as divider lines between sections. The value labels have no text and the buttons
        /// no handlers; this method only creates the controls and captures them into fields.
        /// </summary>
        private Border BuBilgisayarKartiKur()
        {
            // Two Paths from the same markup, one for each copy button, because one control cannot
            // be the content of two buttons.
            var idKopyalaIkonu = Ikon(13, Renk("#E2E8F0"), KopyalaIkonu);
            var sifreKopyalaIkonu = Ikon(13, Renk("#E2E8F0"), KopyalaIkonu);

            // From the 279 px row width, the 1.5 px border on each side and 14 px of padding on
            // each side leave 279 - 3 - 28 = 248 px for the card's rows.
            return new Border
            {
                Background = Renk("#131E33"),
                BorderBrush = Renk("#293B5C"),
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14, 12, 14, 12),
                Child = new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        new Grid
                        {
                            // The caption takes the star column and the status dot and text take
                            // the Auto column. A longer lblAjan text therefore widens its column
                            // and narrows the caption, not the card.
                            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                            Children =
                            {
                                new TextBlock
                                {
                                    [Grid.ColumnProperty] = 0,
                                    Text = "BU MAC BİLGİSAYAR",
                                    Foreground = Renk("#94A3B8"),
                                    FontSize = 10.5,
                                    FontWeight = FontWeight.Bold,
                                    VerticalAlignment = VerticalAlignment.Center
                                },
                                new StackPanel
                                {
                                    [Grid.ColumnProperty] = 1,
                                    Orientation = Orientation.Horizontal,
                                    Spacing = 6,
                                    VerticalAlignment = VerticalAlignment.Center,
                                    Children =
                                    {
                                        (dotAjan = new Border
                                        {
                                            Name = "dotAjan",
                                            Width = 8,
                                            Height = 8,
                                            CornerRadius = new CornerRadius(4),
                                            Background = Renk("#EF4444"),
                                            VerticalAlignment = VerticalAlignment.Center
                                        }),
                                        (lblAjan = new TextBlock
                                        {
                                            Name = "lblAjan",
                                            Text = "Bağlanıyor…",
                                            Foreground = Renk("#CBD5E1"),
                                            FontSize = 11,
                                            VerticalAlignment = VerticalAlignment.Center
                                        })
                                    }
                                }
                            }
                        },
                        new Border { Height = 1, Background = Renk("#22324F") },
                        new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("52,*,Auto"),
                            Children =
                            {
                                new TextBlock
                                {
                                    // Value-row plan: a fixed 52 px caption, a star column with
                                    // the value centered in it, and an Auto column for the button.
                                    // With 248 px and a 30 px button, lblBuId gets 248 - 52 - 30 =
                                    // 166 px.
                                    [Grid.ColumnProperty] = 0,
                                    Text = "KİMLİK",
                                    Foreground = Renk("#8B9BB4"),
                                    FontSize = 11,
                                    FontWeight = FontWeight.SemiBold,
                                    VerticalAlignment = VerticalAlignment.Center
                                },
                                (lblBuId = new TextBlock
                                {
                                    Name = "lblBuId",
                                    [Grid.ColumnProperty] = 1,
                                    Foreground = Renk("#F8FAFC"),
                                    FontSize = 19,
                                    FontWeight = FontWeight.Bold,
                                    FontFamily = Monospace,
                                    HorizontalAlignment = HorizontalAlignment.Center,
                                    VerticalAlignment = VerticalAlignment.Center
                                }),
                                (btnIdKopyala = new Button
                                {
                                    Name = "btnIdKopyala",
                                    [Grid.ColumnProperty] = 2,
                                    [ToolTip.TipProperty] = "Kimliği panoya kopyala",
                                    Width = 30,
                                    Height = 28,
                                    Padding = new Thickness(0),
                                    HorizontalContentAlignment = HorizontalAlignment.Center,
                                    VerticalContentAlignment = VerticalAlignment.Center,
                                    Background = Renk("#1E2D47"),
                                    BorderBrush = Renk("#33486B"),
                                    BorderThickness = new Thickness(1),
                                    Foreground = Renk("#E2E8F0"),
                                    Content = idKopyalaIkonu
                                })
                            }
                        },
                        new Border { Height = 1, Background = Renk("#22324F") },
                        new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("52,*,Auto"),
                            Children =
                            {
                                new TextBlock
                                {
                                    // Same column plan as the identity row, but the Auto column
                                    // holds two 30 px buttons with 4 px spacing, 64 px in all.
                                    // lblBuSifre therefore gets 248 - 52 - 64 = 132 px.
                                    [Grid.ColumnProperty] = 0,
                                    Text = "ŞİFRE",
                                    Foreground = Renk("#8B9BB4"),
                                    FontSize = 11,
                                    FontWeight = FontWeight.SemiBold,
                                    VerticalAlignment = VerticalAlignment.Center
                                },
                                (lblBuSifre = new TextBlock
                                {
                                    Name = "lblBuSifre",
                                    [Grid.ColumnProperty] = 1,
                                    Foreground = Renk("#34D399"),
                                    FontSize = 19,
                                    FontWeight = FontWeight.Bold,
                                    FontFamily = Monospace,
                                    HorizontalAlignment = HorizontalAlignment.Center,
                                    VerticalAlignment = VerticalAlignment.Center
                                }),
                                new StackPanel
                                {
                                    [Grid.ColumnProperty] = 2,
                                    Orientation = Orientation.Horizontal,
                                    Spacing = 4,
                                    VerticalAlignment = VerticalAlignment.Center,
                                    Children =
                                    {
                                        (btnSifreKopyala = new Button
                                        {
                                            Name = "btnSifreKopyala",
                                            [ToolTip.TipProperty] = "Şifreyi panoya kopyala",
                                            Width = 30,
                                            Height = 28,
                                            Padding = new Thickness(0),
                                            HorizontalContentAlignment = HorizontalAlignment.Center,
                                            VerticalContentAlignment = VerticalAlignment.Center,
                                            Background = Renk("#1E2D47"),
                                            BorderBrush = Renk("#33486B"),
                                            BorderThickness = new Thickness(1),
                                            Foreground = Renk("#E2E8F0"),
                                            Content = sifreKopyalaIkonu
                                        }),
                                        (btnSifre = new Button
                                        {
                                            Name = "btnSifre",
                                            [ToolTip.TipProperty] = "Yeni erişim şifresi üret",
                                            Content = "↻",
                                            Width = 30,
                                            Height = 28,
                                            Padding = new Thickness(0),
                                            HorizontalContentAlignment = HorizontalAlignment.Center,
                                            VerticalContentAlignment = VerticalAlignment.Center,
                                            Background = Renk("#1E2D47"),
                                            BorderBrush = Renk("#33486B"),
                                            BorderThickness = new Thickness(1),
                                            Foreground = Renk("#E2E8F0")
                                        })
                                    }
                                }
                            }
                        },
                        (bdrSabitSifreIpucu = new Border
                        {
                            Name = "bdrSabitSifreIpucu",
                            [ToolTip.TipProperty] = "Sabit erişim şifresi ve arka plan servisi ayarlarını aç",
                            Background = Renk("#0E1728"),
                            BorderBrush = Renk("#1F304D"),
                            BorderThickness = new Thickness(1),
                            CornerRadius = new CornerRadius(6),
                            Padding = new Thickness(8, 4, 8, 4),
                            Margin = new Thickness(0, 2, 0, 0),
                            Cursor = new Cursor(StandardCursorType.Hand),
                            Child = (lblSabitSifreIpucu = new TextBlock
                            {
                                Name = "lblSabitSifreIpucu",
                                Text = "Geçici şifre · Sabit şifre & servis için ☰ Menü",
                                Foreground = Renk("#94A3B8"),
                                FontSize = 10.5,
                                HorizontalAlignment = HorizontalAlignment.Center,
                                TextTrimming = TextTrimming.CharacterEllipsis
                            })
                        })
                    }
                }
            };
        }

        /// <summary>
        /// Builds the card with the heading, the initially hidden lblDurum, two side-by-side inputs
        /// and the full-width btnBaglan. While lblDurum is hidden the StackPanel leaves no gap for
        /// it. Showing it adds a wrapping line under the heading, spaced 9 px like the other items.
        /// </summary>
        private Border UzaktanBaglanKartiKur()
        {
            // Same border and padding as the card above, so the inputs share 248 px. The *,8,*
            // grid gives each box (248 - 8) / 2 = 120 px.
            return new Border
            {
                Background = Renk("#111A2B"),
                BorderBrush = Renk("#24344E"),
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14, 12, 14, 12),
                Child = new StackPanel
                {
                    Spacing = 9,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = "Uzaktan Bağlan",
                            Foreground = Renk("#F8FAFC"),
                            FontSize = 13.5,
                            FontWeight = FontWeight.Bold
                        },
                        (lblDurum = new TextBlock
                        {
                            Name = "lblDurum",
                            Foreground = Renk("#94A3B8"),
                            FontSize = 11.5,
                            TextWrapping = TextWrapping.Wrap,
                            IsVisible = false
                        }),
                        new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("*,8,*"),
                            Children =
                            {
                                new StackPanel
                                {
                                    // Column 0 of the *,8,* grid; column 1 stays empty as an 8 px
                                    // gap, and column 2 holds the password box. Both star columns
                                    // split the remaining width equally.
                                    [Grid.ColumnProperty] = 0,
                                    Spacing = 4,
                                    Children =
                                    {
                                        new TextBlock
                                        {
                                            // The watermark is shown only while txtKimlik is empty
                                            // and never becomes its Text.
                                            Text = "KİMLİK (ID)",
                                            Foreground = Renk("#94A3B8"),
                                            FontSize = 10.5,
                                            FontWeight = FontWeight.SemiBold
                                        },
                                        (txtKimlik = new TextBox
                                        {
                                            Name = "txtKimlik",
                                            Watermark = "384 416 368",
                                            FontSize = 13,
                                            FontFamily = Monospace,
                                            Background = Renk("#090E17"),
                                            Foreground = Renk("#F8FAFC"),
                                            BorderBrush = Renk("#2E4161")
                                        })
                                    }
                                },
                                new StackPanel
                                {
                                    [Grid.ColumnProperty] = 2,
                                    Spacing = 4,
                                    Children =
                                    {
                                        new TextBlock
                                        {
                                            Text = "ŞİFRE",
                                            Foreground = Renk("#94A3B8"),
                                            FontSize = 10.5,
                                            FontWeight = FontWeight.SemiBold
                                        },
                                        (txtSifre = new TextBox
                                        {
                                            Name = "txtSifre",
                                            Watermark = "••••••",
                                            PasswordChar = '•',
                                            FontSize = 13,
                                            FontFamily = Monospace,
                                            Background = Renk("#090E17"),
                                            Foreground = Renk("#F8FAFC"),
                                            BorderBrush = Renk("#2E4161")
                                        })
                                    }
                                }
                            }
                        },
                        (btnBaglan = new Button
                        {
                            Name = "btnBaglan",
                            Content = "⚡ Uzak Masaüstüne Bağlan",
                            Height = 38,
                            HorizontalAlignment = HorizontalAlignment.Stretch,
                            HorizontalContentAlignment = HorizontalAlignment.Center,
                            VerticalContentAlignment = VerticalAlignment.Center,
                            Background = Renk("#2563EB"),
                            Foreground = Brushes.White,
                            FontWeight = FontWeight.Bold,
                            FontSize = 13
                        })
                    }
                }
            };
        }

        /// <summary>
        /// Builds the footer for row 3: a framed line with lblLisans, a row with btnTalep and
        /// btnCikis, and a fixed caption line with the lock icon. The footer sits in an Auto row
        /// below the star row, so it always gets its full height, and any growth here takes height
        /// away from the scrolling middle.
        /// </summary>
        private StackPanel AltBolumKur()
        {
            // The icons are built and vertically centered before the tree so they line up with the
            // text next to them in the horizontal StackPanels.
            var kalkan = Ikon(13, Renk("#38BDF8"), KalkanIkonu);
            kalkan.VerticalAlignment = VerticalAlignment.Center;
            var anahtar = Ikon(13, Renk("#38BDF8"), AnahtarIkonu);
            anahtar.VerticalAlignment = VerticalAlignment.Center;
            var kilit = Ikon(11, Renk("#64748B"), KilitIkonu);
            kilit.VerticalAlignment = VerticalAlignment.Center;

            // Sets its own row, 3, in the left grid; Spacing 6 separates the three footer lines.
            return new StackPanel
            {
                [Grid.RowProperty] = 3,
                Spacing = 6,
                Children =
                {
                    new Border
                    {
                        // The first footer line; lblLisans starts with placeholder text that only
                        // code reaching it through the field or by name can replace.
                        Background = Renk("#111A2B"),
                        BorderBrush = Renk("#1F2D45"),
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(8),
                        Padding = new Thickness(10, 6, 10, 6),
                        Child = new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 7,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            Children =
                            {
                                kalkan,
                                (lblLisans = new TextBlock
                                {
                                    Name = "lblLisans",
                                    Text = "Deneme durumu kontrol ediliyor…",
                                    Foreground = Renk("#CBD5E1"),
                                    FontSize = 11.5,
                                    VerticalAlignment = VerticalAlignment.Center,
                                    TextWrapping = TextWrapping.Wrap
                                })
                            }
                        }
                    },
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,8,Auto"),
                        Children =
                        {
                            (btnTalep = new Button
                            {
                                Name = "btnTalep",
                                [Grid.ColumnProperty] = 0,
                                Height = 34,
                                HorizontalAlignment = HorizontalAlignment.Stretch,
                                HorizontalContentAlignment = HorizontalAlignment.Center,
                                VerticalContentAlignment = VerticalAlignment.Center,
                                Background = Renk("#152238"),
                                BorderBrush = Renk("#2B3E5E"),
                                BorderThickness = new Thickness(1),
                                Foreground = Renk("#E2E8F0"),
                                Content = new StackPanel
                                {
                                    Orientation = Orientation.Horizontal,
                                    Spacing = 7,
                                    Children =
                                    {
                                        anahtar,
                                        new TextBlock
                                        {
                                            Text = "Teknik Servis & Talep",
                                            FontSize = 12,
                                            FontWeight = FontWeight.SemiBold,
                                            VerticalAlignment = VerticalAlignment.Center
                                        }
                                    }
                                }
                            }),
                            (btnCikis = new Button
                            {
                                Name = "btnCikis",
                                [Grid.ColumnProperty] = 2,
                                Content = "Giriş Yap",
                                Height = 34,
                                Padding = new Thickness(12, 0, 12, 0),
                                VerticalContentAlignment = VerticalAlignment.Center,
                                HorizontalContentAlignment = HorizontalAlignment.Center,
                                Background = Renk("#152238"),
                                BorderBrush = Renk("#2B3E5E"),
                                BorderThickness = new Thickness(1),
                                Foreground = Renk("#CBD5E1"),
                                FontSize = 12,
                                FontWeight = FontWeight.SemiBold
                            })
                        }
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 6,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Margin = new Thickness(0, 2, 0, 0),
                        Children =
                        {
                            kilit,
                            new TextBlock
                            {
                                Text = "Uçtan uca şifreli · ECDH P-256 + AES-256-GCM",
                                Foreground = Renk("#64748B"),
                                FontSize = 10.5,
                                VerticalAlignment = VerticalAlignment.Center
                            }
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Builds the right column: the header row, the hidden search box, the hidden sign-in
        /// banner, and row 3 where three alternative views overlap. Hidden controls in the Auto
        /// rows take no space, so at startup row 3 begins directly under the header. The returned
        /// grid sets column 1 on itself, and InitializeComponent relies on that because it adds the
        /// grid to the root without setting a column.
        /// </summary>
        private Grid SagPanelKur()
        {
            // Three icons are built up front. ekran and klasor are centered in their square boxes;
            // kisi is only centered vertically, next to the button text.
            var ekran = Ikon(26, Renk("#38BDF8"), EkranIkonu);
            ekran.HorizontalAlignment = HorizontalAlignment.Center;
            ekran.VerticalAlignment = VerticalAlignment.Center;
            var kisi = Ikon(14, Brushes.White, KisiIkonu);
            kisi.VerticalAlignment = VerticalAlignment.Center;
            var klasor = Ikon(22, Renk("#38BDF8"), KlasorIkonu);
            klasor.HorizontalAlignment = HorizontalAlignment.Center;
            klasor.VerticalAlignment = VerticalAlignment.Center;

            // The title and summary lines take the star column; the checkbox and the hidden
            // refresh button take the Auto column. Showing btnListeYenile widens the Auto column
            // and narrows the title side.
            var ustBaslik = new Grid
            {
                [Grid.RowProperty] = 0,
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(0, 0, 0, 12),
                Children =
                {
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 0,
                        Spacing = 3,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            new TextBlock
                            {
                                // Fixed heading with no field, so nothing outside this method can
                                // change it.
                                Text = "Kayıtlı Bilgisayarlarım",
                                Foreground = Renk("#F8FAFC"),
                                FontSize = 20,
                                FontWeight = FontWeight.Bold
                            },
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 10,
                                Children =
                                {
                                    (lblCihazOzet = new TextBlock
                                    {
                                        Name = "lblCihazOzet",
                                        Text = "Üye girişi yapıldığında cihazlarınız listelenir",
                                        Foreground = Renk("#8B9BB4"),
                                        FontSize = 12
                                    }),
                                    (lblHat = new TextBlock
                                    {
                                        Name = "lblHat",
                                        Text = "",
                                        Foreground = Renk("#38BDF8"),
                                        FontSize = 12
                                    })
                                }
                            }
                        }
                    },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 1,
                        Orientation = Orientation.Horizontal,
                        Spacing = 10,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            (chkSekme = new CheckBox
                            {
                                Name = "chkSekme",
                                Content = "Sekmelerde Birleştir",
                                Foreground = Renk("#CBD5E1"),
                                FontSize = 12.5,
                                VerticalAlignment = VerticalAlignment.Center
                            }),
                            (btnListeYenile = new Button
                            {
                                Name = "btnListeYenile",
                                Content = "↻ Yenile",
                                Height = 32,
                                Padding = new Thickness(12, 0, 12, 0),
                                IsVisible = false,
                                Background = Renk("#131E32"),
                                BorderBrush = Renk("#283A57"),
                                BorderThickness = new Thickness(1),
                                Foreground = Renk("#E2E8F0"),
                                FontSize = 12
                            })
                        }
                    }
                }
            };

            // Assigned directly to the field because the returned grid adds it as a child. It sits
            // in row 1 and is hidden at start, so that row collapses until it is shown.
            txtAra = new TextBox
            {
                Name = "txtAra",
                [Grid.RowProperty] = 1,
                IsVisible = false,
                Margin = new Thickness(0, 0, 0, 12),
                Watermark = "Grup adı, bilgisayar adı veya 9 haneli kimlik ile filtrele…",
                Background = Renk("#0D1422"),
                Foreground = Renk("#F8FAFC"),
                BorderBrush = Renk("#23324B"),
                FontSize = 13
            };

            // Row 2, hidden at start. The message takes the star column and btnBannerGiris keeps
            // its Auto width with a 12 px gap on its left.
            bdrUyeIpucuBanner = new Border
            {
                Name = "bdrUyeIpucuBanner",
                [Grid.RowProperty] = 2,
                IsVisible = false,
                Background = Renk("#111D33"),
                BorderBrush = Renk("#243B64"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 9, 12, 9),
                Margin = new Thickness(0, 0, 0, 10),
                Child = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Children =
                    {
                        new TextBlock
                        {
                            // Wraps inside the star column, so on a narrow window the banner grows
                            // taller instead of pushing the button out.
                            [Grid.ColumnProperty] = 0,
                            Text = "Son bağlantılarınızı gruplara kaydetmek ve cihaz ağacınızı görmek için üye girişi yapın.",
                            Foreground = Renk("#CBD5E1"),
                            FontSize = 12.5,
                            VerticalAlignment = VerticalAlignment.Center,
                            TextWrapping = TextWrapping.Wrap
                        },
                        (btnBannerGiris = new Button
                        {
                            Name = "btnBannerGiris",
                            [Grid.ColumnProperty] = 1,
                            Content = "Üye Girişi Yap",
                            Height = 30,
                            Padding = new Thickness(14, 0, 14, 0),
                            Margin = new Thickness(12, 0, 0, 0),
                            VerticalContentAlignment = VerticalAlignment.Center,
                            HorizontalContentAlignment = HorizontalAlignment.Center,
                            Background = Renk("#2563EB"),
                            Foreground = Brushes.White,
                            FontSize = 12,
                            FontWeight = FontWeight.SemiBold,
                            CornerRadius = new CornerRadius(6)
                        })
                    }
                }
            };

            // The only row-3 view that is visible at startup. Its content StackPanel is centered
            // and capped at 420 px, so on wide windows the text wraps within 420 px instead of
            // spanning the whole panel.
            bdrGirisBosDurum = new Border
            {
                Name = "bdrGirisBosDurum",
                [Grid.RowProperty] = 3,
                Background = Renk("#0D1422"),
                BorderBrush = Renk("#1E293B"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(32),
                Child = new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    MaxWidth = 420,
                    Spacing = 12,
                    Children =
                    {
                        new Border
                        {
                            // A 54 px box holding the 26 px ekran icon leaves (54 - 2 - 26) / 2 =
                            // 13 px around the icon inside the 1 px border.
                            Width = 54,
                            Height = 54,
                            CornerRadius = new CornerRadius(14),
                            Background = Renk("#15233B"),
                            BorderBrush = Renk("#284066"),
                            BorderThickness = new Thickness(1),
                            HorizontalAlignment = HorizontalAlignment.Center,
                            Child = ekran
                        },
                        new TextBlock
                        {
                            Text = "Kayıtlı Cihaz Ağacınız",
                            Foreground = Renk("#F8FAFC"),
                            FontSize = 17,
                            FontWeight = FontWeight.Bold,
                            HorizontalAlignment = HorizontalAlignment.Center
                        },
                        new TextBlock
                        {
                            Text = "Şube, sunucu ve müşteri bilgisayarlarınızı gruplar halinde görmek ve tek tıkla bağlanmak için RentaZa hesabınızla giriş yapın.",
                            Foreground = Renk("#8B9BB4"),
                            FontSize = 13,
                            TextWrapping = TextWrapping.Wrap,
                            TextAlignment = TextAlignment.Center,
                            LineHeight = 20
                        },
                        new TextBlock
                        {
                            Text = "Üye girişi yapmadan da sol taraftaki 'Uzaktan Bağlan' kartından 9 haneli kimlik ve şifre ile dilediğiniz bilgisayara hemen bağlanabilirsiniz.",
                            Foreground = Renk("#64748B"),
                            FontSize = 12,
                            TextWrapping = TextWrapping.Wrap,
                            TextAlignment = TextAlignment.Center
                        },
                        (btnBosGiris = new Button
                        {
                            Name = "btnBosGiris",
                            Height = 38,
                            Padding = new Thickness(20, 0, 20, 0),
                            HorizontalAlignment = HorizontalAlignment.Center,
                            HorizontalContentAlignment = HorizontalAlignment.Center,
                            VerticalContentAlignment = VerticalAlignment.Center,
                            Background = Renk("#2563EB"),
                            Foreground = Brushes.White,
                            Margin = new Thickness(0, 6, 0, 0),
                            Content = new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 8,
                                Children =
                                {
                                    kisi,
                                    new TextBlock
                                    {
                                        Text = "Üye Girişi Yap / Ücretsiz Kayıt Ol",
                                        FontWeight = FontWeight.SemiBold,
                                        FontSize = 13,
                                        VerticalAlignment = VerticalAlignment.Center
                                    }
                                }
                            }
                        })
                    }
                }
            };

            // Same frame as bdrGirisBosDurum but hidden at start, with a narrower 400 px cap and
            // 10 px spacing. It shares row 3 with lstCihaz and bdrGirisBosDurum.
            bdrListeBosDurum = new Border
            {
                Name = "bdrListeBosDurum",
                [Grid.RowProperty] = 3,
                IsVisible = false,
                Background = Renk("#0D1422"),
                BorderBrush = Renk("#1E293B"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(32),
                Child = new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    MaxWidth = 400,
                    Spacing = 10,
                    Children =
                    {
                        new Border
                        {
                            // A 48 px box with the 22 px klasor icon leaves (48 - 2 - 22) / 2 = 12
                            // px around the icon inside the 1 px border.
                            Width = 48,
                            Height = 48,
                            CornerRadius = new CornerRadius(12),
                            Background = Renk("#15233B"),
                            BorderBrush = Renk("#284066"),
                            BorderThickness = new Thickness(1),
                            HorizontalAlignment = HorizontalAlignment.Center,
                            Child = klasor
                        },
                        new TextBlock
                        {
                            Text = "Henüz Kayıtlı Bilgisayar Bulunamadı",
                            Foreground = Renk("#F8FAFC"),
                            FontSize = 16,
                            FontWeight = FontWeight.Bold,
                            HorizontalAlignment = HorizontalAlignment.Center
                        },
                        new TextBlock
                        {
                            Text = "Hesabınızla giriş yaptığınız bilgisayarlar ve oluşturduğunuz gruplar otomatik olarak burada listelenir.",
                            Foreground = Renk("#8B9BB4"),
                            FontSize = 13,
                            TextWrapping = TextWrapping.Wrap,
                            TextAlignment = TextAlignment.Center
                        }
                    }
                }
            };

            // Hidden at start, in row 3. FuncDataTemplate<CihazSatir> matches only items of that
            // type and builds each matching row by passing the item to CihazSatirSablonu. The
            // name-scope argument is ignored. Every row gets freshly built controls.
            lstCihaz = new ListBox
            {
                Name = "lstCihaz",
                [Grid.RowProperty] = 3,
                IsVisible = false,
                Background = Renk("#0B111D"),
                BorderBrush = Renk("#1E293B"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(6),
                ItemTemplate = new FuncDataTemplate<CihazSatir>((satir, _) => CihazSatirSablonu(satir))
            };

            // Row 3 is the only star row, so whichever overlapping view is visible fills the
            // remaining height. The order of these children matters only in that cell: if several
            // views are visible at once, lstCihaz, added last, paints above the other two.
            return new Grid
            {
                [Grid.ColumnProperty] = 1,
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*"),
                Margin = new Thickness(24, 18, 24, 18),
                Children =
                {
                    ustBaslik,
                    txtAra,
                    bdrUyeIpucuBanner,
                    bdrGirisBosDurum,
                    bdrListeBosDurum,
                    lstCihaz
                }
            };
        }

        /// <summary>
        /// Registers every captured control in a new NameScope attached to the window, so
        /// name-based lookups from the window find them. It depends on all builder methods having
        /// run, because each array entry is a field those builders assign.
        /// </summary>
        private void AdlariKaydet()
        {
            // A fresh scope each time. This method is meant to run once; a second call would
            // replace the window's scope with a new one holding the same controls.
            var adAlani = new NameScope();
            // All 35 fields appear here in declaration order. An entry still null makes
            // kontrol.Name throw a NullReferenceException before anything is attached to the
            // window.
            foreach (var kontrol in new StyledElement[]
            {
                lblSurumAlt, btnGuncelle, btnMenu, bdrMenuRozet, bdrUyeKart, lblBaslik, lblAlt, dotUye,
                dotAjan, lblAjan, lblBuId, btnIdKopyala, lblBuSifre, btnSifreKopyala, btnSifre,
                bdrSabitSifreIpucu, lblSabitSifreIpucu, lblDurum, txtKimlik, txtSifre, btnBaglan,
                lblLisans, btnTalep, btnCikis, lblCihazOzet, lblHat, chkSekme, btnListeYenile, txtAra,
                bdrUyeIpucuBanner, btnBannerGiris, bdrGirisBosDurum, btnBosGiris, bdrListeBosDurum, lstCihaz
            })
            {
                // The ! only silences the nullable warning; every listed control has Name set to
                // its field's name. Registering two different controls under the same name makes
                // Register throw, so a new control needs a unique Name before it is added to this
                // list.
                adAlani.Register(kontrol.Name!, kontrol);
            }
            // Attaching the scope to the window itself is what lets lookups that walk up from any
            // child to the window resolve these names.
            NameScope.SetNameScope(this, adAlani);
            // Completing the scope closes it: further Register calls on it throw, so any control
            // added to the window after this point cannot be registered in this scope.
            adAlani.Complete();
        }
    }
}
