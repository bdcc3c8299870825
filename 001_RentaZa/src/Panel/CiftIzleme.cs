namespace RentaZa.Panel;

/// <summary>Aynı cihazın ikinci kez izlenmesine karşı uyarı.</summary>
public static class CiftIzleme
{
    /// <summary>
    /// Cihaz için açık bir uzak pencere varsa true. Yeniden bağlanmayı bekleyen pencere sayılmaz:
    /// yeni bağlantının sonucu o pencereye bağlanır, ikinci bir pencere açılmaz.
    /// </summary>
    public static bool Uyar(IEnumerable<(string DeviceId, bool IsAwaitingReconnect)> pencereler, string deviceId)
        => pencereler.Any(p => !p.IsAwaitingReconnect && MainWindow.AyniCihazKimligi(p.DeviceId, deviceId));
}
