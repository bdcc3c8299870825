using System.Collections.Concurrent;
using RentaZa.Core.Protocol;
using RentaZa.Core.Wire;

namespace RentaZa.Core.Files;

/// <summary>
/// Dosya aktarımının gönderen tarafı (karşısı FileTransferManager). FileUploadStart gönderir,
/// alıcının FileAck.Offset'inden başlayarak FileChunk'ları onaysız en çok Pencere bayt ileride
/// olacak şekilde yollar, FileComplete'ten sonra FileResult bekler. Aynı TransferId ile yeniden
/// çağrılırsa alıcının bildirdiği yerden sürer.
/// </summary>
public static class FileSender
{
    private const int ParcaBoyu = 32 * 1024;
    private const long Pencere = 8 * ParcaBoyu;
    private const int OnayZamanAsimiMs = 15_000;

    private sealed class Gonderim(CancellationTokenSource iptal)
    {
        public readonly SemaphoreSlim Sinyal = new(0);
        public readonly CancellationTokenSource Iptal = iptal;
        /// <summary>Alıcının bildirdiği en büyük ofset; -1 = henüz onay yok.</summary>
        public long Onayli = -1;
        public volatile FileResultMessage? Sonuc;
        public volatile bool Bekle;
    }

    private static readonly ConcurrentDictionary<Guid, Gonderim> _aktif = new();

    public static Action<string>? Gunluk { get; set; }

    /// <summary>
    /// Hedef varsa ve overwrite kapalıysa mesajı "__EXISTS__" olan IOException, onaylar 15 sn
    /// durursa TimeoutException, IptalEt ya da ct ile OperationCanceledException fırlatır.
    /// </summary>
    public static async Task SendAsync(Func<byte[], Task> sendInner, Guid transferId, string localPath,
        string remoteTargetPath, Action<long, long> progress, CancellationToken ct, bool overwrite)
    {
        using var iptal = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var g = new Gonderim(iptal);
        _aktif[transferId] = g;
        var tid = transferId.ToString();
        try
        {
            FileStream fs;
            try { fs = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                await sendInner(Codec.EncodePeer(PeerType.FileError, new FileErrorMessage { TransferId = tid, Error = ex.Message }));
                throw;
            }
            await using (fs)
            {
                long boyut = fs.Length;
                await sendInner(Codec.EncodePeer(PeerType.FileUploadStart, new FileUploadStartMessage
                {
                    TransferId = tid, FileName = Path.GetFileName(localPath), Size = boyut,
                    TargetPath = remoteTargetPath, Overwrite = overwrite,
                }));
                await BekleAsync(g, () => Onayli(g) >= 0, iptal.Token);
                long konum = Onayli(g);
                if (konum > 0) Gunluk?.Invoke($"[dosya] {tid[..8]} {konum}/{boyut} bayttan sürüyor");
                progress(konum, boyut);
                var tampon = new byte[ParcaBoyu];
                while (konum < boyut)
                {
                    await BekleAsync(g, () => !g.Bekle && konum - Onayli(g) < Pencere, iptal.Token);
                    fs.Position = konum;
                    int n = await fs.ReadAsync(tampon.AsMemory(0, (int)Math.Min(ParcaBoyu, boyut - konum)), iptal.Token);
                    if (n <= 0) throw new IOException("Dosya okunurken kısaldı.");
                    var parca = Codec.EncodeFileChunk(transferId, konum, tampon.AsSpan(0, n));
                    await sendInner(parca);
                    konum += n;
                    progress(konum, boyut);
                }
                await sendInner(Codec.EncodePeer(PeerType.FileComplete, new FileCompleteMessage { TransferId = tid }));
                await BekleAsync(g, () => false, iptal.Token);
                Gunluk?.Invoke($"[dosya] {tid[..8]} gönderildi ({boyut} bayt)");
            }
        }
        finally
        {
            _aktif.TryRemove(new KeyValuePair<Guid, Gonderim>(transferId, g));
        }
    }

    public static void OnayAlindi(FileAckMessage m)
    {
        if (!Bul(m.TransferId, out var g)) return;
        lock (g) g.Onayli = Math.Max(g.Onayli, m.Offset);
        g.Sinyal.Release();
    }

    public static void SonucAlindi(FileResultMessage m)
    {
        if (!Bul(m.TransferId, out var g)) return;
        g.Sonuc = m;
        g.Sinyal.Release();
    }

    public static void IptalEt(Guid transferId)
    {
        if (!_aktif.TryGetValue(transferId, out var g)) return;
        try { g.Iptal.Cancel(); } catch (ObjectDisposedException) { }
    }

    /// <summary>Bekletilen gönderim parça yollamaz ve onay zaman aşımına uğramaz.</summary>
    public static void Beklet(Guid transferId, bool beklet)
    {
        if (!_aktif.TryGetValue(transferId, out var g)) return;
        g.Bekle = beklet;
        g.Sinyal.Release();
    }

    /// <summary>Koşul ya da olumlu sonuç gelene dek bekler; olumsuz sonuç IOException olur.</summary>
    private static async Task BekleAsync(Gonderim g, Func<bool> kosul, CancellationToken ct)
    {
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            if (g.Sonuc is { } s)
            {
                if (s.Ok) return;
                throw new IOException(s.Error ?? "Aktarım reddedildi.");
            }
            if (kosul()) return;
            if (!await g.Sinyal.WaitAsync(g.Bekle ? Timeout.Infinite : OnayZamanAsimiMs, ct))
                throw new TimeoutException("Aktarım onayı durdu.");
        }
    }

    private static long Onayli(Gonderim g) { lock (g) return g.Onayli; }

    private static bool Bul(string transferId, out Gonderim g)
    {
        g = null!;
        return Guid.TryParse(transferId, out var id) && _aktif.TryGetValue(id, out g!);
    }
}
