using System.IO;
using System.Windows;

namespace RentaZa.Panel;

/// <summary>
/// Yüklemede hedefte aynı adlı dosya çıkınca verilecek karar. Toplu yüklemede kullanıcının verdiği karar
/// (Atla / Üzerine yaz) o yüklemede (<see cref="Toplu"/>) saklanır ve yalnız onun sonraki "dosya var"
/// yanıtlarına sormadan uygulanır; karar yoksa sorulur.
/// </summary>
public static class DosyaCakismasi
{
    /// <summary>Tek bir yükleme isteğinin (seçilen ya da bırakılan öğeler) toplu kararı.</summary>
    public sealed class Toplu
    {
        public Prompt.CakismaKarari? Karar { get; set; }
    }

    /// <summary>
    /// Ajan hedefte dosya olduğunu bildirdi; ConsoleClient o yüklemeyi yeniden denemeden bitirdi.
    /// Üzerine yaz: aynı aktarım kimliğiyle yeniden yüklenir (pencerede satır yeniden canlanır).
    /// Atla / İptal: yükleme bitmiş kalır, satır hatayı gösterir.
    /// Olay yükleme iş parçacığından gelir; soru arayüzde sorulurken sıradaki yüklemeler bekler.
    /// </summary>
    public static void Sor(Window owner, Toplu? toplu, Guid transferId, Guid sessionId, string localPath, string remotePath, ConsoleClient client)
    {
        if (!owner.Dispatcher.CheckAccess())
        {
            owner.Dispatcher.Invoke(() => Sor(owner, toplu, transferId, sessionId, localPath, remotePath, client));
            return;
        }
        var karar = toplu?.Karar;
        if (karar is null)
        {
            // Pencere kapandıysa soracak yer yok: dosya atlanır.
            if (!owner.IsVisible) return;
            var ad = Path.GetFileName(remotePath.TrimEnd('\\', '/'));
            var sonuc = Prompt.CakismaSor(owner, Loc.T("FileTransfer"), Loc.T("Fo_ConflictOne", ad),
                "•  " + ad + "\n\n" + Loc.T("Fo_ConflictAsk"), permitLater: true);
            karar = sonuc.Karar;
            if (sonuc.Sonrakilere && toplu != null) toplu.Karar = karar;
        }
        if (karar == Prompt.CakismaKarari.UzerineYaz)
            client.UploadFile(sessionId, localPath, remotePath, uzerineYaz: true, yenidenTransferId: transferId);
    }
}
