using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using RentaZa.Core.Recording;

namespace RentaZa.Agent.Recording;

/// <summary>
/// Gelen bir oturumun kaydı: masaüstünün H.264 erişim birimleri, kaydın başından beri geçen
/// süreyle, <see cref="RecordingReader"/>'ın açıklamasındaki .mlrec düzeninde yazılır. Dosya
/// BaseDirectory/yyyy-MM-dd/HH-mm-ss_&lt;bağlanan&gt;.mlrec (Kayıtlarım saati adın '_' öncesinden okur).
/// </summary>
public sealed class SessionRecorder : IDisposable
{
    private const int KayitBasligi = 17;

    /// <summary>Kayıtların kök klasörü; altında gün klasörleri durur.</summary>
    public static string BaseDirectory => Path.Combine(AgentConfig.ConfigDir, "Recordings");

    private readonly FileStream _dosya;
    private readonly Stopwatch _sure = Stopwatch.StartNew();
    private readonly byte[] _baslik = new byte[KayitBasligi];

    public string FilePath { get; }

    /// <param name="viewer">Bağlananın adı; dosya adında kullanılamayan karakterleri '-' olur.</param>
    public SessionRecorder(string viewer)
    {
        var simdi = DateTime.Now;
        var gun = Path.Combine(BaseDirectory, simdi.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        Directory.CreateDirectory(gun);
        foreach (var c in Path.GetInvalidFileNameChars()) viewer = viewer.Replace(c, '-');
        FilePath = Path.Combine(gun, simdi.ToString("HH-mm-ss", CultureInfo.InvariantCulture) + "_" + viewer + ".mlrec");
        // Kayıtlarım bir kaydı yazılırken de açabilir.
        _dosya = new FileStream(FilePath, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
        Span<byte> b = stackalloc byte[6];
        RecordingReader.Magic.CopyTo(b);
        BinaryPrimitives.WriteUInt16LittleEndian(b[4..], RecordingReader.Version);
        _dosya.Write(b);
    }

    /// <summary>Bir erişim birimini (Annex-B) kaydın başından bu yana geçen süreyle yazar.</summary>
    public void Write(byte[] annexB, int width, int height, bool keyframe)
    {
        BinaryPrimitives.WriteInt64LittleEndian(_baslik, _sure.ElapsedMilliseconds);
        BinaryPrimitives.WriteUInt16LittleEndian(_baslik.AsSpan(8), (ushort)width);
        BinaryPrimitives.WriteUInt16LittleEndian(_baslik.AsSpan(10), (ushort)height);
        _baslik[12] = keyframe ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteUInt32LittleEndian(_baslik.AsSpan(13), (uint)annexB.Length);
        _dosya.Write(_baslik);
        _dosya.Write(annexB);
    }

    /// <summary>
    /// Günü <paramref name="retentionDays"/> günden eski olan gün klasörlerini kayıtlarıyla siler;
    /// 0 hepsini saklar. Silinemeyen (açık) kayıt bir sonrakine kalır.
    /// </summary>
    public static void RemoveOld(int retentionDays)
    {
        if (retentionDays <= 0 || !Directory.Exists(BaseDirectory)) return;
        var sinir = DateTime.Today.AddDays(-retentionDays);
        foreach (var klasor in Directory.GetDirectories(BaseDirectory))
        {
            if (!DateTime.TryParseExact(Path.GetFileName(klasor), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var gun)
                || gun >= sinir) continue;
            try { Directory.Delete(klasor, true); }
            catch { }
        }
    }

    public void Dispose() => _dosya.Dispose();
}
