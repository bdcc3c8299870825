using RentaZa.Core.Protocol;
using RentaZa.Core.Wire;

namespace RentaZa.Core.Files;

/// <summary>
/// Dosya aktarımının alan tarafı; indirmede konsolda, yüklemede ajanda aynı mantık çalışır.
/// Gönderen (FileSender) FileUploadStart → FileChunk* → FileComplete yollar; alıcı yazdığı bayt
/// sayısını FileAck.Offset ile bildirir (aynı TransferId ile yeniden başlayan gönderen oradan sürer)
/// ve sonucu FileResult ile verir. Veri önce "hedef.part" dosyasına yazılır, tamamlanınca hedefe
/// taşınır. Hedef varsa ve Overwrite yoksa cevap "__EXISTS__" olur.
/// </summary>
public sealed class FileTransferManager
{
    private sealed class Aktarim
    {
        public required string Hedef;
        public required string Parca;
        public required FileStream Akis;
        public long Toplam;
        public long Alinan;
        public bool Bekletiliyor;
    }

    private readonly Func<FileUploadStartMessage, string?> _kayitYolu;
    private readonly Dictionary<Guid, Aktarim> _aktarimlar = new();

    public FileTransferManager(Func<FileUploadStartMessage, string?> resolveSavePath) => _kayitYolu = resolveSavePath;

    /// <summary>(aktarım, alınan, toplam)</summary>
    public event Action<Guid, long, long>? Progress;
    /// <summary>(aktarım, hedef yol, başarılı, hata)</summary>
    public event Action<Guid, string?, bool, string?>? Completed;

    /// <summary>Alıcının ürettiği FileAck/FileResult iç yüklerini karşıya gönderir.</summary>
    public Func<Guid, byte[], Task>? KarsiyaGonder { get; set; }

    public void OnUploadStart(FileUploadStartMessage m)
    {
        if (!Guid.TryParse(m.TransferId, out var id)) return;
        long ofset;
        lock (_aktarimlar)
        {
            if (_aktarimlar.TryGetValue(id, out var a))
            {
                // Aynı aktarım yeniden başladı: kalınan yeri bildir.
                ofset = a.Alinan;
                if (a.Bekletiliyor) return;
            }
            else
            {
                var hedef = _kayitYolu(m);
                if (hedef is null) return;
                if (File.Exists(hedef) && !m.Overwrite)
                {
                    // Completed da verilir: konsolun indirmesi sırasını bırakmak için bunu bekler.
                    Basarisiz(id, m.TransferId, hedef, "__EXISTS__");
                    return;
                }
                try
                {
                    var parca = hedef + ".part";
                    _aktarimlar[id] = new Aktarim
                    {
                        Hedef = hedef, Parca = parca, Toplam = m.Size,
                        Akis = new FileStream(parca, FileMode.Create, FileAccess.Write, FileShare.Read),
                    };
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    Basarisiz(id, m.TransferId, hedef, ex.Message);
                    return;
                }
                ofset = 0;
            }
        }
        Onayla(id, ofset);
    }

    /// <summary>Yalnız kalınan yerden başlayan parça yazılır; tekrar ya da boşluklu parça atlanır.</summary>
    public void OnChunk(Guid transferId, long offset, ReadOnlyMemory<byte> data)
    {
        long alinan, toplam;
        bool onayla;
        lock (_aktarimlar)
        {
            if (!_aktarimlar.TryGetValue(transferId, out var a) || offset != a.Alinan) return;
            try { a.Akis.Write(data.Span); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Bitir(transferId, a, ex.Message);
                return;
            }
            a.Alinan += data.Length;
            alinan = a.Alinan;
            toplam = a.Toplam;
            onayla = !a.Bekletiliyor;
        }
        Progress?.Invoke(transferId, alinan, toplam);
        if (onayla) Onayla(transferId, alinan);
    }

    /// <summary>Hepsi geldiyse dosyayı hedefe taşır; eksikse "eksik" der ve kalınan yeri korur.</summary>
    public void OnComplete(FileCompleteMessage m)
    {
        if (!Guid.TryParse(m.TransferId, out var id)) return;
        lock (_aktarimlar)
        {
            if (!_aktarimlar.TryGetValue(id, out var a)) return;
            if (a.Alinan != a.Toplam)
            {
                Gonder(id, PeerType.FileResult, new FileResultMessage { TransferId = m.TransferId, Error = "eksik" });
                return;
            }
            _aktarimlar.Remove(id);
            try
            {
                a.Akis.Dispose();
                File.Move(a.Parca, a.Hedef, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Basarisiz(id, m.TransferId, a.Hedef, ex.Message);
                return;
            }
            Gonder(id, PeerType.FileResult, new FileResultMessage { TransferId = m.TransferId, Ok = true });
            Completed?.Invoke(id, a.Hedef, true, null);
        }
    }

    /// <summary>Gönderen vazgeçti (dosya okunamadı): yarım dosya silinir.</summary>
    public void OnError(FileErrorMessage m)
    {
        // Gönderen FileUploadStart'tan önce düşebilir (açamadığı dosya): o aktarım da başarısız biter.
        if (!Sonlandir(m.TransferId, m.Error ?? "hata") && Guid.TryParse(m.TransferId, out var id))
            Completed?.Invoke(id, "", false, m.Error ?? "hata");
    }

    public void OnCancel(FileCancelMessage m) => Sonlandir(m.TransferId, "iptal");

    /// <summary>Bekletilen aktarım onay göndermez (gönderen penceresi dolup durur); sürünce kalınan yer bildirilir.</summary>
    public void BekletmeAyarla(Guid transferId, bool beklet)
    {
        long alinan;
        lock (_aktarimlar)
        {
            if (!_aktarimlar.TryGetValue(transferId, out var a)) return;
            a.Bekletiliyor = beklet;
            alinan = a.Alinan;
        }
        if (!beklet) Onayla(transferId, alinan);
    }

    private bool Sonlandir(string transferId, string hata)
    {
        if (!Guid.TryParse(transferId, out var id)) return false;
        lock (_aktarimlar)
        {
            if (!_aktarimlar.TryGetValue(id, out var a)) return false;
            Bitir(id, a, hata);
            return true;
        }
    }

    /// <summary>Kilit içinde çağrılır: aktarımı kaldırır, yarım dosyayı siler, başarısız Completed verir.</summary>
    private void Bitir(Guid id, Aktarim a, string hata)
    {
        _aktarimlar.Remove(id);
        try { a.Akis.Dispose(); File.Delete(a.Parca); } catch { }
        Completed?.Invoke(id, a.Hedef, false, hata);
    }

    /// <summary>Hatayı gönderene FileResult ile bildirir ve başarısız Completed verir.</summary>
    private void Basarisiz(Guid id, string transferId, string hedef, string hata)
    {
        Gonder(id, PeerType.FileResult, new FileResultMessage { TransferId = transferId, Error = hata });
        Completed?.Invoke(id, hedef, false, hata);
    }

    private void Onayla(Guid id, long ofset)
        => Gonder(id, PeerType.FileAck, new FileAckMessage { TransferId = id.ToString(), Offset = ofset });

    private void Gonder<T>(Guid id, PeerType tur, T mesaj)
    {
        var gonder = KarsiyaGonder;
        if (gonder is null) return;
        try { _ = gonder(id, Codec.EncodePeer(tur, mesaj)); } catch { }
    }
}
