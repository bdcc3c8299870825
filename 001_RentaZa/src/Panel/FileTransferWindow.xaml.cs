/*
 * Runs a two-pane file manager for one remote session: one list shows the remote host's folders,
 * filled from ConsoleClient file-list events, and the other shows the local disk, read directly
 * through System.IO. Keyboard shortcuts, type-ahead search, copy/paste and drag-and-drop between
 * the panes all lead into DownloadRemoteFilesAsync or UploadLocalFiles, which ask once about name
 * clashes before any transfer starts. Remote mkdir, rename and delete requests carry an operation
 * id, and their replies are matched back through pending TaskCompletionSource entries. Progress,
 * completion and clash events from the client are marshalled to the dispatcher and update
 * TransferRow objects in _tumAktarimlar, from which one row is picked for the transfer strip.
 * Closing asks for confirmation while transfers run, then unsubscribes every client event and
 * closes the session when the window owns it.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using RentaZa.Core;
using RentaZa.Core.Files;
using RentaZa.Core.Protocol;
using Brushes = System.Windows.Media.Brushes;
using Clipboard = System.Windows.Clipboard;
using Point = System.Windows.Point;

namespace RentaZa.Panel;

public partial class FileTransferWindow : Window
{
    /// <summary>
    /// Shared client; the handlers attached to its events in the constructor are detached in
    /// OnClosed.
    /// </summary>
    private readonly ConsoleClient _client;
    /// <summary>
    /// Every client event that carries a session id is compared with this value, and events for
    /// other sessions are dropped.
    /// </summary>
    private readonly Guid _sessionId;
    private readonly ObservableCollection<FileRow> _remote = new();
    private readonly ObservableCollection<FileRow> _local = new();
    /// <summary>
    /// Holds at most one row, the one AktifSatiriGuncelle chooses for the transfer strip.
    /// </summary>
    private readonly ObservableCollection<TransferRow> _transfers = new();
    /// <summary>
    /// Every row of the current round of transfers; AddTransfer clears it when a new transfer
    /// starts and none of the earlier ones is still running.
    /// </summary>
    private readonly List<TransferRow> _tumAktarimlar = [];
    /// <summary>
    /// Looks up a row by transfer id for progress, completion, clash and cancel events; entries are
    /// added here and never removed in this class.
    /// </summary>
    private readonly Dictionary<Guid, TransferRow> _transferMap = new();
    /// <summary>
    /// Transfer that last reported progress; it is cleared when that transfer completes or is
    /// cancelled.
    /// </summary>
    private Guid? _aktifTransferId;
    private DispatcherTimer? _temizlemeTimer;
    private int _activeCount;
    /// <summary>
    /// An empty value means the remote pane is showing the drive list rather than a folder.
    /// </summary>
    private string _remotePath = "";
    private readonly bool _ownsSession;
    /// <summary>
    /// Set while the drive combos are refilled from code, so their SelectionChanged handlers do not
    /// start a navigation.
    /// </summary>
    private bool _suppressDriveCombo;
    /// <summary>
    /// An empty value means the local pane is showing the drive list.
    /// </summary>
    private string _localPath = "";

    private readonly DispatcherTimer _p2pTimer;
    /// <summary>
    /// Counts timer ticks so the background P2P attempt runs on every fifth one.
    /// </summary>
    private int _p2pTickSayac;

    /// <summary>
    /// Type-ahead state: tick of the last keystroke, the list it went to, and the accumulated
    /// search text.
    /// </summary>
    private long _sonAramaTick;
    private ListView? _sonAramaListe;
    private string _aramaMetni = "";
    /// <summary>
    /// Rows captured by Ctrl+C and which pane they came from; Ctrl+V reads these rather than the
    /// current selection.
    /// </summary>
    private List<FileRow> _kopyaKaynak = [];
    private bool _kopyaUzaktan;
    /// <summary>
    /// Set once closing has been confirmed and transfers cancelled, so OnClosing does not ask
    /// again.
    /// </summary>
    private bool _kapatmaOnaylandi;

    /// <summary>Yanıtı beklenen uzak dosya işlemleri, OpId'ye göre.</summary>
    private readonly Dictionary<string, TaskCompletionSource<FileOpResponseMessage>> _bekleyenIslem = new();
    /// <summary>
    /// One speed meter per transfer, created on its first progress report with a known total and
    /// dropped on completion.
    /// </summary>
    private readonly Dictionary<Guid, AktarimHizOlcer> _hizOlcerler = new();
    /// <summary>
    /// Tick of the last UI update per transfer, used for throttling; it is read before the work
    /// moves to the dispatcher, hence the lock around it.
    /// </summary>
    private readonly Dictionary<Guid, long> _sonArayuzGuncelleme = new();
    public FileTransferWindow(ConsoleClient client, Guid sessionId,
        string deviceName = "", bool ownsSession = false)
    {
        InitializeComponent();
        SurukleBirakIzni.Bagla(this);
        FlowDirection = Loc.Flow;
        _client = client;
        _sessionId = sessionId;
        _ownsSession = ownsSession;
        // With no device name the label is left empty instead of showing a bare dash.
        lblTarget.Text = string.IsNullOrWhiteSpace(deviceName) ? "" : "— " + deviceName;

        lstRemote.ItemsSource = _remote;
        lstLocal.ItemsSource = _local;
        lstTransfers.ItemsSource = _transfers;

        // Each handler attached here has a matching removal in OnClosed; a new one needs the same,
        // or it keeps firing after the window is gone.
        _client.FileListReceived += OnRemoteList;
        _client.SessionKeyReady += OnSessionKeyReady;
        _client.FileOpResult += OnFileOpResult;
        _client.FileProgress += OnProgress;
        _client.FileCompleted += OnCompleted;
        _client.FileExists += OnExists;

        // Pencere açıkken 2 sn'de bir P2P nefesi gönderilir, her 5 tikte bir de arka planda P2P denenir.
        _p2pTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(2) };
        _p2pTimer.Tick += (_, _) =>
        {
            _client.P2pNefesGonder(_sessionId);
            // With a 2-second interval, every fifth tick means a background P2P attempt about
            // every 10 seconds.
            if (++_p2pTickSayac % 5 == 0)
                _client.P2pArkaPlanDene(_sessionId);

            // Liste henüz gelmediyse yeniden iste.
            if (_remote.Count == 0 && string.IsNullOrEmpty(_remotePath))
                _client.RequestFileListAsync(_sessionId);
        };
        _p2pTimer.Start();

        // The first request has no path, so the remote side answers with its drives, and the local
        // pane starts at drives as well.
        Loaded += (_, _) =>
        {
            txtRemotePath.Text = Loc.T("Drives"); // ilk ziyaret dizin değil, drive'lar
            _client.RequestFileListAsync(_sessionId);
            LoadLocalDrives();
        };
    }

    /// <summary>
    /// When the session key becomes ready, a drive-list request is repeated if the pane is still
    /// empty; the check runs on the dispatcher because _remote is bound to the UI.
    /// </summary>
    private void OnSessionKeyReady(Guid sid)
    {
        if (sid != _sessionId) return;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_remote.Count == 0 && string.IsNullOrEmpty(_remotePath))
                _client.RequestFileListAsync(_sessionId);
        }));
    }

    // ---------------------------------------------------- Remote side ----

    private void OnRemoteDrives(object sender, RoutedEventArgs e) => _client.RequestFileListAsync(_sessionId);
    /// <summary>
    /// A null path asks for the drive list when the pane is at drive level.
    /// </summary>
    private void OnRemoteRefresh(object sender, RoutedEventArgs e)
        => _client.RequestFileListAsync(_sessionId, string.IsNullOrEmpty(_remotePath) ? null : _remotePath);

    private void OnRemoteDriveSelected(object sender, SelectionChangedEventArgs e)
    {
        // Skips selection changes made by SyncRemoteDriveCombo itself.
        if (_suppressDriveCombo) return;
        if (cmbRemoteDrive.SelectedItem is string kok && !string.IsNullOrWhiteSpace(kok))
            _client.RequestFileListAsync(_sessionId, kok);
    }

    /// <summary>
    /// Enter in the remote path box sends the typed path; _remotePath changes only when a
    /// successful reply reaches OnRemoteList.
    /// </summary>
    private void OnRemotePathKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        var yol = txtRemotePath.Text.Trim();
        // An empty box or the localized drives label typed back returns to the drive list.
        if (string.IsNullOrEmpty(yol) || string.Equals(yol, Loc.T("Drives"), StringComparison.OrdinalIgnoreCase))
            _client.RequestFileListAsync(_sessionId);
        else
            _client.RequestFileListAsync(_sessionId, yol);
    }

    private void OnRemoteUp(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_remotePath)) return;
        // Trailing backslashes are trimmed first, so "C:\Data\Logs\" yields the parent "C:\Data";
        // at a drive root the parent is empty or null and the drive list is requested.
        var parent = Path.GetDirectoryName(_remotePath.TrimEnd('\\'));
        _client.RequestFileListAsync(_sessionId, string.IsNullOrEmpty(parent) ? null : parent);
    }

    private void OnRemoteDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (lstRemote.SelectedItem is FileRow row && row.IsDirectory)
            _client.RequestFileListAsync(_sessionId, row.FullPath);
    }

    /// <summary>
    /// Applies a listing reply; Invoke blocks the raising thread until the pane has been updated.
    /// </summary>
    private void OnRemoteList(Guid sid, FileListResponseMessage resp)
    {
        if (sid != _sessionId) return;
        Dispatcher.Invoke(() =>
        {
            if (!resp.Ok)
            {
                Bildirim.Uyari(this, resp.Error ?? Loc.T("Msg_FolderOpenFail"));
                // On failure the box is reset to the last good path, discarding whatever path the
                // user typed.
                txtRemotePath.Text = string.IsNullOrEmpty(_remotePath) ? Loc.T("Drives") : _remotePath;
                return;
            }
            _remotePath = resp.Path ?? "";
            txtRemotePath.Text = string.IsNullOrEmpty(_remotePath) ? Loc.T("Drives") : _remotePath;
            _remote.Clear();
            // The old rows are cleared before the new entries are added, so the pane shows only
            // the latest listing.
            foreach (var e in resp.Entries) _remote.Add(FileRow.FromRemote(e));

            // Runs after _remotePath is updated, because the combo sync reads it.
            SyncRemoteDriveCombo(resp);
        });
    }

    /// <summary>Drive listesinde hostun C:, D: … köklerini doldurur (path alanında gereksiz yazı yok).</summary>
    private void SyncRemoteDriveCombo(FileListResponseMessage resp)
    {
        // The flag is reset in finally, so an exception here cannot leave the combo permanently
        // ignored.
        _suppressDriveCombo = true;
        try
        {
            if (string.IsNullOrEmpty(_remotePath))
            {
                // At drive level the combo takes the drive roots from the listing; it is replaced
                // only when at least one root was found, so a listing without drives keeps the
                // previous roots.
                var kokler = resp.Entries.Where(x => x.IsDrive && !string.IsNullOrWhiteSpace(x.FullPath))
                    .Select(x => x.FullPath).ToList();
                if (kokler.Count > 0) cmbRemoteDrive.ItemsSource = kokler;
                cmbRemoteDrive.SelectedItem = null;
                return;
            }

            // Inside a folder the combo selects that folder's root; for "D:\Music" the root is
            // "D:\", which is appended to the list if it is not already there.
            var kok = Path.GetPathRoot(_remotePath);
            if (string.IsNullOrEmpty(kok)) return;

            var liste = (cmbRemoteDrive.ItemsSource as IEnumerable<string>)?.ToList() ?? [];
            if (!liste.Any(x => string.Equals(x, kok, StringComparison.OrdinalIgnoreCase)))
            {
                liste.Add(kok);
                cmbRemoteDrive.ItemsSource = liste;
            }
            cmbRemoteDrive.SelectedItem = liste.FirstOrDefault(x => string.Equals(x, kok, StringComparison.OrdinalIgnoreCase));
        }
        finally { _suppressDriveCombo = false; }
    }

    // ---------------------------------------------- A-Z panel itemsearch ----

    /// <summary>Ctrl/Alt'sız yazılan karakterle, odaklı listede ada göre hızlı arama yapar.</summary>
    private void OnPanelTextInput(object sender, TextCompositionEventArgs e)
    {
        // Type-ahead on plain printable characters; Ctrl and Alt combinations are left for the
        // shortcuts in OnPanelKey.
        if (string.IsNullOrEmpty(e.Text)) return;
        var mods = Keyboard.Modifiers;
        if ((mods & (ModifierKeys.Control | ModifierKeys.Alt)) != 0) return;
        var ch = e.Text[0];
        if (char.IsControl(ch)) return;

        // The sender decides which pane and which backing collection are searched.
        var isRemote = ReferenceEquals(sender, lstRemote);
        var liste = isRemote ? lstRemote : lstLocal;
        var kaynak = isRemote ? _remote : _local;
        if (kaynak.Count == 0) return;

        ListedeAramaYap(liste, kaynak, e.Text);
        // Marked handled so the keystroke goes no further once the search has used it.
        e.Handled = true;
    }

    /// <summary>
    /// Aynı listede 1 sn içinde yazılanlar aranan metne eklenir. Hep aynı harf yazılıyorsa o harfle başlayan
    /// sonraki satıra geçilir; eklenen metinle eşleşme yoksa yalnız son yazılanla yeniden denenir.
    /// </summary>
    private void ListedeAramaYap(ListView liste, ObservableCollection<FileRow> kaynak, string eklenen)
    {
        // Environment.TickCount64 is in milliseconds, so the window below is one second.
        var simdi = Environment.TickCount64;
        // A keystroke continues the current search only in the same list and within 1000 ms of the
        // previous one.
        var ayniPencere = ReferenceEquals(_sonAramaListe, liste)
            && simdi - _sonAramaTick <= 1000;
        _sonAramaListe = liste;
        _sonAramaTick = simdi;

        // Aday arama metni: aynı pencerede mevcut metne eklenen, değilse yalnız eklenen metin.
        var yeniArama = ayniPencere ? _aramaMetni + eklenen : eklenen;

        // With no selection the index is -1, so a "+1" start becomes row 0.
        var basSatirIndeks = liste.SelectedItem is FileRow su
            ? kaynak.IndexOf(su)
            : -1;

        // Aynı harf tekrarı: o harfle başlayan sonraki satıra geç.
        if (yeniArama.Length > 1
            && yeniArama.All(c => Char.ToUpperInvariant(c) == Char.ToUpperInvariant(yeniArama[0])))
        {
            var harf = yeniArama[0].ToString();
            var cevrilen = BaslayanBul(kaynak, harf, basSatirIndeks + 1);
            if (cevrilen is not null)
            {
                _aramaMetni = yeniArama;
                SatiriSecVeGoster(liste, cevrilen);
                return;
            }
        }

        // Aranan metinle başlayan satır; metne ekleme yapılıyorsa seçili satırdan başlanır.
        var baslayan = BaslayanBul(kaynak, yeniArama, ayniPencere ? Math.Max(0, basSatirIndeks) : basSatirIndeks + 1);
        if (baslayan is not null)
        {
            _aramaMetni = yeniArama;
            SatiriSecVeGoster(liste, baslayan);
            return;
        }

        // Birleşik metin tutmadı — yalnız son yazılanla dene.
        if (ayniPencere && eklenen.Length > 0)
        {
            baslayan = BaslayanBul(kaynak, eklenen, basSatirIndeks + 1);
            if (baslayan is not null)
            {
                _aramaMetni = eklenen;
                SatiriSecVeGoster(liste, baslayan);
            }
        }
    }

    /// <summary>baslangicIndeks'ten başlayıp sona gelince başa sararak, adı onek ile başlayan ilk satırı bulur.</summary>
    private static FileRow? BaslayanBul(ObservableCollection<FileRow> kaynak, string onek, int baslangicIndeks)
    {
        // Visits each row once, starting at baslangicIndeks and wrapping with the modulo, so a
        // start equal to Count wraps to row 0; names are compared case-insensitively in the
        // current culture.
        var sayi = kaynak.Count;
        if (sayi == 0) return null;
        for (int i = 0; i < sayi; i++)
        {
            var sira = (baslangicIndeks + i) % sayi;
            var row = kaynak[sira];
            if (row.Name.StartsWith(onek, StringComparison.CurrentCultureIgnoreCase))
                return row;
        }
        return null;
    }

    private static void SatiriSecVeGoster(ListView liste, FileRow hedef)
    {
        // The multi-selection is cleared first, so only the found row stays selected.
        liste.SelectedItems.Clear();
        liste.SelectedItem = hedef;
        liste.ScrollIntoView(hedef);
        // ContainerFromItem yields no ListViewItem when the row's container is not generated, and
        // the focus step is then skipped.
        if (liste.ItemContainerGenerator.ContainerFromItem(hedef) is ListViewItem lvi)
            lvi.Focus();
    }

    /// <summary>
    /// Panel kısayolları: F2 yeniden adlandır, Del sil, F5 yenile, Backspace üst dizin, Enter aç / indir-yükle,
    /// Ctrl+A tümünü seç, Ctrl+C kopyala, Ctrl+V yapıştır. Hızlı aramanın hemen ardından Space aranan metne boşluk ekler.
    /// </summary>
    private void OnPanelKey(object sender, KeyEventArgs e)
    {
        var remote = ReferenceEquals(sender, lstRemote);
        var liste = remote ? lstRemote : lstLocal;
        var kaynak = remote ? _remote : _local;
        var ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;

        // Space typed within one second of a type-ahead keystroke in this list is added to the
        // search text, so names with spaces can be searched; otherwise Space keeps its normal
        // handling.
        if (e.Key == Key.Space && !ctrl && ReferenceEquals(_sonAramaListe, liste)
            && Environment.TickCount64 - _sonAramaTick <= 1000)
        {
            ListedeAramaYap(liste, kaynak, " ");
            e.Handled = true;
            return;
        }

        switch (e.Key)
        {
            case Key.F2: // yeniden adlandır
                if (remote) OnRemoteRename(sender, new RoutedEventArgs());
                else OnLocalRename(sender, new RoutedEventArgs());
                break;
            case Key.Delete: // sil
                if (remote) OnRemoteDelete(sender, new RoutedEventArgs());
                else OnLocalDelete(sender, new RoutedEventArgs());
                break;
            case Key.F5: // yenile
                if (remote) OnRemoteRefresh(sender, new RoutedEventArgs());
                else OnLocalRefresh(sender, new RoutedEventArgs());
                break;
            case Key.Back: // üst dizin
                if (remote) OnRemoteUp(sender, new RoutedEventArgs());
                else OnLocalUp(sender, new RoutedEventArgs());
                break;
            case Key.Enter: // dizine gir / indir-yükle
                // Enter with no row selected leaves the switch through break and is still marked
                // handled.
                if (liste.SelectedItem is not FileRow r) break;
                // Drives and folders are opened in their own pane; a file is sent to the opposite
                // pane by download or upload.
                if (r.IsDirectory || r.IsDrive)
                {
                    if (remote) _client.RequestFileListAsync(_sessionId, r.FullPath);
                    else LoadLocal(r.FullPath);
                }
                else if (remote) OnDownload(sender, new RoutedEventArgs());
                else OnUpload(sender, new RoutedEventArgs());
                break;
            case Key.A when ctrl: // tümünü seç
                liste.SelectAll();
                break;
            case Key.C when ctrl: // kopyala
                // The copy skips drive rows but keeps folders, because uploads send folders while
                // downloads skip them in Yapistir.
                _kopyaKaynak = liste.SelectedItems.Cast<FileRow>().Where(r => !r.IsDrive).ToList();
                _kopyaUzaktan = remote;
                if (_kopyaKaynak.Count > 0)
                    Bildirim.Bilgi(this, Loc.T("Fo_Copied", _kopyaKaynak.Count));
                break;
            case Key.V when ctrl: // yapıştır: karşı panele indir / yükle
                Yapistir(remote);
                break;
            // Any other key returns unhandled, so the list keeps its default behaviour for it.
            default:
                return;
        }
        e.Handled = true;
    }

    /// <summary>
    /// hedefUzak is the pane where Ctrl+V was pressed; pasting into the pane the rows came from is
    /// refused.
    /// </summary>
    private void Yapistir(bool hedefUzak)
    {
        if (_kopyaKaynak.Count == 0)
        {
            Bildirim.Uyari(this, Loc.T("Fo_NothingCopied"));
            return;
        }
        if (_kopyaUzaktan == hedefUzak)
        {
            Bildirim.Uyari(this, Loc.T("Fo_SamePanel"));
            return;
        }
        if (hedefUzak)
        {
            // Toward the remote side, files and folders alike go to UploadLocalFiles.
            UploadLocalFiles(_kopyaKaynak.Select(r => r.FullPath));
            return;
        }
        // Toward the local side, folders are counted and reported as skipped, and only files are
        // downloaded.
        var klasorSayi = _kopyaKaynak.Count(r => r.IsDirectory);
        var dosyalar = _kopyaKaynak.Where(r => !r.IsDirectory).ToList();
        if (klasorSayi > 0) Bildirim.Uyari(this, Loc.T("Fo_FoldersSkipped", klasorSayi));
        if (dosyalar.Count == 0) return;
        _ = DownloadRemoteFilesAsync(dosyalar.Select(r => (r.FullPath, r.Name)));
    }

    /// <summary>
    /// Completes the pending request whose OpId matches the reply; replies with unknown ids, such
    /// as late ones after a timeout or the unregistered mkdir from KlasoruYukle, are ignored.
    /// </summary>
    private void OnFileOpResult(FileOpResponseMessage yanit)
    {
        TaskCompletionSource<FileOpResponseMessage>? bekleyen;
        lock (_bekleyenIslem)
        {
            // Lookup and removal happen under one lock, so a reply and a timeout cannot both claim
            // the same entry.
            if (!_bekleyenIslem.TryGetValue(yanit.OpId, out bekleyen)) return;
            _bekleyenIslem.Remove(yanit.OpId);
        }
        // The result is set outside the lock, so continuations of the awaiting handler do not run
        // while the lock is held.
        bekleyen.TrySetResult(yanit);
    }

    /// <summary>Uzak dosya işlemini gönderir ve yanıtı en çok 30 sn bekler; hata olursa kullanıcıya bildirir.</summary>
    private async Task<bool> UzakIslemAsync(string op, string yol, string yeniAd = "")
    {
        // The entry is registered before sending, so a reply that arrives before the await below
        // still finds it.
        var opId = Guid.NewGuid().ToString();
        var tcs = new TaskCompletionSource<FileOpResponseMessage>();
        lock (_bekleyenIslem) _bekleyenIslem[opId] = tcs;

        try
        {
            await _client.SendFileOpAsync(_sessionId, opId, op, yol, yeniAd);
        }
        catch
        {
            lock (_bekleyenIslem) _bekleyenIslem.Remove(opId);
            Bildirim.Hata(this, Loc.T("Fo_Fail", Loc.T("Fo_E_io")));
            return false;
        }

        // Waits up to 30 seconds; on timeout the entry is removed, so a reply that arrives later
        // is dropped by OnFileOpResult.
        if (await Task.WhenAny(tcs.Task, Task.Delay(TimeSpan.FromSeconds(30))) != tcs.Task)
        {
            lock (_bekleyenIslem) _bekleyenIslem.Remove(opId);
            Bildirim.Hata(this, Loc.T("Fo_Fail", Loc.T("Fo_E_timeout")));
            return false;
        }

        var yanit = await tcs.Task;
        if (yanit.Ok) return true;

        // The error code selects a localized text by key "Fo_E_" plus the code, so "exists"
        // becomes Fo_E_exists and a null code falls back to Fo_E_io; for "io" a non-blank Detail
        // from the remote side is shown as it is.
        var mesaj = Loc.T("Fo_E_" + (yanit.Error ?? "io"));
        if (yanit.Error == "io" && !string.IsNullOrWhiteSpace(yanit.Detail))
            mesaj = yanit.Detail;
        Bildirim.Hata(this, Loc.T("Fo_Fail", mesaj));
        return false;
    }

    private async void OnRemoteNewFolder(object sender, RoutedEventArgs e)
    {
        // A new folder needs an open folder; at drive level there is no parent to create it in.
        if (string.IsNullOrEmpty(_remotePath))
        {
            Bildirim.Uyari(this, Loc.T("Fo_NeedFolder"));
            return;
        }
        var ad = Prompt.AskText(this, Loc.T("Fo_NewFolder"), Loc.T("Fo_NewFolderPrompt"), Loc.T("Fo_NewFolderDefault"));
        if (string.IsNullOrWhiteSpace(ad)) return;
        // The listing is refreshed only when the remote side confirms the folder was created.
        if (await UzakIslemAsync("mkdir", Path.Combine(_remotePath, ad.Trim())))
            _client.RequestFileListAsync(_sessionId, _remotePath);
    }

    private async void OnRemoteRename(object sender, RoutedEventArgs e)
    {
        // Rename works on exactly one selected row.
        if (lstRemote.SelectedItems.Count != 1 || lstRemote.SelectedItem is not FileRow row)
        {
            Bildirim.Uyari(this, Loc.T("Fo_SelectOne"));
            return;
        }
        var yeni = Prompt.AskText(this, Loc.T("Fo_Rename"), Loc.T("Fo_RenamePrompt"), row.Name);
        // A blank answer, a cancelled prompt or an unchanged name does nothing.
        if (string.IsNullOrWhiteSpace(yeni) || yeni.Trim() == row.Name) return;
        // Only the full old path and the new name are sent; building the target path is left to
        // the remote side.
        if (await UzakIslemAsync("rename", row.FullPath, yeni.Trim()))
            _client.RequestFileListAsync(_sessionId, _remotePath);
    }

    private async void OnRemoteDelete(object sender, RoutedEventArgs e)
    {
        var secili = lstRemote.SelectedItems.OfType<FileRow>().ToList();
        if (secili.Count == 0)
        {
            Bildirim.Uyari(this, Loc.T("Fo_SelectSome"));
            return;
        }
        if (!SilmeyiOnayla(secili, uzak: true)) return;
        var hepsi = true;
        // Deletes one item at a time and stops at the first failure, which UzakIslemAsync has
        // already reported.
        foreach (var row in secili)
        {
            if (!await UzakIslemAsync("delete", row.FullPath))
            {
                hepsi = false;
                break;
            }
        }
        // The listing is refreshed even after a failure, so items deleted before it disappear from
        // the pane.
        _client.RequestFileListAsync(_sessionId, _remotePath);
        if (hepsi) Bildirim.Bilgi(this, Loc.T("Fo_Deleted", secili.Count));
    }

    /// <summary>Silme onayı ister; en çok 12 öğe adıyla listelenir, fazlası sayıyla özetlenir.</summary>
    private bool SilmeyiOnayla(List<FileRow> secili, bool uzak)
    {
        // At most 12 names are listed; with 15 selected the summary ends with "… +3".
        var ozet = string.Join("\n", secili.Take(12).Select(r => (r.IsDirectory ? "📁  " : "📄  ") + r.Name));
        if (secili.Count > 12)
            ozet += $"\n… +{secili.Count - 12}";
        return Prompt.Onayla(this, Loc.T("Fo_Delete"), Loc.T(uzak ? "Fo_DeleteBodyRemote" : "Fo_DeleteBodyLocal", secili.Count),
            Loc.T("Fo_DeleteAction"), dangerous: true, ozet + "\n\n" + Loc.T("Fo_DeleteWarn"));
    }

    // ---------------------------------------------------- Local side ----

    private void OnLocalNewFolder(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_localPath))
        {
            Bildirim.Uyari(this, Loc.T("Fo_NeedFolder"));
            return;
        }
        var ad = Prompt.AskText(this, Loc.T("Fo_NewFolder"), Loc.T("Fo_NewFolderPrompt"), Loc.T("Fo_NewFolderDefault"));
        if (string.IsNullOrWhiteSpace(ad)) return;
        try
        {
            var hedef = Path.Combine(_localPath, ad.Trim());
            // A file or a folder with the same name counts as a clash.
            if (Directory.Exists(hedef) || File.Exists(hedef))
            {
                Bildirim.Hata(this, Loc.T("Fo_Fail", Loc.T("Fo_E_exists")));
                return;
            }
            Directory.CreateDirectory(hedef);
            LoadLocal(_localPath);
        }
        catch (Exception ex) { Bildirim.Hata(this, Loc.T("Fo_Fail", ex.Message.Split('\n')[0])); }
    }

    private void OnLocalRename(object sender, RoutedEventArgs e)
    {
        if (lstLocal.SelectedItems.Count != 1 || lstLocal.SelectedItem is not FileRow row)
        {
            Bildirim.Uyari(this, Loc.T("Fo_SelectOne"));
            return;
        }
        var yeni = Prompt.AskText(this, Loc.T("Fo_Rename"), Loc.T("Fo_RenamePrompt"), row.Name);
        if (string.IsNullOrWhiteSpace(yeni) || yeni.Trim() == row.Name) return;
        try
        {
            yeni = yeni.Trim();
            // Invalid file-name characters are rejected before any path is built.
            if (yeni.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                Bildirim.Hata(this, Loc.T("Fo_Fail", Loc.T("Fo_E_badname")));
                return;
            }
            var ustDizin = Path.GetDirectoryName(row.FullPath);
            // A row with no parent directory, such as a drive root, is left unchanged without a
            // message.
            if (string.IsNullOrEmpty(ustDizin)) return;
            var hedefYol = Path.Combine(ustDizin, yeni);
            // A change of letter case alone finds the item itself, which is no clash.
            if (!yeni.Equals(row.Name, StringComparison.OrdinalIgnoreCase) && (Directory.Exists(hedefYol) || File.Exists(hedefYol)))
            {
                Bildirim.Hata(this, Loc.T("Fo_Fail", Loc.T("Fo_E_exists")));
                return;
            }
            // Folders and files need different move calls; the new path keeps the same parent
            // directory.
            if (row.IsDirectory) Directory.Move(row.FullPath, hedefYol);
            else File.Move(row.FullPath, hedefYol);
            LoadLocal(_localPath);
        }
        catch (Exception ex) { Bildirim.Hata(this, Loc.T("Fo_Fail", ex.Message.Split('\n')[0])); }
    }

    private void OnLocalDelete(object sender, RoutedEventArgs e)
    {
        var secili = lstLocal.SelectedItems.OfType<FileRow>().ToList();
        if (secili.Count == 0)
        {
            Bildirim.Uyari(this, Loc.T("Fo_SelectSome"));
            return;
        }
        if (!SilmeyiOnayla(secili, uzak: false)) return;
        var silinen = 0;
        // Deletes folders recursively, stops at the first failure, and counts only the items
        // actually removed for the success message.
        foreach (var row in secili)
        {
            try
            {
                if (row.IsDirectory) Directory.Delete(row.FullPath, recursive: true);
                else File.Delete(row.FullPath);
                silinen++;
            }
            catch (Exception ex)
            {
                Bildirim.Hata(this, Loc.T("Fo_Fail", ex.Message.Split('\n')[0]));
                break;
            }
        }
        // The folder is reloaded in every case, so the pane matches the disk after a partial
        // delete.
        LoadLocal(_localPath);
        if (silinen > 0) Bildirim.Bilgi(this, Loc.T("Fo_Deleted", silinen));
    }

    private void OnLocalDrives(object sender, RoutedEventArgs e) => LoadLocalDrives();

    private void OnLocalRefresh(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_localPath))
            LoadLocalDrives();
        else
            LoadLocal(_localPath);
    }

    private void OnLocalDriveSelected(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressDriveCombo) return;
        if (cmbLocalDrive.SelectedItem is string kok && !string.IsNullOrWhiteSpace(kok))
            LoadLocal(kok);
    }

    private void OnLocalPathKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        var yol = txtLocalPath.Text.Trim();
        if (string.IsNullOrEmpty(yol) || string.Equals(yol, Loc.T("Drives"), StringComparison.OrdinalIgnoreCase))
            LoadLocalDrives();
        else
            LoadLocal(yol);
    }

    private void OnLocalUp(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_localPath)) return;
        // At a drive root the parent is empty or null, and the pane returns to the drive list.
        var parent = Path.GetDirectoryName(_localPath.TrimEnd('\\'));
        if (string.IsNullOrEmpty(parent))
            LoadLocalDrives();
        else
            LoadLocal(parent);
    }

    private void OnLocalDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Local drive rows have IsDirectory set, so a double-click opens drives as well as
        // folders.
        if (lstLocal.SelectedItem is FileRow row && row.IsDirectory)
            LoadLocal(row.FullPath);
    }

    private void LoadLocalDrives()
    {
        _localPath = "";
        txtLocalPath.Text = Loc.T("Drives");
        _local.Clear();
        // Any drive whose row cannot be built is left out instead of aborting the whole list.
        foreach (var drive in DriveInfo.GetDrives())
        {
            try { _local.Add(FileRow.FromLocalDrive(drive)); }
            catch { /* ignore */ }
        }
        SyncLocalDriveCombo();
    }

    /// <summary>
    /// Replaces the local pane with the folder's contents, folders first, then files, leaving out
    /// hidden and system entries.
    /// </summary>
    private void LoadLocal(string path)
    {
        try
        {
            var dir = new DirectoryInfo(path);
            // A path that does not exist falls back to the drive list instead of reporting an
            // error.
            if (!dir.Exists) { LoadLocalDrives(); return; }
            _localPath = dir.FullName;
            txtLocalPath.Text = dir.FullName;
            _local.Clear();
            foreach (var d in dir.GetDirectories())
            {
                if ((d.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0) continue;
                try { _local.Add(FileRow.FromLocalDir(d)); } catch { /* ignore */ }
            }
            foreach (var f in dir.GetFiles())
            {
                if ((f.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0) continue;
                try { _local.Add(FileRow.FromLocalFile(f)); } catch { /* ignore */ }
            }
            SyncLocalDriveCombo();
        }
        catch (Exception ex)
        {
            // Errors while opening or reading the folder are shown as a warning, and the path box
            // shows the stored path.
            Bildirim.Uyari(this, Loc.T("Msg_FolderOpenFailEx", ex.Message));
            txtLocalPath.Text = string.IsNullOrEmpty(_localPath) ? Loc.T("Drives") : _localPath;
        }
    }

    private void SyncLocalDriveCombo()
    {
        _suppressDriveCombo = true;
        try
        {
            var kokler = new List<string>();
            // The drive list is rebuilt on every call; drives whose root cannot be read are
            // skipped.
            foreach (var d in DriveInfo.GetDrives())
            {
                try { kokler.Add(d.RootDirectory.FullName); } catch { /* not ready */ }
            }
            cmbLocalDrive.ItemsSource = kokler;

            if (string.IsNullOrEmpty(_localPath))
            {
                cmbLocalDrive.SelectedItem = null;
                return;
            }
            var kok = Path.GetPathRoot(_localPath);
            // The current folder's root is matched case-insensitively; with no match nothing is
            // selected.
            cmbLocalDrive.SelectedItem = kokler.FirstOrDefault(x => string.Equals(x, kok, StringComparison.OrdinalIgnoreCase));
        }
        finally { _suppressDriveCombo = false; }
    }

    // ------------------------------------------------ Download / Upload ----

    private async void OnDownload(object sender, RoutedEventArgs e)
    {
        // Only files are downloaded; folders and drives in the selection are ignored.
        var files = lstRemote.SelectedItems.Cast<FileRow>()
            .Where(r => !r.IsDirectory && !r.IsDrive)
            .ToList();
        if (files.Count == 0)
        {
            Bildirim.Bilgi(this, Loc.T("Msg_SelectRemoteFiles"), 3200);
            return;
        }

        await DownloadRemoteFilesAsync(files.Select(r => (r.FullPath, r.Name)));
    }

    /// <summary>
    /// Uzak dosyaları açık yerel klasöre indirir. Yerelde aynı adlı öğeler varsa tek seferde sorulur:
    /// İptal hiçbirini indirmez, Atla çakışanları listeden çıkarır.
    /// </summary>
    private async Task DownloadRemoteFilesAsync(IEnumerable<(string RemotePath, string Name)> files)
    {
        // Downloads need an open local folder to write into.
        if (string.IsNullOrEmpty(_localPath))
        {
            Bildirim.Bilgi(this, Loc.T("Msg_OpenLocalFolderFirst"), 3200);
            return;
        }

        var liste = files.ToList();
        if (liste.Count == 0) return;

        // A clash is any existing local file or folder with the same name in the open folder.
        var varolanlar = liste.Where(f => File.Exists(Path.Combine(_localPath, f.Name))
                                       || Directory.Exists(Path.Combine(_localPath, f.Name))).ToList();
        if (varolanlar.Count > 0)
        {
            var karar = TekSeferdeCakismaSor(varolanlar.Select(c => c.Name).ToList());
            // Cancel stops the whole batch; Skip removes the clashing names, and any other answer
            // keeps them.
            if (karar == Prompt.CakismaKarari.Iptal) return;
            if (karar == Prompt.CakismaKarari.Atla)
            {
                var atlanan = new HashSet<string>(varolanlar.Select(c => c.Name), StringComparer.OrdinalIgnoreCase);
                liste = liste.Where(f => !atlanan.Contains(f.Name)).ToList();
                if (liste.Count == 0) return;
            }
        }

        foreach (var (remotePath, name) in liste)
        {
            var yerel = Path.Combine(_localPath, name);
            // Overwrite is requested only for names that clashed, so after Skip every call passes
            // false; each download is awaited before the next starts, and its row is added once
            // the id returns.
            var tid = await _client.DownloadFileAsync(_sessionId, remotePath, yerel, uzerineYaz: varolanlar.Contains((remotePath, name)));
            AddTransfer(tid, name, gelen: true);
        }
    }

    private void OnUpload(object sender, RoutedEventArgs e)
    {
        // Folders are allowed here, unlike downloads; only drive rows are dropped.
        var files = lstLocal.SelectedItems.Cast<FileRow>()
            .Where(r => !r.IsDrive)
            .ToList();
        if (files.Count == 0)
        {
            Bildirim.Bilgi(this, Loc.T("Msg_SelectLocalFiles"), 3200);
            return;
        }

        UploadLocalFiles(files.Select(r => r.FullPath));
    }

    /// <summary>
    /// Yerel dosya ve klasörleri açık uzak klasöre yükler; klasörler ağacıyla gönderilir.
    /// Uzakta aynı adlı öğeler varsa tek seferde sorulur: İptal hiçbirini yüklemez, Atla çakışanları çıkarır,
    /// Üzerine yaz hepsini üzerine yazar.
    /// </summary>
    private void UploadLocalFiles(IEnumerable<string> localPaths)
    {
        // Uploads need an open remote folder as their target.
        if (string.IsNullOrEmpty(_remotePath))
        {
            Bildirim.Bilgi(this, Loc.T("Msg_EnterRemoteFolderFirst"), 3200);
            return;
        }

        // Blank paths and paths that no longer exist are dropped before clash checking.
        var liste = localPaths.Where(p => !string.IsNullOrWhiteSpace(p)
                                        && (File.Exists(p) || Directory.Exists(p))).ToList();
        if (liste.Count == 0) return;

        // Clashes are judged against the remote listing on screen, which belongs to _remotePath;
        // names are compared case-insensitively.
        var uzakMevcutAdlar = new HashSet<string>(_remote.Select(r => r.Name), StringComparer.OrdinalIgnoreCase);
        // Trailing separators are trimmed so a folder path like "C:\Photos\" yields the name
        // "Photos".
        var cakisanAdlar = liste
            .Select(p => Path.GetFileName(p.TrimEnd('\\', '/')))
            .Where(ad => !string.IsNullOrEmpty(ad) && uzakMevcutAdlar.Contains(ad))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var uzerineYaz = false;
        var toplu = new DosyaCakismasi.Toplu();
        if (cakisanAdlar.Count > 0)
        {
            var karar = TekSeferdeCakismaSor(cakisanAdlar);
            if (karar == Prompt.CakismaKarari.Iptal) return;
            if (karar == Prompt.CakismaKarari.Atla)
            {
                var atlaSet = new HashSet<string>(cakisanAdlar, StringComparer.OrdinalIgnoreCase);
                liste = liste.Where(p => !atlaSet.Contains(Path.GetFileName(p.TrimEnd('\\', '/')))).ToList();
                // The Skip decision is recorded for this batch before any upload starts.
                toplu.Karar = Prompt.CakismaKarari.Atla;
                if (liste.Count == 0) return;
            }
            else if (karar == Prompt.CakismaKarari.UzerineYaz)
            {
                uzerineYaz = true;
                // Overwrite is both recorded for this batch and passed to every UploadFile call below,
                // including those inside folders.
                toplu.Karar = Prompt.CakismaKarari.UzerineYaz;
            }
        }

        // Remote paths are joined with a backslash; trimming the parent avoids a doubled separator
        // at a root, so "D:\" and "a.txt" give "D:\a.txt".
        var uzakUstKlasor = _remotePath.TrimEnd('\\');
        foreach (var yerel in liste)
        {
            // Each path is uploaded as a single file or as a whole folder tree.
            if (File.Exists(yerel))
            {
                var ad = Path.GetFileName(yerel);
                var uzakYol = uzakUstKlasor + "\\" + ad;
                var tid = _client.UploadFile(_sessionId, yerel, uzakYol, uzerineYaz: uzerineYaz);
                AddTransfer(tid, ad, gelen: false, toplu);
            }
            else if (Directory.Exists(yerel))
                KlasoruYukle(yerel, uzakUstKlasor, uzerineYaz, toplu);
        }
    }

    /// <summary>Klasörü uzakta oluşturur ve içindeki gizli/sistem olmayan tüm dosyaları alt klasörleriyle yükler.
    /// Tek bir dosyadaki hata diğerlerini durdurmaz.</summary>
    private void KlasoruYukle(string yerelKlasor, string uzakUstKlasor, bool uzerineYaz, DosyaCakismasi.Toplu toplu)
    {
        try
        {
            var kok = new DirectoryInfo(yerelKlasor);
            if (!kok.Exists) return;
            // Example: local "C:\Work\Docs" with remote parent "D:\In" gives "D:\In\Docs", and
            // "C:\Work\Docs\a\b.txt" goes to "D:\In\Docs\a\b.txt".
            var uzakKok = uzakUstKlasor + "\\" + kok.Name;
            _ = _client.SendFileOpAsync(_sessionId, Guid.NewGuid().ToString(), "mkdir", uzakKok);

            foreach (var dosya in kok.EnumerateFiles("*", SearchOption.AllDirectories))
            {
                try
                {
                    // Only each file's own attributes are checked; files inside a hidden folder
                    // are still uploaded unless they are hidden themselves.
                    if ((dosya.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0) continue;
                    var bagil = Path.GetRelativePath(kok.FullName, dosya.FullName);
                    var uzakHedef = uzakKok + "\\" + bagil;
                    // The transfer row shows "Docs\a\b.txt" rather than just "b.txt".
                    var gorunur = kok.Name + "\\" + bagil; // transfer listesinde klasör adıyla gösterilir
                    var tid = _client.UploadFile(_sessionId, dosya.FullName, uzakHedef, uzerineYaz: uzerineYaz);
                    AddTransfer(tid, gorunur, gelen: false, toplu);
                }
                catch { /* tek dosya tüm işlemi durdurmasın */ }
            }
        }
        catch { /* okunamayan kök atlanır */ }
    }

    /// <summary>Çakışan adları tek bir soruyla sorar (Atla / Üzerine yaz / İptal); en çok 8 ad listelenir.</summary>
    private Prompt.CakismaKarari TekSeferdeCakismaSor(List<string> cakisanAdlar)
    {
        // A single clash uses the one-name heading; at most 8 names are listed and the rest are
        // summarized as "… +n".
        var baslik = cakisanAdlar.Count == 1 ? Loc.T("Fo_ConflictOne", cakisanAdlar[0]) : Loc.T("Fo_ConflictMany", cakisanAdlar.Count);
        var govde = string.Join("\n", cakisanAdlar.Take(8).Select(a => "•  " + a));
        if (cakisanAdlar.Count > 8) govde += $"\n… +{cakisanAdlar.Count - 8}";
        govde += "\n\n" + Loc.T("Fo_ConflictAsk");
        // permitLater is false, and only the Karar part of the answer is used.
        return Prompt.CakismaSor(this, Loc.T("FileTransfer"), baslik, govde, permitLater: false).Karar;
    }

    // --------------------------------------------------------- Drag & drop ----

    private const string RemoteFilesFormat = "RentaZaRemoteFiles";

    /// <summary>
    /// Mouse-down position in window coordinates, compared in ShouldStartDrag.
    /// </summary>
    private Point _dragStart;
    /// <summary>
    /// Set while DoDragDrop runs, so mouse moves during the drag do not start another one.
    /// </summary>
    private bool _dragging;

    /// <summary>Sürükleme yalnız bir satırın üzerinde başlatılmışsa başlar (boş alan veya kaydırma çubuğu değil).</summary>
    private bool _dragKaynakSatir;

    private static bool SatirUzerindeMi(object? kaynak)
    {
        // Walks up the visual tree from the clicked element: reaching a ListViewItem means a row,
        // while a ScrollBar or the top of the tree means no drag.
        for (var o = kaynak as System.Windows.DependencyObject; o is not null; o = System.Windows.Media.VisualTreeHelper.GetParent(o))
        {
            if (o is ListViewItem) return true;
            if (o is System.Windows.Controls.Primitives.ScrollBar) return false;
        }
        return false;
    }

    private void OnRemoteMouseDown(object sender, MouseButtonEventArgs e)
    {
        // GetPosition(null) measures against the window, matching the measurement in
        // ShouldStartDrag.
        _dragStart = e.GetPosition(null);
        _dragKaynakSatir = SatirUzerindeMi(e.OriginalSource);
    }

    private void OnLocalMouseDown(object sender, MouseButtonEventArgs e)
    {
        _dragStart = e.GetPosition(null);
        _dragKaynakSatir = SatirUzerindeMi(e.OriginalSource);
    }

    private void OnRemoteMouseMove(object sender, MouseEventArgs e)
    {
        if (!ShouldStartDrag(e)) return;
        // Only remote files can be dragged; folders and drives are excluded because downloads take
        // files only.
        var files = lstRemote.SelectedItems.Cast<FileRow>()
            .Where(r => !r.IsDirectory && !r.IsDrive)
            .Select(r => r.FullPath)
            .ToArray();
        if (files.Length == 0) return;

        // DoDragDrop blocks until the drop ends, and finally clears the flag even if it throws.
        _dragging = true;
        try
        {
            var data = new DataObject();
            data.SetData(RemoteFilesFormat, files);
            DragDrop.DoDragDrop(lstRemote, data, DragDropEffects.Copy);
        }
        finally { _dragging = false; }
    }

    private void OnLocalMouseMove(object sender, MouseEventArgs e)
    {
        if (!ShouldStartDrag(e)) return;
        // Local drags use the standard FileDrop format, which OnRemoteDrop accepts; folders are
        // included.
        var files = lstLocal.SelectedItems.Cast<FileRow>()
            .Where(r => !r.IsDrive)
            .Select(r => r.FullPath)
            .ToArray();
        if (files.Length == 0) return;

        _dragging = true;
        try
        {
            var data = new DataObject(DataFormats.FileDrop, files);
            DragDrop.DoDragDrop(lstLocal, data, DragDropEffects.Copy);
        }
        finally { _dragging = false; }
    }

    /// <summary>
    /// A drag starts only while the left button is down after a press on a row and the pointer has
    /// moved at least the system minimum drag distance on either axis.
    /// </summary>
    private bool ShouldStartDrag(MouseEventArgs e)
    {
        if (_dragging || !_dragKaynakSatir || e.LeftButton != MouseButtonState.Pressed) return false;
        var pos = e.GetPosition(null);
        return Math.Abs(pos.X - _dragStart.X) >= SystemParameters.MinimumHorizontalDragDistance ||
               Math.Abs(pos.Y - _dragStart.Y) >= SystemParameters.MinimumVerticalDragDistance;
    }

    private void OnLocalDragOver(object sender, DragEventArgs e)
    {
        // The local pane accepts only remote paths from this window's own format.
        e.Effects = e.Data.GetDataPresent(RemoteFilesFormat) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private async void OnLocalDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(RemoteFilesFormat) is not string[] remote || remote.Length == 0) return;
        // Each dropped path is paired with its last segment as the local file name.
        await DownloadRemoteFilesAsync(remote.Select(p => (p, Path.GetFileName(p.TrimEnd('\\')))));
    }

    private void OnRemoteDragOver(object sender, DragEventArgs e)
    {
        // The remote pane accepts any FileDrop, so files dragged from the local pane or from other
        // applications upload the same way.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnRemoteDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0) return;
        UploadLocalFiles(paths);
    }

    /// <summary>
    /// Registers a newly started transfer and refreshes the strip and the busy label.
    /// </summary>
    private void AddTransfer(Guid tid, string name, bool gelen, DosyaCakismasi.Toplu? toplu = null)
    {
        // The field may be null, hence the null-conditional call.
        _temizlemeTimer?.Stop();
        // Süren aktarım kalmadıysa önceki tur listeden temizlenir.
        if (_tumAktarimlar.Count > 0 && !_tumAktarimlar.Any(r => r.Suruyor))
            _tumAktarimlar.Clear();

        // New rows start as running and successful by TransferRow's defaults, with a blue bar.
        var row = new TransferRow
        {
            Id = tid,
            Name = name,
            Gelen = gelen,
            Toplu = toplu,
            Status = Loc.T("Starting"),
            Percent = 0,
            Bar = BlueBar
        };
        _transferMap[tid] = row;
        _tumAktarimlar.Add(row);
        _activeCount = _tumAktarimlar.Count(r => r.Suruyor);
        AktifSatiriGuncelle();
        UpdateBusy();
    }

    /// <summary>
    /// Aktarım şeridi tek satır gösterir: aktif aktarım; yoksa veri akan, yoksa süren ilk aktarım;
    /// o da yoksa son hatalı ya da son aktarım. Birden çok aktarımda sıra "n / toplam" olarak yazılır.
    /// </summary>
    private void AktifSatiriGuncelle()
    {
        TransferRow? secili = null;
        // Priority order: the transfer that reported last, then a running one that has moved
        // bytes, then any running one, then the last failed one, then the last row.
        if (_aktifTransferId is { } id && _transferMap.TryGetValue(id, out var aktifRow) && aktifRow.Suruyor)
            secili = aktifRow;
        secili ??= _tumAktarimlar.FirstOrDefault(r => r.Suruyor && r.Aktarilan > 0)
                    ?? _tumAktarimlar.FirstOrDefault(r => r.Suruyor)
                    ?? _tumAktarimlar.LastOrDefault(r => !r.Basarili)
                    ?? _tumAktarimlar.LastOrDefault();
        if (secili is null)
        {
            _transfers.Clear();
            pnlTransferBar.Visibility = Visibility.Collapsed;
            return;
        }
        var total = _tumAktarimlar.Count;
        var done = _tumAktarimlar.Count(r => !r.Suruyor);
        // Example: 5 rows, 2 finished and the chosen row running gives "3 / 5"; a finished row
        // shows the total count.
        var sira = secili.Suruyor ? Math.Min(total, done + 1) : total;
        secili.SiraMetni = total > 1 ? $"{sira} / {total}" : "";

        pnlTransferBar.Visibility = Visibility.Visible;
        // Satır değişmediyse koleksiyona dokunulmaz.
        if (_transfers.Count != 1 || !ReferenceEquals(_transfers[0], secili))
        {
            _transfers.Clear();
            _transfers.Add(secili);
        }
    }

    private void OnCancelTransfer(object sender, RoutedEventArgs e)
    {
        // The cancel button's Tag carries the transfer id; rows that are missing or already
        // finished are ignored.
        if (sender is not Button { Tag: Guid tid }) return;
        if (!_transferMap.TryGetValue(tid, out var row) || !row.Suruyor) return;
        // Clearing the clash flag and the running flag before asking the client to cancel makes
        // OnProgress drop any later reports for this id.
        row.CakismaBekliyor = false;
        row.Suruyor = false;
        row.Basarili = false;
        row.Percent = 0;
        row.Bar = RedBar;
        row.Status = Loc.T("Msg_TransferCancelled");
        if (_aktifTransferId == tid) _aktifTransferId = null;
        _client.CancelTransfer(_sessionId, tid);
        AktifSatiriGuncelle();
        UpdateBusy();
    }

    private void OnProgress(Guid tid, long current, long total)
    {
        // Arayüz her aktarım için en çok 160 ms'de bir güncellenir; son parça her zaman geçer.
        var now = Environment.TickCount64;
        // The final chunk, where current reaches a known total, bypasses the throttle.
        var gercekSon = total > 0 && current >= total;
        lock (_sonArayuzGuncelleme)
        {
            // Example: reports at 0, 100 and 200 ms; the one at 100 ms is dropped because less
            // than 160 ms has passed, and the one at 200 ms goes through.
            if (!gercekSon && _sonArayuzGuncelleme.TryGetValue(tid, out var son) && now - son < 160)
                return;
            _sonArayuzGuncelleme[tid] = now;
        }

        Dispatcher.BeginInvoke(() =>
        {
            if (!_transferMap.TryGetValue(tid, out var row)) return;
            // A row that is no longer running is ignored unless it is waiting for a clash
            // decision; then it is revived as running.
            if (!row.Suruyor)
            {
                // Çakışma kararı beklenen satır, aktarım yeniden akınca tekrar canlanır.
                if (!row.CakismaBekliyor) return;
                row.CakismaBekliyor = false;
                row.Suruyor = true;
                row.Basarili = true;
                row.Bar = BlueBar;
                // Re-adds the row if a new round cleared the list while it waited.
                if (!_tumAktarimlar.Contains(row)) _tumAktarimlar.Add(row);
            }

            _temizlemeTimer?.Stop();
            _aktifTransferId = tid;
            if (total > 0)
            {
                if (!_hizOlcerler.TryGetValue(tid, out var hiz)) _hizOlcerler[tid] = hiz = new AktarimHizOlcer();
                var (hizBps, kalanSn) = hiz.Guncelle(current, total);

                // Example: 512 MB of 2048 MB gives 25 percent.
                row.Percent = current * 100.0 / total;
                row.Aktarilan = current;
                row.Toplam = total;
                var hizMetni = AktarimHizOlcer.HizMetni(hizBps);
                var kalanMetni = AktarimHizOlcer.KalanMetni(kalanSn);
                row.Status = Format(current) + " / " + Format(total)
                    + (hizMetni.Length > 0 ? "  ·  " + hizMetni : "")
                    + (kalanMetni.Length > 0 ? "  ·  " + Loc.T("Transfer_Remaining", kalanMetni) : "");
            }
            else
            {
                // With an unknown total only the transferred byte count is shown.
                row.Status = Format(current);
            }
            AktifSatiriGuncelle();
            UpdateBusy();
        });
    }

    private void OnCompleted(Guid tid, string? path, bool ok, string? error)
    {
        // Invoke is synchronous, so the row is final before the raising thread continues.
        Dispatcher.Invoke(() =>
        {
            if (!_transferMap.TryGetValue(tid, out var row)) return;
            _hizOlcerler.Remove(tid);
            lock (_sonArayuzGuncelleme) _sonArayuzGuncelleme.Remove(tid);
            // Hedefte aynı adlı dosya varsa satır kullanıcının kararını bekler.
            row.CakismaBekliyor = !ok && error == Loc.T("Ft_ExistsRemote");
            row.Percent = 0;
            // A successful row is filled to its full size so ToplamlariTazele counts it
            // completely.
            if (ok && row.Toplam > 0)
                row.Aktarilan = row.Toplam;
            row.Basarili = ok;
            row.Bar = ok ? GreenBar : RedBar;
            row.Status = ok ? Loc.T("Ft_AllCompleted") : Loc.T("Error_X", error ?? "");
            row.Suruyor = false;
            if (_aktifTransferId == tid) _aktifTransferId = null;
            AktifSatiriGuncelle();
            UpdateBusy();

            // Başarılı aktarımdan sonra hedef tarafın listesi tazelenir.
            if (ok)
            {
                // After an upload the remote listing is refreshed; after a download the open local
                // folder is reloaded.
                if (!row.Gelen) _client.RequestFileListAsync(_sessionId, string.IsNullOrEmpty(_remotePath) ? null : _remotePath);
                else if (!string.IsNullOrEmpty(_localPath)) LoadLocal(_localPath);
            }
        });
    }

    private void UpdateBusy()
    {
        var aktifSay = _tumAktarimlar.Count(r => r.Suruyor);
        _activeCount = aktifSay;

        // The label shows the running count; if none is running, the status of the last failed row
        // in red; otherwise "all completed" in green; and blank when there are no rows.
        if (aktifSay > 0)
        {
            lblBusy.Foreground = BlueBar;
            lblBusy.Text = Loc.T("Busy_NTransfers", aktifSay);
        }
        else if (_tumAktarimlar.Count > 0)
        {
            // Son hatalı aktarım varsa onun durumu, yoksa "tamamlandı" gösterilir.
            var sonHatali = _tumAktarimlar.LastOrDefault(r => !r.Basarili);
            if (sonHatali is not null)
            {
                lblBusy.Foreground = RedBar;
                lblBusy.Text = sonHatali.Status;
            }
            else
            {
                lblBusy.Foreground = GreenBar;
                lblBusy.Text = Loc.T("Ft_AllCompleted");
            }
        }
        else
        {
            lblBusy.Text = "";
        }
        // Totals are refreshed on every busy update.
        ToplamlariTazele();
    }

    private void ToplamlariTazele()
    {
        long toplamAktarilan = 0, toplamBoyut = 0;
        var suruyor = false;
        // Example: A running at 30 of 100, B done with 50, and C failed with 40 give 80 of 150
        // with 70 remaining; C is not counted.
        foreach (var r in _tumAktarimlar)
        {
            if (r.Suruyor) suruyor = true;
            if (!r.Suruyor && !r.Basarili) continue;
            toplamAktarilan += r.Suruyor ? r.Aktarilan : r.Toplam;
            toplamBoyut += r.Toplam;
        }
        // Toplamlar yalnız süren aktarım varken gösterilir; hatalı/iptal edilenler sayılmaz.
        lblToplam.Text = (!suruyor || toplamBoyut <= 0)
            ? ""
            : Loc.T("Ft_Totals", Format(toplamAktarilan), Format(toplamBoyut), Format(Math.Max(0, toplamBoyut - toplamAktarilan)));
    }

    private static string Format(long bytes)
    {
        // Divides by 1024 until the value is below 1024 or the unit reaches TB, with at most one
        // decimal: 1536 becomes 1.5 KB and 5 becomes 5 B.
        string[] suf = { "B", "KB", "MB", "GB", "TB" };
        double d = bytes;
        var i = 0;
        while (d >= 1024 && i < suf.Length - 1) { d /= 1024; i++; }
        return $"{d:0.#} {suf[i]}";
    }

    private void OnExists(Guid tid, Guid sid, string yerel, string uzak)
    {
        // Called from the client's thread; events for other sessions are ignored.
        if (sid != _sessionId) return;
        // Satır karar bekliyor olarak işaretlenir; soru, satırın toplu isteğiyle DosyaCakismasi'na bırakılır.
        DosyaCakismasi.Toplu? toplu = null;
        // Invoke is synchronous, so the flag is set and the batch is read before
        // DosyaCakismasi.Sor runs; if the row is unknown the batch stays null.
        Dispatcher.Invoke(() =>
        {
            // The row is flagged on the UI thread, where its batch is also read; the question then
            // waits there as well.
            if (_transferMap.TryGetValue(tid, out var satir)) (satir.CakismaBekliyor, toplu) = (true, satir.Toplu);
        });
        DosyaCakismasi.Sor(this, toplu, tid, sid, yerel, uzak, _client);
    }

    /// <summary>
    /// Counts running rows in the current round, not all transfers ever started.
    /// </summary>
    public int AktifAktarimSayisi => _tumAktarimlar.Count(r => r.Suruyor);

    public bool AktifAktarimVarMi => _tumAktarimlar.Any(r => r.Suruyor);

    /// <summary>
    /// Builds up to six lines, each with a direction symbol, the name and, when the size is known,
    /// a clamped percentage; any further rows are summarized as "… +n".
    /// </summary>
    public IReadOnlyList<string> AktifAktarimOzeti()
    {
        var aktif = _tumAktarimlar.Where(r => r.Suruyor).ToList();
        var liste = new List<string>();
        foreach (var r in aktif.Take(6))
        {
            var yuzde = r.Toplam > 0 ? $"  (%{(int)Math.Clamp(r.Percent, 0, 100)})" : "";
            liste.Add(r.YonSimgesi + "  " + r.Name + yuzde);
        }
        if (aktif.Count > 6) liste.Add($"… +{aktif.Count - 6}");
        return liste;
    }

    /// <summary>Kullanıcı kapatmayı zaten onayladı; kapanışta tekrar sorulmaz, süren aktarımlar iptal edilir.</summary>
    public void TumAktarimlariIptalEtVeKapatmayaHazirla()
    {
        // Set first, so the OnClosing that follows skips the question.
        _kapatmaOnaylandi = true;
        // The list is copied with ToList before rows are changed; each row is marked finished
        // before its cancel, and a failing cancel does not stop the rest.
        foreach (var row in _tumAktarimlar.Where(x => x.Suruyor).ToList())
        {
            row.Suruyor = false;
            try { _client.CancelTransfer(_sessionId, row.Id); }
            catch { /* ignore */ }
        }
        _activeCount = 0;
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        base.OnClosing(e);
        // Nothing is asked when another handler already cancelled closing, when closing was
        // already confirmed, or when no transfer is running.
        if (e.Cancel || _kapatmaOnaylandi || !AktifAktarimVarMi) return;

        var aktifSayi = AktifAktarimSayisi;
        var ana = aktifSayi == 1
            ? Loc.T("FtCloseWarn_HeadOne")
            : Loc.T("FtCloseWarn_HeadMany", aktifSayi);
        if (!Prompt.Onayla(this, Loc.T("FtCloseWarn_Title"),
                ana,
                Loc.T("FtCloseWarn_ConfirmBtn"), dangerous: true,
                Loc.T("FtCloseWarn_BodyFileWin"),
                AktifAktarimOzeti()))
        {
            // Declining the prompt keeps the window open, and the transfers continue.
            e.Cancel = true;
            return;
        }
        TumAktarimlariIptalEtVeKapatmayaHazirla();
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // Timers stop first so no more ticks send P2P messages or list requests for this window.
        _p2pTimer.Stop();
        _temizlemeTimer?.Stop();
        // Each removal matches a subscription in the constructor.
        _client.FileListReceived -= OnRemoteList;
        _client.SessionKeyReady -= OnSessionKeyReady;
        _client.FileOpResult -= OnFileOpResult;
        _client.FileProgress -= OnProgress;
        _client.FileCompleted -= OnCompleted;
        _client.FileExists -= OnExists;
        // Pending remote operations are completed as I/O failures, so any handler still awaiting
        // UzakIslemAsync resumes.
        lock (_bekleyenIslem)
        {
            foreach (var bekleyen in _bekleyenIslem.Values)
                bekleyen.TrySetResult(new FileOpResponseMessage { Ok = false, Error = "io" });
            _bekleyenIslem.Clear();
        }
        if (_ownsSession)
            try
            {
                // Only a window that owns the session closes it; the returned task is not awaited,
                // and an exception thrown by the call is swallowed.
                _client.CloseSessionAsync(_sessionId, "user-closed");
            }
            catch
            {
            }
    }

    /// <summary>
    /// Shared brushes for progress bars, direction symbols and the busy label.
    /// </summary>
    private static readonly Brush BlueBar = new SolidColorBrush(Color.FromRgb(0x29, 0x80, 0xB9));
    private static readonly Brush GreenBar = new SolidColorBrush(Color.FromRgb(0x27, 0xAE, 0x60));
    private static readonly Brush RedBar = new SolidColorBrush(Color.FromRgb(0xC0, 0x39, 0x2B));

    /// <summary>
    /// Immutable row for either pane, built by one of the From factories.
    /// </summary>
    private sealed class FileRow
    {
        public string Icon { get; init; } = "";
        public string Name { get; init; } = "";
        public string FullPath { get; init; } = "";
        public bool IsDirectory { get; init; }
        public bool IsDrive { get; init; }
        public string SizeText { get; init; } = "";
        public string ModifiedText { get; init; } = "";

        /// <summary>
        /// Directories get no size text; the modified time comes from an ISO string through
        /// FormatIso.
        /// </summary>
        public static FileRow FromRemote(FileEntry e) => new()
        {
            Icon = e.IsDrive ? "💽" : e.IsDirectory ? "📁" : "📄",
            Name = e.Name,
            FullPath = e.FullPath,
            IsDirectory = e.IsDirectory,
            IsDrive = e.IsDrive,
            SizeText = e.IsDirectory ? "" : Format(e.Size),
            ModifiedText = FormatIso(e.ModifiedUtc),
        };

        /// <summary>
        /// Drives are also flagged as directories, so the navigation code opens them like folders;
        /// size is shown only when the drive is ready.
        /// </summary>
        public static FileRow FromLocalDrive(DriveInfo d) => new()
        {
            Icon = "💽",
            Name = d.Name,
            FullPath = d.RootDirectory.FullName,
            IsDirectory = true,
            IsDrive = true,
            SizeText = d.IsReady ? Format(d.TotalSize) : "",
            ModifiedText = ""
        };

        public static FileRow FromLocalDir(DirectoryInfo d) => new()
        {
            Icon = "📁",
            Name = d.Name,
            FullPath = d.FullName,
            IsDirectory = true,
            SizeText = "",
            ModifiedText = d.LastWriteTime.ToString("dd.MM.yyyy HH:mm")
        };

        public static FileRow FromLocalFile(FileInfo f) => new()
        {
            Icon = "📄",
            Name = f.Name,
            FullPath = f.FullName,
            IsDirectory = false,
            SizeText = Format(f.Length),
            ModifiedText = f.LastWriteTime.ToString("dd.MM.yyyy HH:mm")
        };

        private static string FormatIso(string? iso)
        {
            // A null or unparsable value gives an empty string; parsed values are shown in local
            // time.
            if (!DateTimeOffset.TryParse(iso, out var d)) return "";
            return d.LocalDateTime.ToString("dd.MM.yyyy HH:mm");
        }

        /// <summary>
        /// Returns the name, so the row appears as its name wherever it is turned into text.
        /// </summary>
        public override string ToString() => Name;
    }

    /// <summary>Aktarım satırının verisi; değişen alanlar INotifyPropertyChanged ile arayüze yansır.</summary>
    private sealed class TransferRow : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing fields; a new row starts as running and successful.
        /// </summary>
        private long _aktarilan;
        private long _toplam;
        private bool _suruyor = true;
        private bool _basarili = true;

        public string Name { get; init; } = "";
        public bool Gelen { get; init; }
        /// <summary>Yüklemenin ait olduğu toplu istek; çakışma kararı onunla sınırlıdır.</summary>
        public DosyaCakismasi.Toplu? Toplu { get; init; }

        /// <summary>Hedefte aynı adlı dosya olduğu için kullanıcının kararı bekleniyor.</summary>
        public bool CakismaBekliyor { get; set; }

        /// <summary>
        /// Finished rows show a check or an exclamation mark; running rows show a down arrow for
        /// incoming and an up arrow for outgoing.
        /// </summary>
        public string YonSimgesi => !Suruyor ? (Basarili ? "✓" : "!") : (Gelen ? "▼" : "▲");
        public Brush YonRengi => !Suruyor ? (Basarili ? GreenBar : RedBar) : (Gelen ? BlueBar : GreenBar);
        public long Aktarilan
        {
            get => _aktarilan;
            set { _aktarilan = value; OnChanged(nameof(Aktarilan)); }
        }
        public long Toplam
        {
            get => _toplam;
            set { _toplam = value; OnChanged(nameof(Toplam)); }
        }
        public Guid Id { get; init; }

        /// <summary>
        /// Besides its own name, each setter raises the computed properties that depend on the
        /// value, so their bindings refresh.
        /// </summary>
        public bool Basarili { get => _basarili; set { _basarili = value; OnChanged(nameof(Basarili)); OnChanged(nameof(YonSimgesi)); OnChanged(nameof(YonRengi)); OnChanged(nameof(YuzdeEtiketi)); } }
        public bool Suruyor { get => _suruyor; set { _suruyor = value; OnChanged(nameof(Suruyor)); OnChanged(nameof(IptalGorunur)); OnChanged(nameof(YonSimgesi)); OnChanged(nameof(YonRengi)); OnChanged(nameof(YuzdeEtiketi)); } }
        public Visibility IptalGorunur => Suruyor ? Visibility.Visible : Visibility.Collapsed;

        private string _status = ""; public string Status { get => _status; set { _status = value; OnChanged(); } }

        // Birden çok aktarımda "n / toplam" sırası.
        private string _siraMetni = ""; public string SiraMetni { get => _siraMetni; set { _siraMetni = value; OnChanged(); OnChanged(nameof(YuzdeEtiketi)); } }

        private double _percent;
        public double Percent
        {
            get => _percent;
            set { _percent = value; OnChanged(); OnChanged(nameof(DoluOran)); OnChanged(nameof(YuzdeEtiketi)); }
        }

        /// <summary>
        /// Running rows show the percentage, prefixed with "n / total" when set; finished rows show
        /// "all completed" on success and nothing on failure.
        /// </summary>
        public string YuzdeEtiketi => Suruyor
            ? (string.IsNullOrEmpty(SiraMetni) ? $"%{(int)Math.Clamp(Percent, 0, 100)}" : $"{SiraMetni}  ·  %{(int)Math.Clamp(Percent, 0, 100)}")
            : (Basarili ? Loc.T("Ft_AllCompleted") : "");

        // Çubuğun doluluk oranı, 0..1 aralığında.
        public double DoluOran => Math.Max(0.0, Math.Min(1.0, Percent / 100.0));

        private Brush _bar = BlueBar; public Brush Bar { get => _bar; set { _bar = value; OnChanged(); } }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name when no name is passed.
        /// </summary>
        private void OnChanged([System.Runtime.CompilerServices.CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
