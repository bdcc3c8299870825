using System.IO;
using System.Windows;

namespace RentaZa.Panel;

/// <summary>
/// Yüklemede hedefte aynı adlı dosya çıkınca verilecek karar. Toplu yüklemede kullanıcının verdiği karar
/// (Atla / Üzerine yaz) saklanır ve sonraki "dosya var" yanıtlarına sormadan uygulanır; karar yoksa sorulur.
/// </summary>
public static class DosyaCakismasi
{
    private static Prompt.CakismaKarari? _topluKarar;

    /// <summary>Yeni karar verilene dek geçerli olacak toplu kararı kaydeder.</summary>
    public static void KararAyarla(Prompt.CakismaKarari karar) => _topluKarar = karar;

    /// <summary>
    /// Ajan hedefte dosya olduğunu bildirdi; ConsoleClient o yüklemeyi yeniden denemeden bitirdi.
    /// Üzerine yaz: aynı aktarım kimliğiyle yeniden yüklenir (pencerede satır yeniden canlanır).
    /// Atla / İptal: yükleme bitmiş kalır, satır hatayı gösterir.
    /// Olay yükleme iş parçacığından gelir; soru arayüzde sorulurken sıradaki yüklemeler bekler.
    /// </summary>
    public static void Sor(Window owner, Guid transferId, Guid sessionId, string localPath, string remotePath, ConsoleClient client)
    {
        if (!owner.Dispatcher.CheckAccess())
        {
            owner.Dispatcher.Invoke(() => Sor(owner, transferId, sessionId, localPath, remotePath, client));
            return;
        }
        var karar = _topluKarar;
        if (karar is null)
        {
            // Pencere kapandıysa soracak yer yok: dosya atlanır.
            if (!owner.IsVisible) return;
            var ad = Path.GetFileName(remotePath.TrimEnd('\\', '/'));
            var sonuc = Prompt.CakismaSor(owner, Loc.T("FileTransfer"), Loc.T("Fo_ConflictOne", ad),
                "•  " + ad + "\n\n" + Loc.T("Fo_ConflictAsk"), permitLater: true);
            karar = sonuc.Karar;
            if (sonuc.Sonrakilere) _topluKarar = karar;
        }
        if (karar == Prompt.CakismaKarari.UzerineYaz)
            client.UploadFile(sessionId, localPath, remotePath, uzerineYaz: true, yenidenTransferId: transferId);
    }
}
