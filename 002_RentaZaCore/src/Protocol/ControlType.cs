namespace RentaZa.Core.Protocol;

/// <summary>
/// Hub ile istemci arasındaki kontrol mesajlarının türü (Channel.Control çerçevesinin ilk baytı).
/// </summary>
public enum ControlType : byte
{
    Hello = 1,
    Welcome,
    Ping,
    Error,
    DeviceListRequest,
    DeviceList,
    DevicePresence,
    ConnectRequest,
    IncomingConnect,
    SrpChallenge,
    SrpProof,
    ConnectAccept,
    ConnectResult,
    SessionClosed,
    HatDurum,
    TrialStatus,
}
