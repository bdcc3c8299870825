namespace RentaZa.Panel;

/// <summary>Cihaz satırının ve üst şeridin geçici durumu: bağlanma geri bildirimi ve imleç üzerinde olma.</summary>
public enum ConnLiveState
{
    None,
    Hovered,
    Connecting,
    Connected,
    OfflineClicked,
}
