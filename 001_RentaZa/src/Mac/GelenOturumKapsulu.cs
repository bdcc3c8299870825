/*
 * Shows an always-on-top notice strip at the top of the primary screen while remote sessions are
 * active, with a drop-down chat window and a short pop-up preview for incoming messages. Public
 * calls from any thread are posted to the UI thread, where all windows and controls are built
 * lazily and all fields are read and changed. PencereleriHazirla builds all three windows once.
 * GorunumuTazele turns the shared counters and flags into visible text, badge and strip size.
 * BarKonumlandir and AltPencereKonumlandir keep the chat and preview windows placed under the
 * strip. TumunuKapat closes and drops all windows, so the next session builds them again from
 * scratch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;

namespace RentaZa.Mac
{
    /// <summary>
    /// One instance owns three borderless, topmost, taskbar-hidden windows: the strip, the chat
    /// window and the preview card. Outgoing text and the request to end the connection leave only
    /// through the two callbacks it holds.
    /// </summary>
    public sealed class GelenOturumKapsulu : IDisposable
    {
        /// <summary>
        /// These brushes are static and read-only, so every instance and every window shares the
        /// same brush objects.
        /// </summary>
        private static readonly IBrush ZeminFirca = new SolidColorBrush(Color.Parse("#0D121D"));
        private static readonly IBrush KenarFirca = new SolidColorBrush(Color.Parse("#26354D"));
        private static readonly IBrush CekmeceZeminFirca = new SolidColorBrush(Color.Parse("#0F1624"));
        private static readonly IBrush BaslikZeminFirca = new SolidColorBrush(Color.Parse("#090E18"));
        private static readonly IBrush VurguKenarFirca = new SolidColorBrush(Color.Parse("#3B82F6"));
        private static readonly IBrush YesilFirca = new SolidColorBrush(Color.Parse("#22C55E"));
        private static readonly IBrush KirmiziFirca = new SolidColorBrush(Color.Parse("#F87171"));
        private static readonly IBrush RozetFirca = new SolidColorBrush(Color.Parse("#EF4444"));
        private static readonly IBrush MetinFirca = new SolidColorBrush(Color.Parse("#E8EEF6"));
        private static readonly IBrush SolukFirca = new SolidColorBrush(Color.Parse("#8B9BB4"));
        private static readonly IBrush BenimBalonFirca = new SolidColorBrush(Color.Parse("#193B2D"));
        private static readonly IBrush KarsiBalonFirca = new SolidColorBrush(Color.Parse("#1C2536"));
        private static readonly IBrush CipZeminFirca = new SolidColorBrush(Color.Parse("#182234"));
        private static readonly IBrush GonderZeminFirca = new SolidColorBrush(Color.Parse("#2563EB"));

        /// <summary>
        /// All three stay null until the first PencereleriHazirla, and become null again after
        /// TumunuKapat. Most methods test for null and return early, so calls made in between do
        /// nothing.
        /// </summary>
        private Window? _barPencere;
        private Window? _sohbetPencere;
        private Window? _onizlemePencere;

        /// <summary>
        /// Both bodies sit in one Panel on top of each other. GorunumuTazele shows exactly one of
        /// them, depending on _barAcik.
        /// </summary>
        private Border? _acikGovde;
        private Border? _darGovde;
        private TextBlock? _lblDurum, _lblDarSayi;
        private Border? _rozetAcik, _rozetDar;
        private TextBlock? _lblRozetAcik, _lblRozetDar;

        private StackPanel? _mesajListesi;
        private ScrollViewer? _kaydirici;
        private TextBox? _txtGiris;
        private TextBlock? _lblOnizlemeKim, _lblOnizlemeMetin;

        /// <summary>
        /// _otoDaralt collapses the strip a while after it opens, and _onizlemeSayac hides the
        /// preview. Each is replaced by a new timer on restart, after the old one is stopped.
        /// </summary>
        private DispatcherTimer? _otoDaralt, _onizlemeSayac;
        /// <summary>
        /// This receives every outgoing chat line from MesajGonder. GondericiBagla replaces it, and
        /// so does any non-null reply callback passed to GelenMesajGoster; the last one set wins.
        /// </summary>
        private Action<string>? _gonderici;
        /// <summary>
        /// This is set only in the constructor and invoked by the ✕ button. Any exception it throws
        /// is swallowed there.
        /// </summary>
        private readonly Action? _kesIstendi;

        /// <summary>
        /// _oturumSayisi drives the status text and the narrow counter, and it also tells whether a
        /// session list grew. _okunmamis counts incoming messages that arrived while the chat was
        /// hidden, and it feeds both badges.
        /// </summary>
        private int _oturumSayisi, _okunmamis;
        /// <summary>
        /// _kullaniciDokundu is set by any button click or press on the strip. It stops the pending
        /// auto-collapse until a later session increase clears it again.
        /// </summary>
        private bool _sohbetAcik, _kullaniciDokundu;
        private string _isimler = "";
        /// <summary>
        /// True means the full 390-wide strip is shown; false means the narrow tab. The value
        /// starts true.
        /// </summary>
        private bool _barAcik = true;

        /// <summary>
        /// This is the drag state for moving the strip sideways. It holds the screen pointer
        /// position and the strip X captured on press, plus whether the move has passed the drag
        /// threshold.
        /// </summary>
        private bool _surukleniyor;
        private PixelPoint _basFare;
        private int _basPencereX;

        /// <summary>
        /// The callback is optional. Without it the ✕ button does nothing but swallow the click.
        /// </summary>
        public GelenOturumKapsulu(Action? kesIstendi = null)
        {
            _kesIstendi = kesIstendi;
        }

        /// <summary>
        /// This can be called before any window exists, because the callback is only read when a
        /// message is sent.
        /// </summary>
        public void GondericiBagla(Action<string> gonderici)
        {
            _gonderici = gonderici;
        }

        /// <summary>
        /// The list is captured and read later on the UI thread, so the caller should not change it
        /// afterwards. An empty list closes everything. A non-empty list builds windows if needed,
        /// updates the label, and shows and places the strip.
        /// </summary>
        public void OturumlariGuncelle(IReadOnlyList<string> adlar)
        {
            Dispatcher.UIThread.Post(
                () =>
                {
                    // A count of zero is treated the same as the session ending, and the rest of
                    // the method is skipped.
                    if (adlar.Count == 0)
                    {
                        TumunuKapat();
                        return;
                    }

                    // Only an increase counts as a new session. Going from 1 to 2 re-expands the
                    // strip and restarts the 4-second auto-collapse, but going from 2 to 1 changes
                    // only the text. After TumunuKapat the count is 0, so any non-empty list
                    // counts as an increase.
                    bool acilma = adlar.Count > _oturumSayisi;
                    _oturumSayisi = adlar.Count;
                    // Blank names are dropped from the label but still counted. For example, ["A",
                    // " ", "B"] gives a count of 3 and shows "A, B".
                    _isimler = string.Join(", ", adlar.Where(s => !string.IsNullOrWhiteSpace(s)));
                    PencereleriHazirla();

                    if (acilma)
                    {
                        _barAcik = true;
                        _kullaniciDokundu = false;
                        OtoDaraltBaslat();
                    }

                    GorunumuTazele();
                    // The pattern is false while the window is null, so Show only runs for a built
                    // window that is currently hidden.
                    if (_barPencere is { IsVisible: false })
                    {
                        _barPencere.Show();
                    }

                    // This runs after GorunumuTazele so that the position is clamped using the
                    // current width, which is 390 open or 124 narrow.
                    BarKonumlandir();
                }
            );
        }

        /// <summary>
        /// The message becomes a left-side bubble. The unread badge and a timed preview appear only
        /// while the chat window is hidden. If no session was reported yet, the strip still
        /// appears, with a count of 1 and the sender as its label.
        /// </summary>
        public void GelenMesajGoster(string kimden, string metin, Action<string>? yanitla)
        {
            // Blank text is dropped before anything is posted, so it neither changes the reply
            // callback's effect on the UI nor counts as unread.
            if (string.IsNullOrWhiteSpace(metin))
            {
                return;
            }

            // This assignment happens on the calling thread, before the post. A later MesajGonder
            // then sends replies through this callback instead of the one from GondericiBagla.
            if (yanitla != null)
            {
                _gonderici = yanitla;
            }

            Dispatcher.UIThread.Post(
                () =>
                {
                    // With no known session, the count is forced to 1 so the strip's label has
                    // something to show. It then reads "Uzaktan Bağlı · " followed by the sender,
                    // or the fallback name when the sender is blank.
                    if (_oturumSayisi <= 0)
                    {
                        _oturumSayisi = 1;
                        _isimler = string.IsNullOrWhiteSpace(kimden) ? "Uzak Kullanıcı" : kimden;
                    }

                    PencereleriHazirla();
                    // The strip is placed only when it is newly shown here, so a strip the user
                    // has dragged keeps its position when messages arrive.
                    if (_barPencere is { IsVisible: false })
                    {
                        _barPencere.Show();
                        BarKonumlandir();
                    }

                    string goruntulenenKim = string.IsNullOrWhiteSpace(kimden)
                        ? "Uzak Kullanıcı"
                        : kimden;
                    BalonEkle(false, goruntulenenKim, metin);
                    // With the chat open, the message counts as already read and the counter is
                    // reset to 0. Otherwise each message adds one to the badge and restarts the
                    // 4.5-second preview.
                    if (_sohbetAcik)
                    {
                        _okunmamis = 0;
                        GorunumuTazele();
                    }
                    else
                    {
                        _okunmamis++;
                        GorunumuTazele();
                        OnizlemeGoster(goruntulenenKim, metin);
                    }
                }
            );
        }

        /// <summary>
        /// Closing is only queued on the UI thread, so the windows are still open when this
        /// returns.
        /// </summary>
        public void OturumBitti()
        {
            Dispatcher.UIThread.Post(TumunuKapat);
        }

        /// <summary>
        /// This is idempotent while the strip exists. The chat and preview windows are built
        /// together with the strip, so a non-null _barPencere means all three exist.
        /// </summary>
        private void PencereleriHazirla()
        {
            if (_barPencere != null)
            {
                return;
            }

            _lblDurum = new TextBlock
            {
                Foreground = MetinFirca,
                FontSize = 12.5,
                FontWeight = FontWeight.Medium,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 250,
            };

            _lblRozetAcik = new TextBlock
            {
                Foreground = Brushes.White,
                FontSize = 10,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The badge starts hidden. GorunumuTazele shows it once _okunmamis is above zero.
            _rozetAcik = new Border
            {
                Background = RozetFirca,
                CornerRadius = new CornerRadius(8),
                MinWidth = 16,
                Height = 16,
                Padding = new Thickness(4, 0),
                Margin = new Thickness(4, 0, 0, 0),
                IsVisible = false,
                Child = _lblRozetAcik,
            };

            var sohbetDug = new Button
            {
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(10, 4),
                Cursor = new Cursor(StandardCursorType.Hand),
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = "💬",
                            FontSize = 13,
                            VerticalAlignment = VerticalAlignment.Center,
                        },
                        _rozetAcik,
                    },
                },
            };
            ToolTip.SetTip(sohbetDug, "Mesajlaşmayı Aç / Gizle");
            // Marking the click handled stops it from routing further. Setting _kullaniciDokundu
            // cancels the pending auto-collapse, so the strip stays open after the chat is used.
            sohbetDug.Click += (_, e) =>
            {
                e.Handled = true;
                _kullaniciDokundu = true;
                SohbetAcKapa();
            };

            var daralt = new Button
            {
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(8, 4),
                Foreground = SolukFirca,
                Content = "▲",
                FontSize = 10,
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            ToolTip.SetTip(daralt, "Kapsülü Küçült");
            // A manual collapse also sets _kullaniciDokundu. BarKonumlandir then clamps the new
            // 124-wide strip so it stays inside the work area.
            daralt.Click += (_, e) =>
            {
                e.Handled = true;
                _kullaniciDokundu = true;
                _barAcik = false;
                GorunumuTazele();
                BarKonumlandir();
            };

            var kes = new Button
            {
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(10, 4),
                Foreground = KirmiziFirca,
                Content = "✕",
                FontSize = 13,
                FontWeight = FontWeight.Bold,
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            ToolTip.SetTip(kes, "Uzak Bağlantıyı Sonlandır");
            // This only asks the owner to end the connection. The windows close when the owner
            // later calls OturumBitti or passes an empty session list.
            kes.Click += (_, e) =>
            {
                e.Handled = true;
                try
                {
                    _kesIstendi?.Invoke();
                }
                catch
                {
                    // Bağlantı zaten kopmuş olabilir; kapsül görsel olarak da kapanacak.
                }
            };

            // The columns are, in order: the green dot, the stretching status label, chat,
            // collapse and ✕. The star column lets the label be cut with an ellipsis while the
            // buttons keep their size.
            var acikSatir = new Grid
            {
                VerticalAlignment = VerticalAlignment.Center,
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto"),
                Children =
                {
                    new Border
                    {
                        Width = 9,
                        Height = 9,
                        CornerRadius = new CornerRadius(5),
                        Background = YesilFirca,
                        Margin = new Thickness(12, 0, 8, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                },
            };
            Grid.SetColumn(_lblDurum, 1);
            acikSatir.Children.Add(_lblDurum);
            Grid.SetColumn(sohbetDug, 2);
            acikSatir.Children.Add(sohbetDug);
            Grid.SetColumn(daralt, 3);
            acikSatir.Children.Add(daralt);
            Grid.SetColumn(kes, 4);
            acikSatir.Children.Add(kes);

            // Only the bottom corners are rounded and the top border is missing, because the strip
            // is pinned to the top edge of the work area.
            _acikGovde = new Border
            {
                Height = 40,
                Background = ZeminFirca,
                BorderBrush = KenarFirca,
                BorderThickness = new Thickness(1, 0, 1, 1),
                CornerRadius = new CornerRadius(0, 0, 12, 12),
                Child = acikSatir,
            };

            _lblDarSayi = new TextBlock
            {
                Foreground = MetinFirca,
                FontSize = 11.5,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
            };
            _lblRozetDar = new TextBlock
            {
                Foreground = Brushes.White,
                FontSize = 9.5,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            _rozetDar = new Border
            {
                Background = RozetFirca,
                CornerRadius = new CornerRadius(7),
                MinWidth = 15,
                Height = 15,
                Padding = new Thickness(3, 0),
                IsVisible = false,
                Child = _lblRozetDar,
            };

            var darSatir = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 6,
                Children =
                {
                    new Border
                    {
                        Width = 7,
                        Height = 7,
                        CornerRadius = new CornerRadius(4),
                        Background = YesilFirca,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                    _lblDarSayi,
                    new TextBlock
                    {
                        Text = "💬",
                        FontSize = 11,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                    _rozetDar,
                },
            };
            // The narrow tab has no buttons. Clicking it is handled by the window's pointer
            // handlers, which expand it in BarPointerReleased.
            _darGovde = new Border
            {
                Height = 26,
                Padding = new Thickness(10, 0),
                Background = ZeminFirca,
                BorderBrush = KenarFirca,
                BorderThickness = new Thickness(1, 0, 1, 1),
                CornerRadius = new CornerRadius(0, 0, 10, 10),
                Cursor = new Cursor(StandardCursorType.Hand),
                IsVisible = false,
                Child = darSatir,
            };

            // A plain Panel stacks both bodies in the same place. Visibility alone decides which
            // one is shown, while the window size is set separately in GorunumuTazele.
            var barIcerik = new Panel();
            barIcerik.Children.Add(_acikGovde);
            barIcerik.Children.Add(_darGovde);

            // The start size matches the expanded body. Manual startup location lets
            // BarKonumlandir set the position in screen pixels.
            _barPencere = new Window
            {
                Title = "RentaZa Uzaktan Bağlı",
                Width = 390,
                Height = 40,
                CanResize = false,
                ShowInTaskbar = false,
                Topmost = true,
                SystemDecorations = SystemDecorations.None,
                Background = Brushes.Transparent,
                TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent },
                WindowStartupLocation = WindowStartupLocation.Manual,
                Content = barIcerik,
            };
            // These window-level handlers handle dragging and expand-on-click for the whole strip,
            // including the narrow tab.
            _barPencere.PointerPressed += BarPointerPressed;
            _barPencere.PointerMoved += BarPointerMoved;
            _barPencere.PointerReleased += BarPointerReleased;

            SohbetPenceresiOlustur();
            OnizlemePenceresiOlustur();
        }

        /// <summary>
        /// This builds the message list, quick replies and input row. Only _mesajListesi,
        /// _kaydirici and _txtGiris are kept in fields for later use.
        /// </summary>
        private void SohbetPenceresiOlustur()
        {
            _mesajListesi = new StackPanel { Spacing = 8, Margin = new Thickness(10) };
            _kaydirici = new ScrollViewer
            {
                Content = _mesajListesi,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            };

            var baslik = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(12, 0, 8, 0),
                Height = 36,
                Children =
                {
                    new TextBlock
                    {
                        Text = "💬  Anlık Mesajlaşma",
                        Foreground = MetinFirca,
                        FontSize = 12.5,
                        FontWeight = FontWeight.SemiBold,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                },
            };
            var gizleDug = new Button
            {
                Content = "—  Gizle",
                Background = CipZeminFirca,
                Foreground = SolukFirca,
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 3),
                FontSize = 11,
                Cursor = new Cursor(StandardCursorType.Hand),
                VerticalAlignment = VerticalAlignment.Center,
            };
            gizleDug.Click += (_, _) => SohbetGizle();
            Grid.SetColumn(gizleDug, 1);
            baslik.Children.Add(gizleDug);

            var hizliYanit = new WrapPanel { Margin = new Thickness(10, 4, 10, 4) };
            // Each quick reply sends its fixed text through the same path as typed text. Because
            // that text does not equal the typed draft, the draft is left in the box.
            foreach (var metin in new[] { "Tamam", "Bir dakika", "Kontrol edin", "Teşekkürler" })
            {
                var dugme = new Button
                {
                    Content = metin,
                    Background = CipZeminFirca,
                    Foreground = SolukFirca,
                    BorderBrush = KenarFirca,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(8, 2),
                    Margin = new Thickness(0, 0, 5, 4),
                    FontSize = 11,
                    Cursor = new Cursor(StandardCursorType.Hand),
                };
                // The lambda captures the loop's own metin, so each button sends its own label.
                dugme.Click += (_, _) => MesajGonder(metin);
                hizliYanit.Children.Add(dugme);
            }

            _txtGiris = new TextBox
            {
                Watermark = "Mesaj yazın (Enter = Gönder, Esc = Gizle)…",
                FontSize = 12.5,
                Background = new SolidColorBrush(Color.Parse("#162032")),
                Foreground = MetinFirca,
                BorderBrush = KenarFirca,
                CornerRadius = new CornerRadius(7),
            };
            // Plain Enter sends, and Shift+Enter does not. Marking Escape handled here stops it
            // from bubbling up to the window's own Escape handler, so the chat is hidden only
            // once.
            _txtGiris.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter && !e.KeyModifiers.HasFlag(KeyModifiers.Shift))
                {
                    e.Handled = true;
                    MesajGonder(_txtGiris.Text);
                }
                else if (e.Key == Key.Escape)
                {
                    e.Handled = true;
                    SohbetGizle();
                }
            };

            var gonder = new Button
            {
                Content = "Gönder",
                Background = GonderZeminFirca,
                Foreground = Brushes.White,
                FontWeight = FontWeight.SemiBold,
                FontSize = 12,
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(12, 6),
                Margin = new Thickness(6, 0, 0, 0),
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            // The text box is read when clicked, not when the button is built, so the button sends
            // whatever the box holds at that moment.
            gonder.Click += (_, _) => MesajGonder(_txtGiris.Text);

            var girisSatiri = new Grid
            {
                Margin = new Thickness(10, 2, 10, 10),
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            };
            girisSatiri.Children.Add(_txtGiris);
            Grid.SetColumn(gonder, 1);
            girisSatiri.Children.Add(gonder);

            var govde = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto"),
                Children =
                {
                    new Border
                    {
                        Background = BaslikZeminFirca,
                        BorderBrush = KenarFirca,
                        BorderThickness = new Thickness(0, 0, 0, 1),
                        CornerRadius = new CornerRadius(10, 10, 0, 0),
                        Child = baslik,
                    },
                },
            };
            Grid.SetRow(_kaydirici, 1);
            govde.Children.Add(_kaydirici);
            Grid.SetRow(hizliYanit, 2);
            govde.Children.Add(hizliYanit);
            Grid.SetRow(girisSatiri, 3);
            govde.Children.Add(girisSatiri);

            // The chat window is 350 wide, and that same number is passed to AltPencereKonumlandir
            // so it is centred under the strip.
            _sohbetPencere = new Window
            {
                Title = "RentaZa Uzaktan Bağlı — Sohbet",
                Width = 350,
                Height = 390,
                CanResize = false,
                ShowInTaskbar = false,
                Topmost = true,
                SystemDecorations = SystemDecorations.None,
                Background = Brushes.Transparent,
                TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent },
                WindowStartupLocation = WindowStartupLocation.Manual,
                Content = new Border
                {
                    Background = CekmeceZeminFirca,
                    BorderBrush = KenarFirca,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10),
                    Child = govde,
                },
            };
            // This covers Escape when focus is outside the text box, such as on a button.
            _sohbetPencere.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    e.Handled = true;
                    SohbetGizle();
                }
            };
        }

        /// <summary>
        /// This builds the preview card window, 320 wide to match the width passed to
        /// AltPencereKonumlandir. The two labels are filled in each time OnizlemeGoster runs.
        /// </summary>
        private void OnizlemePenceresiOlustur()
        {
            _lblOnizlemeKim = new TextBlock
            {
                Foreground = new SolidColorBrush(Color.Parse("#93C5FD")),
                FontSize = 11,
                FontWeight = FontWeight.Bold,
            };
            _lblOnizlemeMetin = new TextBlock
            {
                Foreground = MetinFirca,
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxLines = 2,
                TextWrapping = TextWrapping.Wrap,
            };

            var icerik = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children =
                {
                    new StackPanel
                    {
                        Spacing = 2,
                        Children = { _lblOnizlemeKim, _lblOnizlemeMetin },
                    },
                },
            };
            var yanitlaAnahtari = new TextBlock
            {
                Text = "Yanıtla →",
                Foreground = new SolidColorBrush(Color.Parse("#60A5FA")),
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0),
            };
            Grid.SetColumn(yanitlaAnahtari, 1);
            icerik.Children.Add(yanitlaAnahtari);

            var kart = new Border
            {
                Background = CekmeceZeminFirca,
                BorderBrush = VurguKenarFirca,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(12, 8),
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = icerik,
            };
            // Pressing anywhere on the card opens the full chat. SohbetGoster would hide the
            // preview anyway, but it is hidden first here.
            kart.PointerPressed += (_, _) =>
            {
                OnizlemeGizle();
                SohbetGoster();
            };

            _onizlemePencere = new Window
            {
                Title = "RentaZa Uzaktan Bağlı — Bildirim",
                Width = 320,
                Height = 64,
                CanResize = false,
                ShowInTaskbar = false,
                Topmost = true,
                SystemDecorations = SystemDecorations.None,
                Background = Brushes.Transparent,
                TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent },
                WindowStartupLocation = WindowStartupLocation.Manual,
                Content = kart,
            };
        }

        /// <summary>
        /// This appends one bubble, right-aligned and green when benim is true, left-aligned
        /// otherwise, with the sender, the local time and a copy button. It then scrolls to the
        /// bottom.
        /// </summary>
        private void BalonEkle(bool benim, string kim, string metin)
        {
            // The list exists only after PencereleriHazirla. Before that, and after TumunuKapat,
            // the bubble is dropped.
            if (_mesajListesi == null)
            {
                return;
            }

            // The timestamp is the local time the bubble is added, in 24-hour form, for example
            // "14:05". It is not the time the message was sent.
            string saat = DateTime.Now.ToString("HH:mm");
            var kopyala = new Button
            {
                Content = "📋",
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(4, 0),
                FontSize = 10.5,
                Foreground = SolukFirca,
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            ToolTip.SetTip(kopyala, "Mesajı Kopyala");
            // Each copy button copies the text captured for its own bubble. It does nothing when
            // the chat window has no clipboard.
            kopyala.Click += async (_, _) =>
            {
                try
                {
                    if (_sohbetPencere?.Clipboard != null)
                    {
                        await _sohbetPencere.Clipboard.SetTextAsync(metin);
                    }
                }
                catch
                {
                    // Pano erişilemezse mesaj yine de balonda görünür.
                }
            };

            var ustSatir = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                Children =
                {
                    new TextBlock
                    {
                        Text = kim,
                        FontSize = 10.5,
                        FontWeight = FontWeight.Bold,
                        Foreground = benim
                            ? new SolidColorBrush(Color.Parse("#86EFAC"))
                            : new SolidColorBrush(Color.Parse("#93C5FD")),
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                },
            };
            var zaman = new TextBlock
            {
                Text = saat,
                FontSize = 10,
                Foreground = SolukFirca,
                Margin = new Thickness(8, 0, 2, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(zaman, 1);
            ustSatir.Children.Add(zaman);

            Grid.SetColumn(kopyala, 2);
            ustSatir.Children.Add(kopyala);

            // The corner next to the speaker's side is nearly square: bottom-right for own
            // messages and bottom-left for the other side. MaxWidth keeps long text wrapping
            // inside the 350-wide window.
            var balon = new Border
            {
                Background = benim ? BenimBalonFirca : KarsiBalonFirca,
                CornerRadius = benim
                    ? new CornerRadius(10, 10, 2, 10)
                    : new CornerRadius(10, 10, 10, 2),
                Padding = new Thickness(10, 6),
                MaxWidth = 285,
                HorizontalAlignment = benim ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                Child = new StackPanel
                {
                    Spacing = 3,
                    Children =
                    {
                        ustSatir,
                        new SelectableTextBlock
                        {
                            Text = metin,
                            Foreground = MetinFirca,
                            FontSize = 12.5,
                            TextWrapping = TextWrapping.Wrap,
                        },
                    },
                },
            };
            _mesajListesi.Children.Add(balon);

            // The scroll is queued at background priority so that it runs after the new bubble has
            // been measured. Scrolling at once could stop short of the new last bubble.
            Dispatcher.UIThread.Post(
                () => _kaydirici?.ScrollToEnd(),
                DispatcherPriority.Background
            );
        }

        /// <summary>
        /// Both the typed text and the quick replies pass through here. The local bubble is added
        /// before the send callback runs, so a failing send still leaves the message shown.
        /// </summary>
        private void MesajGonder(string? ham)
        {
            // Null and whitespace-only input send nothing. For example, "  ok " becomes "ok", and
            // "   " returns early.
            string metin = (ham ?? "").Trim();
            if (metin.Length == 0)
            {
                return;
            }

            // Only the typed text that was sent is cleared; a quick reply leaves the draft.
            if (_txtGiris != null && ham == _txtGiris.Text)
            {
                // The untrimmed input is compared, so typed text is cleared only when it was
                // passed unchanged from the box.
                _txtGiris.Text = "";
            }

            // Outgoing bubbles are always labelled "Ben", whatever the callback does with the
            // text.
            BalonEkle(true, "Ben", metin);
            try
            {
                // The trimmed text is sent. If no callback is set, the message only appears
                // locally.
                _gonderici?.Invoke(metin);
            }
            catch
            {
                // Kanal kapanmış olabilir; yerel balon zaten eklendiği için akış tıkanmaz.
            }

            // Focus goes back to the box so the user can keep typing after a quick-reply click.
            _txtGiris?.Focus();
        }

        /// <summary>
        /// This toggles on the _sohbetAcik flag, not on window visibility.
        /// </summary>
        private void SohbetAcKapa()
        {
            if (_sohbetAcik)
            {
                SohbetGizle();
            }
            else
            {
                SohbetGoster();
            }
        }

        /// <summary>
        /// Opening the chat clears the unread counter and refreshes the badges before the window
        /// appears. It also closes any preview, which would overlap the chat in the same spot.
        /// </summary>
        private void SohbetGoster()
        {
            if (_sohbetPencere == null)
            {
                return;
            }

            // The preview and the chat are placed at the same spot under the strip, so only one is
            // shown at a time.
            OnizlemeGizle();
            _sohbetAcik = true;
            _okunmamis = 0;
            GorunumuTazele();
            // The chat is placed before Show so it appears straight at the right position under
            // the strip.
            AltPencereKonumlandir(_sohbetPencere, 350);
            if (!_sohbetPencere.IsVisible)
            {
                _sohbetPencere.Show();
            }

            // Activate and Focus let the user type at once, even though the strip itself is never
            // activated.
            _sohbetPencere.Activate();
            _txtGiris?.Focus();
        }

        /// <summary>
        /// The flag is cleared and the badges refreshed even if the window is already null or Hide
        /// fails.
        /// </summary>
        private void SohbetGizle()
        {
            _sohbetAcik = false;
            try
            {
                _sohbetPencere?.Hide();
            }
            catch
            {
                // Pencere kapanırken platform kaynağı zaten serbest kalmış olabilir.
            }

            GorunumuTazele();
        }

        /// <summary>
        /// The preview is placed under the strip and kept visible for 4.5 seconds after the latest
        /// message. A new message replaces the text and restarts the full interval.
        /// </summary>
        private void OnizlemeGoster(string kim, string metin)
        {
            if (
                _onizlemePencere == null
                || _lblOnizlemeKim == null
                || _lblOnizlemeMetin == null
            )
            {
                return;
            }

            // The prefix is added only in the preview, not to the sender name in the bubble.
            _lblOnizlemeKim.Text = "💬 " + kim;
            _lblOnizlemeMetin.Text = metin;
            AltPencereKonumlandir(_onizlemePencere, 320);
            if (!_onizlemePencere.IsVisible)
            {
                _onizlemePencere.Show();
            }

            // The old timer is stopped so that a tick scheduled for an earlier message cannot hide
            // the newer one early.
            _onizlemeSayac?.Stop();
            _onizlemeSayac = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(4500) };
            _onizlemeSayac.Tick += (_, _) => OnizlemeGizle();
            _onizlemeSayac.Start();
        }

        /// <summary>
        /// Stopping the timer first means a hidden preview gets no later tick, whether it was
        /// hidden by a click or by SohbetGoster.
        /// </summary>
        private void OnizlemeGizle()
        {
            _onizlemeSayac?.Stop();
            try
            {
                _onizlemePencere?.Hide();
            }
            catch
            {
                // Önizleme herhangi bir anda platform tarafından kapatılmış olabilir.
            }
        }

        /// <summary>
        /// Each call starts a fresh 4-second, one-shot collapse. The tick stops its own timer, so
        /// it fires at most once per start.
        /// </summary>
        private void OtoDaraltBaslat()
        {
            _otoDaralt?.Stop();
            _otoDaralt = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(4000) };
            _otoDaralt.Tick += (_, _) =>
            {
                _otoDaralt?.Stop();
                // The collapse is skipped if the user has interacted, the chat is open, or the
                // strip is already narrow. A later session increase clears _kullaniciDokundu and
                // arms it again.
                if (_kullaniciDokundu || _sohbetAcik || !_barAcik)
                {
                    return;
                }

                _barAcik = false;
                GorunumuTazele();
                BarKonumlandir();
            };
            _otoDaralt.Start();
        }

        /// <summary>
        /// This is the only place that maps state to visuals. It sets which body is shown, the
        /// window size, the status and counter text, and both badges from _barAcik, _oturumSayisi,
        /// _isimler and _okunmamis.
        /// </summary>
        private void GorunumuTazele()
        {
            if (_barPencere == null || _acikGovde == null || _darGovde == null)
            {
                return;
            }

            _acikGovde.IsVisible = _barAcik;
            _darGovde.IsVisible = !_barAcik;
            // These sizes must match the body heights, 40 and 26. The widths are also what the
            // positioning code multiplies by the screen scale.
            _barPencere.Width = _barAcik ? 390 : 124;
            _barPencere.Height = _barAcik ? 40 : 26;

            if (_lblDurum != null)
            {
                // One session, or a count forced to 0 or 1, shows "Uzaktan Bağlı". With 3 sessions
                // and the names "A, B", the label reads "3 Uzak Bağlantı · A, B".
                string baglantiMetni = _oturumSayisi <= 1
                    ? "Uzaktan Bağlı"
                    : $"{_oturumSayisi} Uzak Bağlantı";
                _lblDurum.Text = string.IsNullOrWhiteSpace(_isimler)
                    ? baglantiMetni
                    : baglantiMetni + " · " + _isimler;
            }

            if (_lblDarSayi != null)
            {
                _lblDarSayi.Text = $"▼ {_oturumSayisi}";
            }

            bool mesajVar = _okunmamis > 0;
            // Above nine the badge is capped: 12 unread shows "9+". Zero hides both badges, even
            // though their text is set to "0".
            string rozetMetni = _okunmamis > 9 ? "9+" : _okunmamis.ToString();
            if (_rozetAcik != null && _lblRozetAcik != null)
            {
                _rozetAcik.IsVisible = mesajVar;
                _lblRozetAcik.Text = rozetMetni;
            }

            if (_rozetDar != null && _lblRozetDar != null)
            {
                _rozetDar.IsVisible = mesajVar;
                _lblRozetDar.Text = rozetMetni;
            }
        }

        /// <summary>
        /// The strip is pinned to the top of the primary screen's work area and moved only
        /// sideways. A 0 or negative X is treated as unplaced, and the strip is centred.
        /// </summary>
        private void BarKonumlandir()
        {
            if (_barPencere == null)
            {
                return;
            }

            Screen? ekran = _barPencere.Screens.Primary;
            // When no primary screen is reported, this fixed rectangle and a scale of 1 are used
            // instead.
            PixelRect alan = ekran?.WorkingArea ?? new PixelRect(0, 0, 1440, 900);
            int genislik = (int)
                Math.Round(_barPencere.Width * (ekran?.Scaling ?? 1.0));
            // Logical width is turned into pixels using the screen scale. For example, with a work
            // area at X=0 and width 1440, scale 2 and the 390 strip, the width is 780 and the
            // centre X is (1440-780)/2 = 330. An already placed X is clamped so the strip stays
            // fully inside the work area.
            int yeniX =
                _barPencere.Position.X <= 0
                    ? alan.X + (alan.Width - genislik) / 2
                    : Math.Clamp(
                        _barPencere.Position.X,
                        alan.X,
                        Math.Max(alan.X, alan.Right - genislik)
                    );
            // Y always snaps back to the top of the work area, whatever the current Y is.
            _barPencere.Position = new PixelPoint(yeniX, alan.Y);

            // An open chat follows the strip. An open preview is not moved here.
            if (_sohbetAcik && _sohbetPencere != null)
            {
                AltPencereKonumlandir(_sohbetPencere, 350);
            }
        }

        /// <summary>
        /// The given window is centred under the strip, 6 pixels below it, and kept at least 8
        /// pixels inside the work area's left and right edges. dipGenislik must equal that window's
        /// logical width.
        /// </summary>
        private void AltPencereKonumlandir(Window alt, int dipGenislik)
        {
            if (_barPencere == null)
            {
                return;
            }

            Screen? ekran = _barPencere.Screens.Primary;
            double olcek = ekran?.Scaling ?? 1.0;
            PixelRect alan = ekran?.WorkingArea ?? new PixelRect(0, 0, 1440, 900);
            // All three widths are turned into pixels with one scale, because the positions are in
            // pixels.
            int barGenislik = (int)Math.Round(_barPencere.Width * olcek);
            int barYukseklik = (int)Math.Round(_barPencere.Height * olcek);
            int altGenislik = (int)Math.Round(dipGenislik * olcek);
            // At scale 1, with the strip at X=330 and 390 wide and a 350 chat window, x = 330 + 20
            // = 350. The Math.Max keeps the upper bound from falling below the lower bound on a
            // very narrow work area.
            int x = Math.Clamp(
                _barPencere.Position.X + (barGenislik - altGenislik) / 2,
                alan.X + 8,
                Math.Max(alan.X + 8, alan.Right - altGenislik - 8)
            );
            // The strip's own top position is used, not the work area, so a strip that has not
            // been placed yet gives an unplaced Y here too.
            int y = _barPencere.Position.Y + barYukseklik + 6;
            alt.Position = new PixelPoint(x, y);
        }

        /// <summary>
        /// A left-button press records where the drag started and stops the auto-collapse. Whether
        /// it becomes a drag or a click is decided later, by the move and release handlers.
        /// </summary>
        private void BarPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (_barPencere == null)
            {
                return;
            }

            // Other buttons are ignored, so a right-click neither starts a drag nor expands the
            // strip.
            PointerPointProperties ozellikler = e.GetCurrentPoint(_barPencere).Properties;
            if (!ozellikler.IsLeftButtonPressed)
            {
                return;
            }

            // Any press on the strip cancels the pending collapse for this session.
            _kullaniciDokundu = true;
            _otoDaralt?.Stop();
            _surukleniyor = false;
            // Both points are in screen pixels, so dx in the move handler stays valid while the
            // window itself moves under the pointer.
            _basFare = _barPencere.PointToScreen(e.GetPosition(_barPencere));
            _basPencereX = _barPencere.Position.X;
        }

        /// <summary>
        /// Horizontal pointer movement moves the strip, and vertical movement is ignored. Nothing
        /// moves until the pointer has gone more than 5 pixels from the press point.
        /// </summary>
        private void BarPointerMoved(object? sender, PointerEventArgs e)
        {
            if (_barPencere == null)
            {
                return;
            }

            PointerPointProperties ozellikler = e.GetCurrentPoint(_barPencere).Properties;
            if (!ozellikler.IsLeftButtonPressed)
            {
                return;
            }

            PixelPoint aktif = _barPencere.PointToScreen(e.GetPosition(_barPencere));
            int dx = aktif.X - _basFare.X;
            // The 5-pixel threshold keeps a small wobble during a click from counting as a drag. A
            // move of 4 pixels still counts as a click on release.
            if (!_surukleniyor && Math.Abs(dx) > 5)
            {
                _surukleniyor = true;
            }

            if (_surukleniyor)
            {
                Screen? ekran = _barPencere.Screens.Primary;
                PixelRect alan = ekran?.WorkingArea ?? new PixelRect(0, 0, 1440, 900);
                // The new X is the X at press time plus the total offset, not an accumulated step.
                // It is clamped like in BarKonumlandir; for example, with the work area right edge
                // at 1440 and a 780-pixel strip, X cannot pass 660.
                int yeniX = Math.Clamp(
                    _basPencereX + dx,
                    alan.X,
                    Math.Max(
                        alan.X,
                        alan.Right - (int)Math.Round(_barPencere.Width * (ekran?.Scaling ?? 1.0))
                    )
                );
                // Dragging resets Y to the top of the work area as well.
                _barPencere.Position = new PixelPoint(yeniX, alan.Y);
                if (_sohbetAcik && _sohbetPencere != null)
                {
                    AltPencereKonumlandir(_sohbetPencere, 350);
                }
            }
        }

        /// <summary>
        /// A release that ends a drag does nothing else. A release without a drag on the narrow tab
        /// expands the strip.
        /// </summary>
        private void BarPointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            // Returning here keeps a drag from also counting as a click that expands the strip.
            if (_surukleniyor)
            {
                _surukleniyor = false;
                return;
            }

            // An already expanded strip ignores the click. Its buttons have their own handlers.
            if (!_barAcik)
            {
                _barAcik = true;
                GorunumuTazele();
                BarKonumlandir();
                // Expanding with unread messages opens the chat straight away, which also clears
                // the counter.
                if (_okunmamis > 0)
                {
                    SohbetGoster();
                }
            }
        }

        /// <summary>
        /// Stops both timers, resets the counters and closes all three windows, each in its own try
        /// so that one failure does not stop the rest. The message list controls are rebuilt with
        /// new windows on the next use.
        /// </summary>
        private void TumunuKapat()
        {
            _otoDaralt?.Stop();
            _onizlemeSayac?.Stop();
            _oturumSayisi = 0;
            _okunmamis = 0;
            _sohbetAcik = false;
            try
            {
                _onizlemePencere?.Close();
            }
            catch {}
            try
            {
                _sohbetPencere?.Close();
            }
            catch {}
            try
            {
                _barPencere?.Close();
            }
            catch {}
            // Nulling the fields makes the next PencereleriHazirla build fresh windows instead of
            // reusing closed ones.
            _onizlemePencere = null;
            _sohbetPencere = null;
            _barPencere = null;
        }

        /// <summary>
        /// Dispose only queues the same close as OturumBitti. It can be called from any thread, and
        /// the windows close later on the UI thread.
        /// </summary>
        public void Dispose()
        {
            OturumBitti();
        }
    }
}
