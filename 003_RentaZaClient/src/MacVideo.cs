namespace RentaZa.Client;

/// <summary>
/// Yakalanan bir kare: H.264 ise Annex-B paketi (H264Veri), değilse değişen JPEG karoları
/// (Karolar). Anahtar, H.264'te anahtar kareyi, JPEG'de tam kareyi bildirir.
/// </summary>
public sealed record MacVideo(bool H264, bool Anahtar, int W, int H, byte[]? H264Veri, IReadOnlyList<MacKaro>? Karolar);
