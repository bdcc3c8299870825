using System.Buffers.Binary;
using System.Text.Json;
using RentaZa.Core.Clipboard;
using RentaZa.Core.Protocol;

namespace RentaZa.Core.Wire;

/// <summary>
/// Çerçeve ve mesaj kodlaması (little-endian, Guid = 16 bayt):
/// taşıma çerçevesi [u8 kanal][16 bayt SessionId][yük];
/// kontrol yükü [u8 ControlType] + UTF-8 JSON; eş yükü [u8 PeerType] + gövde.
/// Kayıtların gövdesi JSON'dur; Frame, VideoFrame, FileChunk, ClipData, AudioFrame, MicFrame ve
/// CompressedEager gövdeleri ikilidir.
/// </summary>
public static class Codec
{
    /// <summary>Taşıma çerçevesi başlığı: kanal + SessionId.</summary>
    public const int FrameHeaderSize = 17;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    // ===================== Taşıma çerçevesi =====================

    /// <summary>Bir WebSocket mesajı (TCP'de uzunluk önekinden sonraki baytlar).</summary>
    public static byte[] EncodeTransportFrame(Channel channel, Guid sessionId, ReadOnlySpan<byte> payload)
    {
        var b = new byte[FrameHeaderSize + payload.Length];
        WriteFrameHeader(b, channel, sessionId);
        payload.CopyTo(b.AsSpan(FrameHeaderSize));
        return b;
    }

    public static RentaZaFrame DecodeTransportFrame(ReadOnlyMemory<byte> message)
    {
        var s = message.Span;
        return new RentaZaFrame((Channel)s[0], new Guid(s.Slice(1, 16)), message[FrameHeaderSize..]);
    }

    internal static void WriteFrameHeader(Span<byte> dst, Channel channel, Guid sessionId)
    {
        dst[0] = (byte)channel;
        sessionId.TryWriteBytes(dst.Slice(1, 16));
    }

    // ===================== Kontrol =====================

    public static byte[] EncodeControl<T>(ControlType type, T message) => Tagged((byte)type, message);

    public static T DecodeControl<T>(ReadOnlyMemory<byte> payload)
        => JsonSerializer.Deserialize<T>(payload.Span[1..], Json)!;

    public static ControlType PeekControlType(ReadOnlyMemory<byte> payload) => (ControlType)payload.Span[0];

    // ===================== Eş (oturum) =====================

    public static byte[] EncodePeer<T>(PeerType type, T message) => Tagged((byte)type, message);

    /// <summary>
    /// Mesajı deflate ile sıkıştırıp CompressedEager içine koyar; sıkıştırma kazandırmıyorsa
    /// düz eş yükünü döndürür.
    /// </summary>
    public static byte[] EncodePeerZ<T>(PeerType type, T message)
    {
        var inner = EncodePeer(type, message);
        var z = ClipboardSync.Deflate(inner);
        if (z.Length + 1 >= inner.Length) return inner;
        return WithTag((byte)PeerType.CompressedEager, z);
    }

    public static T DecodePeer<T>(ReadOnlyMemory<byte> payload)
        => JsonSerializer.Deserialize<T>(payload.Span[1..], Json)!;

    public static PeerType PeekPeerType(ReadOnlyMemory<byte> payload) => (PeerType)payload.Span[0];

    /// <summary>CompressedEager yükünden iç eş yükünü açar; bozuksa veya sınırı aşarsa null.</summary>
    public static byte[]? UnwrapZip(ReadOnlyMemory<byte> payload)
        => ClipboardSync.TryInflate(payload[1..].ToArray(), ClipboardSync.MaxEagerBytes);

    /// <summary>Tür baytından sonraki gövde (AudioFrame, MicFrame).</summary>
    public static ReadOnlyMemory<byte> PeerBody(ReadOnlyMemory<byte> payload) => payload[1..];

    public static byte[] EncodeMic(byte[] pcm) => WithTag((byte)PeerType.MicFrame, pcm);

