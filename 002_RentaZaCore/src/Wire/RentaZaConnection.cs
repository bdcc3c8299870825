using System.Buffers;
using System.Net.WebSockets;
using RentaZa.Core.Protocol;

namespace RentaZa.Core.Wire;

/// <summary>
/// Hub WebSocket'i: her ikili mesaj bir <see cref="RentaZaFrame"/>. Gönderimler birden çok
/// iş parçacığından gelebilir, bir kilitle sıraya konur; alım tek okuyucudan yapılır.
/// </summary>
public sealed class RentaZaConnection : IRentaZaTransport
{
    private readonly WebSocket _ws;
    private readonly SemaphoreSlim _gonderKilidi = new(1, 1);
    private readonly ArrayBufferWriter<byte> _alim = new();
    private int _kapatildi;

    public RentaZaConnection(WebSocket ws) { _ws = ws; }

    public WebSocketState State => _ws.State;

    public Task SendControlAsync<T>(ControlType type, T message, CancellationToken ct = default)
        => SendAsync(Channel.Control, Guid.Empty, Codec.EncodeControl(type, message), ct);

    public Task SendPeerRawAsync(Guid sessionId, byte[] payload, CancellationToken ct = default)
        => SendAsync(Channel.Peer, sessionId, payload, ct);

    public Task SendPeerAsync<T>(Guid sessionId, PeerType type, T message, CancellationToken ct = default)
        => SendAsync(Channel.Peer, sessionId, Codec.EncodePeer(type, message), ct);

    private async Task SendAsync(Channel channel, Guid sessionId, byte[] payload, CancellationToken ct)
    {
        var mesaj = Codec.EncodeTransportFrame(channel, sessionId, payload);
        await _gonderKilidi.WaitAsync(ct).ConfigureAwait(false);
        try { await _ws.SendAsync(mesaj, WebSocketMessageType.Binary, true, ct).ConfigureAwait(false); }
        finally { _gonderKilidi.Release(); }
    }

    /// <summary>Parçalı mesajları birleştirir; karşı taraf kapattıysa null.</summary>
    public async Task<RentaZaFrame?> ReceiveFrameAsync(CancellationToken ct)
    {
        _alim.ResetWrittenCount();
        while (true)
        {
            var r = await _ws.ReceiveAsync(_alim.GetMemory(16 * 1024), ct).ConfigureAwait(false);
            if (r.MessageType == WebSocketMessageType.Close) return null;
            _alim.Advance(r.Count);
            if (r.EndOfMessage) return Codec.DecodeTransportFrame(_alim.WrittenMemory.ToArray());
        }
    }

    public void Abort() => _ws.Abort();

    /// <summary>Soket açıksa kapanışı bildirir (en çok 2 sn bekler), sonra soketi bırakır.</summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _kapatildi, 1) != 0) return;
        try
        {
            if (_ws.State is WebSocketState.Open or WebSocketState.CloseReceived)
            {
                using var sure = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await _gonderKilidi.WaitAsync(sure.Token).ConfigureAwait(false);
                try { await _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, sure.Token).ConfigureAwait(false); }
                finally { _gonderKilidi.Release(); }
            }
        }
        catch { }
        _ws.Dispose();
    }
}
