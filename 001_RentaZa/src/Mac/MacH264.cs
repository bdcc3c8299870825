using System;
using System.Collections.Generic;
using RentaZa.Client;

namespace RentaZa.Mac;

/// <summary>
/// macOS VideoToolbox ile donanım H.264. VideoToolbox bağlaması henüz yazılmadı: Var her yerde
/// false, bu yüzden hiçbir çağıran Cozucu ya da Kodlayici kurmaz; yakalama JPEG karolarında,
/// görüntüleme JPEG'de kalır.
/// </summary>
public static class MacH264
{
    public static bool Var => false;

    /// <summary>VTDecompressionSession çözücüsünün yeri (Annex-B giriş, BGRA çıkış).</summary>
    public sealed class Cozucu : IH264Cozucu
    {
        public Cozucu(int w, int h) => throw new PlatformNotSupportedException("VideoToolbox H.264 çözücü yok.");

        public IReadOnlyList<(byte[] bgra, int w, int h)> Coz(byte[] paket, int w, int h, bool key) =>
            throw new PlatformNotSupportedException();

        public void Dispose() { }
    }

    /// <summary>VTCompressionSession kodlayıcısının yeri (BGRA giriş, Annex-B çıkış, W/H çift).</summary>
    public sealed class Kodlayici : IDisposable
    {
        public Kodlayici(int w, int h) => throw new PlatformNotSupportedException("VideoToolbox H.264 kodlayıcı yok.");

        public int W => 0;
        public int H => 0;

        public (byte[]? y264, bool key)? Encode(byte[] bgra, int stride, bool keyIste) =>
            throw new PlatformNotSupportedException();

        public void Dispose() { }
    }
}