    // Frame: [1] i32 x, [5] i32 y, [9] i32 w, [13] i32 h, [17..] JPEG
    public static byte[] EncodeFrame(int x, int y, int w, int h, ReadOnlySpan<byte> jpeg)
    {
        var b = new byte[17 + jpeg.Length];
        b[0] = (byte)PeerType.Frame;
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(1), x);
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(5), y);
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(9), w);
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(13), h);
        jpeg.CopyTo(b.AsSpan(17));
        return b;
    }

    public static (int X, int Y, int W, int H, ReadOnlyMemory<byte> Data) DecodeFrame(ReadOnlyMemory<byte> payload)
    {
        var s = payload.Span;
        return (BinaryPrimitives.ReadInt32LittleEndian(s[1..]), BinaryPrimitives.ReadInt32LittleEndian(s[5..]),
            BinaryPrimitives.ReadInt32LittleEndian(s[9..]), BinaryPrimitives.ReadInt32LittleEndian(s[13..]),
            payload[17..]);
    }

    // VideoFrame: [1] u8 bayrak (bit0 anahtar kare), [2] i32 w, [6] i32 h, [10..] Annex-B
    public static byte[] EncodeVideoFrame(bool keyframe, int w, int h, ReadOnlySpan<byte> annexB)
    {
        var b = new byte[10 + annexB.Length];
        b[0] = (byte)PeerType.VideoFrame;
        b[1] = keyframe ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(2), w);
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(6), h);
        annexB.CopyTo(b.AsSpan(10));
        return b;
    }

    public static (bool Keyframe, int W, int H, ReadOnlyMemory<byte> Data) DecodeVideoFrame(ReadOnlyMemory<byte> payload)
    {
        var s = payload.Span;
        return ((s[1] & 1) != 0, BinaryPrimitives.ReadInt32LittleEndian(s[2..]),
            BinaryPrimitives.ReadInt32LittleEndian(s[6..]), payload[10..]);
    }

    // FileChunk: [1] Guid transferId, [17] i64 offset, [25..] veri
    public static byte[] EncodeFileChunk(Guid transferId, long offset, ReadOnlySpan<byte> data)
    {
        var b = new byte[25 + data.Length];
        b[0] = (byte)PeerType.FileChunk;
        transferId.TryWriteBytes(b.AsSpan(1, 16));
        BinaryPrimitives.WriteInt64LittleEndian(b.AsSpan(17), offset);
        data.CopyTo(b.AsSpan(25));
        return b;
    }

    public static (Guid TransferId, long Offset, ReadOnlyMemory<byte> Data) DecodeFileChunk(ReadOnlyMemory<byte> payload)
    {
        var s = payload.Span;
        return (new Guid(s.Slice(1, 16)), BinaryPrimitives.ReadInt64LittleEndian(s[17..]), payload[25..]);
    }

    // ClipData: [1] Guid clipId, [17] i32 index, [21] i64 offset, [29..] veri
    public static byte[] EncodeClipData(Guid clipId, int index, long offset, ReadOnlySpan<byte> data)
    {
        var b = new byte[29 + data.Length];
        b[0] = (byte)PeerType.ClipData;
        clipId.TryWriteBytes(b.AsSpan(1, 16));
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(17), index);
        BinaryPrimitives.WriteInt64LittleEndian(b.AsSpan(21), offset);
        data.CopyTo(b.AsSpan(29));
        return b;
    }

    public static ClipDataChunk DecodeClipData(ReadOnlyMemory<byte> payload)
    {
        var s = payload.Span;
        return new ClipDataChunk(new Guid(s.Slice(1, 16)), BinaryPrimitives.ReadInt32LittleEndian(s[17..]),
            BinaryPrimitives.ReadInt64LittleEndian(s[21..]), payload[29..]);
    }

    private static byte[] Tagged<T>(byte tag, T message) => WithTag(tag, JsonSerializer.SerializeToUtf8Bytes(message, Json));

    /// <summary>[u8 tür] + gövde.</summary>
    private static byte[] WithTag(byte tag, ReadOnlySpan<byte> body)
    {
        var b = new byte[1 + body.Length];
        b[0] = tag;
        body.CopyTo(b.AsSpan(1));
        return b;
    }
}
