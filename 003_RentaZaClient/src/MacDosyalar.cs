using RentaZa.Core.Files;
using RentaZa.Core.Protocol;
using RentaZa.Core.Wire;

namespace RentaZa.Client;

/// <summary>
/// Bir <see cref="MacOturum"/>'un dosya işleri (ajan tarafı): konsolun dosya penceresine sürücü
/// ve klasör listesi, klasör oluşturma / ad değiştirme / silme, indirmede dosyayı
/// <see cref="FileSender"/> ile gönderme, yüklemede <see cref="FileTransferManager"/> ile yazma.
/// </summary>
internal sealed class MacDosyalar
{
    private readonly Func<byte[], Task> _gonder;
    private readonly CancellationToken _ct;
    private readonly FileTransferManager _alici;

    /// <param name="gonder">İç yükü şifreleyip konsola gönderir.</param>
    /// <param name="ct">Oturum bitince indirmeleri durdurur.</param>
    public MacDosyalar(Func<byte[], Task> gonder, CancellationToken ct)
    {
        _gonder = gonder;
        _ct = ct;
        _alici = new FileTransferManager(m => KayitYolu(m.TargetPath)) { KarsiyaGonder = (_, yuk) => gonder(yuk) };
    }

    /// <summary>Dosya mesajlarını işler; diğer türleri yok sayar.</summary>
    public void Isle(byte[] ic)
    {
        switch (Codec.PeekPeerType(ic))
        {
            // Listing and file operations can take long; they must not hold up the hub's receive loop.
            case PeerType.FileListRequest:
                var liste = Codec.DecodePeer<FileListRequestMessage>(ic);
                _ = Task.Run(() => _gonder(Codec.EncodePeer(PeerType.FileListResponse, Listele(liste.Path))));
                break;
            case PeerType.FileOpRequest:
                var islem = Codec.DecodePeer<FileOpRequestMessage>(ic);
                _ = Task.Run(() => _gonder(Codec.EncodePeer(PeerType.FileOpResponse, Uygula(islem))));
                break;
            case PeerType.FileDownloadRequest:
                _ = Task.Run(() => GonderAsync(Codec.DecodePeer<FileDownloadRequestMessage>(ic)));
                break;
            case PeerType.FileUploadStart:
                _alici.OnUploadStart(Codec.DecodePeer<FileUploadStartMessage>(ic));
                break;
            case PeerType.FileChunk:
                var (tid, ofset, veri) = Codec.DecodeFileChunk(ic);
                _alici.OnChunk(tid, ofset, veri);
                break;
            case PeerType.FileComplete:
                _alici.OnComplete(Codec.DecodePeer<FileCompleteMessage>(ic));
                break;
            case PeerType.FileError:
                _alici.OnError(Codec.DecodePeer<FileErrorMessage>(ic));
                break;
            case PeerType.FileAck:
                FileSender.OnayAlindi(Codec.DecodePeer<FileAckMessage>(ic));
                break;
            case PeerType.FileResult:
                FileSender.SonucAlindi(Codec.DecodePeer<FileResultMessage>(ic));
                break;
            case PeerType.FileCancel:
                var iptal = Codec.DecodePeer<FileCancelMessage>(ic);
                _alici.OnCancel(iptal);
                if (Guid.TryParse(iptal.TransferId, out var itid)) FileSender.IptalEt(itid);
                break;
            case PeerType.FilePause:
                var bekle = Codec.DecodePeer<FilePauseMessage>(ic);
                if (!Guid.TryParse(bekle.TransferId, out var btid)) break;
                FileSender.Beklet(btid, bekle.Paused);
                _alici.BekletmeAyarla(btid, bekle.Paused);
                break;
        }
    }

    /// <summary>İndirme: dosyayı konsola gönderir; konsol izin verdiyse oradaki aynı adlı dosyanın üzerine yazılır.</summary>
    private async Task GonderAsync(FileDownloadRequestMessage m)
    {
        if (!Guid.TryParse(m.TransferId, out var tid)) return;
        // The console saves under its own path for the transfer id, so the target path stays empty.
        try { await FileSender.SendAsync(_gonder, tid, Yol(m.RemotePath), "", (_, _) => { }, _ct, m.Overwrite).ConfigureAwait(false); }
        catch { }
    }

