using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace RentaZa.Agent.Desktop;

/// <summary>
/// Bir ekranın DXGI masaüstü çoğaltmasıyla yakalanması: değişen masaüstü GPU'da bir hazırlık
/// dokusuna kopyalanır ve oradan BGRA satırları okunur. Yalnız Windows'ta kurulur.
/// </summary>
internal sealed class DxgiYakalayici : IDisposable
{
    private readonly ID3D11Device? _cihaz;
    private readonly ID3D11DeviceContext? _baglam;
    private readonly IDXGIOutputDuplication? _cogaltma;
    private ID3D11Texture2D? _hazirlik;

    /// <summary>Yakalanan karenin boyutu; ilk kareyle belli olur.</summary>
    public int Width { get; private set; }
    public int Height { get; private set; }

    /// <param name="ekranAdi">GetMonitorInfo'nun aygıt adı (\\.\DISPLAY1); o çıkış bulunamaz ya da çoğaltılamazsa atar.</param>
    public DxgiYakalayici(string ekranAdi)
    {
        using var fabrika = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        for (uint a = 0; fabrika.EnumAdapters1(a, out var adaptor).Success; a++)
            using (adaptor)
                for (uint c = 0; adaptor.EnumOutputs(c, out var cikis).Success; c++)
                    using (cikis)
                    {
                        if (!string.Equals(cikis.Description.DeviceName, ekranAdi, StringComparison.OrdinalIgnoreCase)) continue;
                        try
                        {
                            // Çoğaltma, çıkışın bağlı olduğu adaptörde kurulan bir aygıt ister.
                            D3D11.D3D11CreateDevice(adaptor, DriverType.Unknown, DeviceCreationFlags.BgraSupport,
                                [FeatureLevel.Level_11_0, FeatureLevel.Level_10_1, FeatureLevel.Level_10_0, FeatureLevel.Level_9_1],
                                out _cihaz, out _baglam).CheckError();
                            using var cikis1 = cikis.QueryInterface<IDXGIOutput1>();
                            _cogaltma = cikis1.DuplicateOutput(_cihaz);
                            return;
                        }
                        catch
                        {
                            Dispose();
                            throw;
                        }
                    }
        throw new InvalidOperationException("DXGI çıkışı bulunamadı: " + ekranAdi);
    }

    /// <summary>
    /// En çok <paramref name="beklemeMs"/> yeni bir kare bekler: varsa BGRA (satır Width*4 bayt),
    /// masaüstü değişmediyse null. Erişim kaybolunca (ekran modu, UAC masaüstü) atar; çağıran yenisini kurar.
    /// </summary>
    public byte[]? Yakala(int beklemeMs)
    {
        var sonuc = _cogaltma!.AcquireNextFrame((uint)beklemeMs, out var bilgi, out var kaynak);
        if (sonuc == Vortice.DXGI.ResultCode.WaitTimeout) return null;
        sonuc.CheckError();
        try
        {
            using (kaynak)
            {
                // Yalnız imleç değiştiyse görüntü aynıdır.
                if (bilgi.LastPresentTime == 0) return null;
                using var doku = kaynak.QueryInterface<ID3D11Texture2D>();
                if (_hazirlik == null)
                {
                    var t = doku.Description;
                    _hazirlik = _cihaz!.CreateTexture2D(new Texture2DDescription(t.Format, t.Width, t.Height,
                        1, 1, BindFlags.None, ResourceUsage.Staging, CpuAccessFlags.Read));
                    (Width, Height) = ((int)t.Width, (int)t.Height);
                }
                _baglam!.CopyResource(_hazirlik, doku);
            }
        }
        finally { _cogaltma.ReleaseFrame(); }

        var eslem = _baglam!.Map(_hazirlik, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
        try
        {
            var bgra = new byte[Width * Height * 4];
            for (int y = 0; y < Height; y++)
                Marshal.Copy(eslem.DataPointer + y * (nint)eslem.RowPitch, bgra, y * Width * 4, Width * 4);
            return bgra;
        }
        finally { _baglam!.Unmap(_hazirlik, 0); }
    }

    public void Dispose()
    {
        _hazirlik?.Dispose();
        _cogaltma?.Dispose();
        _baglam?.Dispose();
        _cihaz?.Dispose();
    }
}
