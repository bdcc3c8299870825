using System;
using System.Collections.Generic;

namespace RentaZa.Client;

/// <summary>Platforma gore H.264 cozucu.</summary>
public interface IH264Cozucu : IDisposable
{
    /// <summary>Bir H.264 paketini BGRA karelere cozer.</summary>
    IReadOnlyList<(byte[] bgra, int w, int h)> Coz(byte[] paket, int w, int h, bool key);
}
