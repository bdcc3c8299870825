namespace RentaZa.Core.Wire;

/// <summary>
/// Taşıma katmanındaki tek çerçeve: [u8 kanal][16 bayt SessionId][yük].
/// Hub kontrol mesajlarında SessionId Guid.Empty'dir.
/// </summary>
public readonly struct RentaZaFrame
{
    public RentaZaFrame(Channel channel, Guid sessionId, ReadOnlyMemory<byte> payload)
    {
        Channel = channel;
        SessionId = sessionId;
        Payload = payload;
    }

    public Channel Channel { get; }
    public Guid SessionId { get; }
    public ReadOnlyMemory<byte> Payload { get; }
}
