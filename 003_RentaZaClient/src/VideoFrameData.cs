namespace RentaZa.Client;

/// <summary>
/// Bir oturumun çözülmüş H.264 karesi; Bgra piksel başına dört bayt tutar (1920x1080 için
/// 8.294.400 bayt).
/// </summary>
public sealed record VideoFrameData(Guid SessionId, int Width, int Height, byte[] Bgra);
