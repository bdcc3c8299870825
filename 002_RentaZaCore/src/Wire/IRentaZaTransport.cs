namespace RentaZa.Core.Wire;

/// <summary>Çerçeve taşıyan bir hat (hub soketi ya da doğrudan hat).</summary>
public interface IRentaZaTransport : IAsyncDisposable
{
    /// <summary>Hazır (çoğunlukla şifrelenmiş) eş yükünü Channel.Peer çerçevesi olarak gönderir.</summary>
    Task SendPeerRawAsync(Guid sessionId, byte[] payload, CancellationToken ct = default);

    /// <summary>Sıradaki çerçeve; karşı taraf kapattıysa null.</summary>
    Task<RentaZaFrame?> ReceiveFrameAsync(CancellationToken ct);

    /// <summary>Hattı beklemeden keser.</summary>
    void Abort();
}
