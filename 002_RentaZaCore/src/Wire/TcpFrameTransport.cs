using System.Buffers.Binary;
using System.Net.Sockets;

namespace RentaZa.Core.Wire;

/// <summary>
/// Doğrudan LAN TCP hattı: her çerçeve [u32 uzunluk][u8 kanal][16 bayt SessionId][yük].
/// TcpClient'ın sahipliğini alır.
/// </summary>
public sealed class TcpFrameTransport : IRentaZaTransport
{
    /// <summary>Bozuk bir uzunluk yüzünden dev bellek ayrılmasın diye çerçeve sınırı.</summary>
    private const int EnBuyukCerceve = 64 * 1024 * 1024;

    private readonly TcpClient _tcp;
    private readonly NetworkStream _akis;
    private readonly SemaphoreSlim _gonderKilidi = new(1, 1);
    private readonly byte[] _uzunluk = new byte[4];

    public TcpFrameTransport(TcpClient tcp)
    {
        _tcp = tcp;
        _akis = tcp.GetStream();
    }

    public Task SendPeerRawAsync(Guid sessionId, byte[] payload, CancellationToken ct = default)
        => SendFrameAsync(Channel.Peer, sessionId, payload, ct);

    public async Task SendFrameAsync(Channel channel, Guid sessionId, ReadOnlyMemory<byte> payload, CancellationToken ct = default)
    {
        var b = new byte[4 + Codec.FrameHeaderSize + payload.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(b, (uint)(Codec.FrameHeaderSize + payload.Length));
        Codec.WriteFrameHeader(b.AsSpan(4), channel, sessionId);
        payload.Span.CopyTo(b.AsSpan(4 + Codec.FrameHeaderSize));
        await _gonderKilidi.WaitAsync(ct).ConfigureAwait(false);
        try { await _akis.WriteAsync(b, ct).ConfigureAwait(false); }
        finally { _gonderKilidi.Release(); }
    }

    /// <summary>Sıradaki çerçeve; karşı taraf bağlantıyı çerçeve sınırında kapattıysa null.</summary>
    public async Task<RentaZaFrame?> ReceiveFrameAsync(CancellationToken ct)
    {
        int n = await _akis.ReadAtLeastAsync(_uzunluk, 4, false, ct).ConfigureAwait(false);
        if (n == 0) return null;
        if (n < 4) throw new EndOfStreamException();
        uint uzunluk = BinaryPrimitives.ReadUInt32LittleEndian(_uzunluk);
        if (uzunluk < Codec.FrameHeaderSize || uzunluk > EnBuyukCerceve)
            throw new InvalidDataException($"Geçersiz çerçeve uzunluğu: {uzunluk}");
        var b = new byte[uzunluk];
        await _akis.ReadExactlyAsync(b, ct).ConfigureAwait(false);
        return Codec.DecodeTransportFrame(b);
    }

    public void Abort()
    {
        try { _tcp.Client.Close(0); } catch { }
        _tcp.Dispose();
    }

    public ValueTask DisposeAsync()
    {
        _akis.Dispose();
        _tcp.Dispose();
        return ValueTask.CompletedTask;
    }
}
