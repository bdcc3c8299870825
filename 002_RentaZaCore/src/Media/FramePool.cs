namespace RentaZa.Media;

/// <summary>
/// Reuses the large per-frame byte arrays of the video path (decoded NV12, converted BGRA), so
/// a stream of frames of one size does not allocate a new array each time. Rent gives an array
/// of exactly the size asked for. Whoever holds an array gives it back once with Return, or lets
/// it go (the garbage collector takes it). At most a few arrays are kept, the newest.
/// </summary>
public static class FramePool
{
    private const int EnFazla = 8;
    private static readonly List<byte[]> _bos = new();

    public static byte[] Rent(int size)
    {
        lock (_bos)
        {
            for (int i = _bos.Count - 1; i >= 0; i--)
            {
                if (_bos[i].Length != size) continue;
                var dizi = _bos[i];
                _bos.RemoveAt(i);
                return dizi;
            }
        }
        return new byte[size];
    }

    public static void Return(byte[] buffer)
    {
        lock (_bos)
        {
            if (_bos.Count == EnFazla) _bos.RemoveAt(0);
            _bos.Add(buffer);
        }
    }
}