    /// <summary>null ya da "" sürücü listesidir: Windows'ta sürücüler, başka yerde "/".</summary>
    private static FileListResponseMessage Listele(string? yol)
    {
        if (string.IsNullOrEmpty(yol))
        {
            var kokler = new List<FileEntry>();
            if (!OperatingSystem.IsWindows())
                kokler.Add(new FileEntry { Name = "/", FullPath = "/", IsDirectory = true, IsDrive = true });
            else
                foreach (var d in DriveInfo.GetDrives())
                {
                    // A drive that throws while being read is left out, as in the Panel's own drive list.
                    try { kokler.Add(new FileEntry { Name = d.Name, FullPath = d.RootDirectory.FullName, IsDirectory = true, IsDrive = true, Size = d.IsReady ? d.TotalSize : 0 }); }
                    catch { }
                }
            return new FileListResponseMessage { Ok = true, Path = "", Entries = kokler };
        }
        try
        {
            var klasor = new DirectoryInfo(Yol(yol));
            var girdiler = new List<FileEntry>();
            // Folders before files, hidden and system items left out: as the Panel lists its local side.
            foreach (var g in klasor.GetDirectories().Cast<FileSystemInfo>().Concat(klasor.GetFiles()))
            {
                if ((g.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0) continue;
                girdiler.Add(new FileEntry
                {
                    Name = g.Name, FullPath = g.FullName, IsDirectory = g is DirectoryInfo,
                    Size = g is FileInfo f ? f.Length : 0, ModifiedUtc = g.LastWriteTimeUtc.ToString("o"),
                });
            }
            return new FileListResponseMessage { Ok = true, Path = klasor.FullName, Entries = girdiler };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return new FileListResponseMessage { Ok = false, Path = yol, Error = ex.Message };
        }
    }

    /// <summary>mkdir, rename, delete; hata kodu "badname" (geçersiz ad), "exists" (hedef var) ya da "io".</summary>
    private static FileOpResponseMessage Uygula(FileOpRequestMessage m)
    {
        FileOpResponseMessage Sonuc(string? hata, string? ayrinti = null) =>
            new() { OpId = m.OpId, Ok = hata == null, Error = hata, Detail = ayrinti };
        try
        {
            var yol = Yol(m.Path);
            switch (m.Op)
            {
                case "mkdir":
                    if (!AdGecerli(Path.GetFileName(yol))) return Sonuc("badname");
                    if (Path.Exists(yol)) return Sonuc("exists");
                    Directory.CreateDirectory(yol);
                    return Sonuc(null);
                case "rename":
                    if (!AdGecerli(m.NewName)) return Sonuc("badname");
                    var yeni = Path.Combine(Path.GetDirectoryName(yol) ?? "", m.NewName);
                    // Yalnız harf büyüklüğü değişiyorsa büyük/küçük harf duyarsız diskte bulunan öğenin kendisidir.
                    if (Path.Exists(yeni) && !string.Equals(yol, yeni, StringComparison.OrdinalIgnoreCase)) return Sonuc("exists");
                    if (Directory.Exists(yol)) Directory.Move(yol, yeni);
                    else File.Move(yol, yeni);
                    return Sonuc(null);
                case "delete":
                    if (Directory.Exists(yol)) Directory.Delete(yol, true);
                    else if (File.Exists(yol)) File.Delete(yol);
                    else return Sonuc("io", "Bulunamadı: " + m.Path);
                    return Sonuc(null);
                default:
                    return Sonuc("io", "Bilinmeyen işlem: " + m.Op);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return Sonuc("io", ex.Message);
        }
    }

    private static bool AdGecerli(string ad) =>
        !string.IsNullOrWhiteSpace(ad) && ad is not ("." or "..")
        && ad.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && !ad.Contains('\\');

    /// <summary>
    /// Yüklenen dosyanın yolu. Klasör yüklemesinde konsol yalnız kök klasörü oluşturur, alt
    /// klasörleri dosya yolunda gönderir; eksik üst klasörler burada oluşturulur.
    /// </summary>
    private static string KayitYolu(string hedef)
    {
        var yol = Yol(hedef);
        // If the folder cannot be made, opening the file fails and the sender hears why.
        try { Directory.CreateDirectory(Path.GetDirectoryName(yol) ?? ""); } catch { }
        return yol;
    }

    /// <summary>
    /// Windows Panel'i uzak yolları "\" ile birleştirir (ör. "/Users/a" + "\" + ad); Windows
    /// olmayan ajanda "\" ayırıcı sayılır.
    /// </summary>
    private static string Yol(string yol) => OperatingSystem.IsWindows() ? yol : yol.Replace('\\', '/');
}
