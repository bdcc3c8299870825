using System.Buffers.Binary;

namespace RentaZa.Core.Recording;

/// <summary>
/// Reads a session recording (.mlrec): Open builds the index of its frames, ReadFrame reads one
/// frame's bytes when it is played. SessionRecorder writes the files.
///
/// The .mlrec layout (all numbers little-endian; this is the one place it is written down):
/// <code>
/// header      4 bytes  "MLRC" (Magic)
///             u16      version (Version, now 1)
/// then one record per H.264 access unit, to the end of the file:
///             i64      RelativeMs: milliseconds since the recording started, never decreasing
///             u16      Width of the frame in pixels
///             u16      Height
///             u8       flags: bit 0 = keyframe (an IDR access unit with its SPS/PPS in front)
///             u32      length
///             length bytes: the access unit, Annex-B (with start codes)
/// </code>
/// A recording cut short (a recorder stopped without closing the file) may end in part of a
/// record: the reader keeps every complete record before it and leaves that one out.
/// </summary>
public sealed class RecordingReader : IDisposable
{
    public static ReadOnlySpan<byte> Magic => "MLRC"u8;
    public const ushort Version = 1;
    private const int BaslikBoyu = 6, KayitBasligi = 17;

    /// <summary>One frame: its time, size, keyframe flag, and where its bytes are in the file.</summary>
    public readonly record struct FrameEntry(long RelativeMs, int Width, int Height, bool IsKeyframe, long Offset, int Length);

    private readonly FileStream _dosya;
    private readonly List<FrameEntry> _index = new();

    public IReadOnlyList<FrameEntry> Index => _index;

    /// <summary>The time of the last frame.</summary>
    public TimeSpan Duration => _index.Count == 0 ? TimeSpan.Zero : TimeSpan.FromMilliseconds(_index[^1].RelativeMs);

    private RecordingReader(FileStream dosya) => _dosya = dosya;

    /// <summary>Throws InvalidDataException on a file that is not a recording of this version.</summary>
    public static RecordingReader Open(string path)
    {
        // A recording still being written may be opened too.
        var okuyucu = new RecordingReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
        try
        {
            okuyucu.Tara(path);
            return okuyucu;
        }
        catch
        {
            okuyucu.Dispose();
            throw;
        }
    }

    private void Tara(string path)
    {
        Span<byte> b = stackalloc byte[KayitBasligi];
        if (_dosya.ReadAtLeast(b[..BaslikBoyu], BaslikBoyu, throwOnEndOfStream: false) < BaslikBoyu || !b[..4].SequenceEqual(Magic))
            throw new InvalidDataException("Not a session recording: " + path);
        ushort surum = BinaryPrimitives.ReadUInt16LittleEndian(b[4..]);
        if (surum != Version)
            throw new InvalidDataException($"Unsupported recording version {surum}: {path}");

        long uzunluk = _dosya.Length, konum = BaslikBoyu;
        while (konum + KayitBasligi <= uzunluk)
        {
            _dosya.Position = konum;
            _dosya.ReadExactly(b);
            uint boy = BinaryPrimitives.ReadUInt32LittleEndian(b[13..]);
            long veri = konum + KayitBasligi;
            if (veri + boy > uzunluk) break;
            _index.Add(new FrameEntry(BinaryPrimitives.ReadInt64LittleEndian(b),
                BinaryPrimitives.ReadUInt16LittleEndian(b[8..]), BinaryPrimitives.ReadUInt16LittleEndian(b[10..]),
                (b[12] & 1) != 0, veri, (int)boy));
            konum = veri + boy;
        }
    }

    public byte[] ReadFrame(FrameEntry entry)
    {
        var veri = new byte[entry.Length];
        lock (_dosya)
        {
            _dosya.Position = entry.Offset;
            _dosya.ReadExactly(veri);
        }
        return veri;
    }

    /// <summary>
    /// The index of the last keyframe at or before <paramref name="time"/>, where decoding can
    /// start; 0 when there is none (playing then starts from the beginning).
    /// </summary>
    public int FindKeyframeIndex(TimeSpan time)
    {
        int bulunan = 0;
        for (int i = 0; i < _index.Count && _index[i].RelativeMs <= time.TotalMilliseconds; i++)
            if (_index[i].IsKeyframe) bulunan = i;
        return bulunan;
    }

    public void Dispose() => _dosya.Dispose();
}
