namespace RentaZa.Client;

/// <summary>Yakalanan ekranın bir JPEG karosu (ya da tek parça tam kare), sol üst köşesi ve boyutuyla.</summary>
public sealed record MacKaro(int X, int Y, int W, int H, byte[] Jpeg);
