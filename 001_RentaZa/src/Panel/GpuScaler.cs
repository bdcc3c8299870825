/*
 * Scales BGRA video frames on the GPU through a Direct3D 9Ex device and exposes the result as a
 * WPF D3DImage. Render uploads a frame row by row into a dynamic texture and calls Scale. Rescale
 * reuses the last uploaded frame for a new output size. Scale first tries a one-pass pixel shader
 * for mild downscaling; otherwise it chains StretchRect passes through two alternating temporary
 * surfaces into the target surface, which Sun hands to Image. Surfaces are recreated lazily when
 * sizes change, GeriOku copies the target back to memory, and Dispose releases everything and
 * clears IsReady.
 */
using System.Runtime.InteropServices;
using Buffer = System.Buffer;
using LockFlags = Vortice.Direct3D9.LockFlags;
using SwapEffect = Vortice.Direct3D9.SwapEffect;
using Vortice.Direct3D9;
using D3D9 = Vortice.Direct3D9.D3D9;
using D3DDevice = Vortice.Direct3D9.IDirect3DDevice9Ex;
using D3DImage = System.Windows.Interop.D3DImage;
using D3DResourceType = System.Windows.Interop.D3DResourceType;
using D3DSurface = Vortice.Direct3D9.IDirect3DSurface9;
using D3DTexture = Vortice.Direct3D9.IDirect3DTexture9;
using DeviceType = Vortice.Direct3D9.DeviceType;
using IntRect = System.Windows.Int32Rect;

namespace RentaZa.Panel;

/// <summary>
/// Video karelerini GPU'da ölçekler: BGRA kare D3D9Ex dokusuna kopyalanır;
/// ılımlı küçültmede kubik piksel shader'ı, aksi halde StretchRect ile
/// kademeli yarılama kullanılır. Sonuç <see cref="Image"/>'ın arka tamponu olur.
/// </summary>
public sealed class GpuScaler : IDisposable
{
    private IDirect3D9Ex? _d3d;
    private D3DDevice? _device;
    private D3DTexture? _srcTex;
    /// <summary>
    /// _srcSurf is level 0 of _srcTex. _rtSurf is the _dw×_dh output. _tmpA and _tmpB take turns as
    /// pass destinations, and _tmpW/_tmpH record their rounded allocated size.
    /// </summary>
    private D3DSurface? _srcSurf, _rtSurf, _tmpA, _tmpB;
    private int _tmpW, _tmpH;
    private int _sw, _sh, _dw, _dh;
    /// <summary>
    /// True once a frame has been uploaded; reset whenever the source texture is recreated, so
    /// Rescale refuses to run until a new upload.
    /// </summary>
    private bool _hasFrame;
    /// <summary>
    /// Used only to decide whether the 2× intermediate path fits: dw*2 and dh*2 must both be at
    /// most 4096.
    /// </summary>
    private const int AraTavan = 4096; // ara yüzeylerin kenar sınırı
    private IDirect3DPixelShader9? _kubikPs;
    /// <summary>
    /// Once set, cubic scaling is skipped for the rest of this object's life.
    /// </summary>
    private bool _kubikYok;

    /// <summary>Ölçeklenmiş çıktının basıldığı D3DImage.</summary>
    public D3DImage Image { get; } = new();

    public GpuScaler()
    {
        try
        {
            // Any failure here disposes whatever was created and leaves IsReady false, so Render
            // and Rescale then return false.
            _d3d = D3D9.Direct3DCreate9Ex()!;
            var pp = new PresentParameters
            {
                Windowed = true, SwapEffect = SwapEffect.Discard, BackBufferWidth = 1, BackBufferHeight = 1,
                BackBufferFormat = Format.A8R8G8B8, PresentationInterval = PresentInterval.Immediate,
                DeviceWindowHandle = GetDesktopWindowSafe(),
            };
            // The 1×1 back buffer is never drawn to; output goes to separately created render
            // targets. FpuPreserve stops Direct3D from changing the calling thread's
            // floating-point precision.
            _device = _d3d.CreateDeviceEx(0, DeviceType.Hardware, pp.DeviceWindowHandle,
                CreateFlags.HardwareVertexProcessing | CreateFlags.Multithreaded | CreateFlags.FpuPreserve, pp);
            IsReady = _device != null;
        }
        catch
        {
            IsReady = false;
            Dispose();
        }
    }

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern IntPtr GetDesktopWindow();

    private static IntPtr GetDesktopWindowSafe()
    {
        // If the P/Invoke throws, a zero handle is passed to device creation.
        try { return GetDesktopWindow(); } catch { return IntPtr.Zero; }
    }

    public bool IsReady { get; private set; }

    /// <summary>BGRA (üstten-alta) kareyi sw×sh kaynaktan dw×dh'e ölçekler.
    /// Sonuç <see cref="Image"/>'ın arka tamponudur.</summary>
    public unsafe bool Render(byte[] bgra, int sw, int sh, int dw, int dh)
    {
        // bgra must hold at least sw*sh*4 tightly packed bytes, top row first; output sizes below
        // 2 are rejected.
        if (!IsReady || _device == null || dw < 2 || dh < 2) return false;
        try
        {
            EnsureSource(sw, sh);
            EnsureTarget(dw, dh);
            // The texture pitch may be wider than sw*4, so each row is copied separately to offset
            // y*Pitch; for example, sw=1000 gives 4000 bytes per row.
            var rect = _srcTex!.LockRect(0, LockFlags.None);
            var ptr = (byte*)rect.DataPointer;
            int srow = sw * 4;
            fixed (byte* p = bgra)
                for (int y = 0; y < sh; y++)
                    Buffer.MemoryCopy(p + y * srow, ptr + y * rect.Pitch, srow, srow);
            _srcTex.UnlockRect(0);
            _hasFrame = true;
            return Scale(dw, dh);
        }
        catch
        {
            // Any exception returns false and leaves the image as it was.
            return false;
        }
    }

    /// <summary>Son kareyi yeni çizim boyutuna yeniden ölçekler.</summary>
    public bool Rescale(int dw, int dh)
    {
        if (!IsReady || _device == null || !_hasFrame || dw < 2 || dh < 2) return false;
        try { EnsureTarget(dw, dh); return Scale(dw, dh); }
        catch { return false; }
    }

    private bool Scale(int dw, int dh)
    {
        // 1) Kubik: tek geçişte; uygun değilse ya da donanım hatasında StretchRect yoluna düşülür.
        if (KubikUygunMu(dw, dh) && KubikCiz(dw, dh))
        {
            // Cubic is taken when both sides shrink by at most a third. For example, 1920×1080 to
            // 1280×720 qualifies because 1280*3 = 3840 = 1920*2, while a width of 1279 does not.
            SonKubik = true;
            Sun(dw, dh);
            return true;
        }
        SonKubik = false;

        // 2) StretchRect yolu.
        var cur = _srcSurf!;
        int cw = _sw, ch = _sh;
        bool turn = true;
        bool kucultme = dw < _sw && dh < _sh;
        // Example: 3840×2160 to 800×450 fails the cubic ratio; 1600×900 fits under AraTavan, so
        // this path is used. The temps are sized from 1920×1080, which rounds to 2048×1280.
        bool once = !EskiSema && kucultme
                    && dw * 2 <= AraTavan && dh * 2 <= AraTavan;
        // The temps must hold both half the source and twice the target; on the halving path, half
        // the source and the target, since a side that does not shrink is clamped to the target.
        // If they cannot be created, the halving path runs instead, and that path checks the temps
        // for null.
        if (!EnsureTemps(once ? Math.Max(_sw / 2, dw * 2) : Math.Max(_sw / 2, dw),
                         once ? Math.Max(_sh / 2, dh * 2) : Math.Max(_sh / 2, dh)))
            once = false;
        if (once)
        {
            // Hedefin 4 katından büyükse yarıya inilir, sonra tam 2× ara boyuta getirilir.
            while (cw > dw * 4 || ch > dh * 4)
            {
                int nw = Math.Max(dw * 2, cw / 2);
                int nh = Math.Max(dh * 2, ch / 2);
                // cur starts at the source, so the first pass writes _tmpA; the turns then
                // alternate so no pass reads and writes the same surface.
                var to = turn ? _tmpA! : _tmpB!;
                _device!.StretchRect(cur,
                    new Rect(0, 0, cw, ch), to, new Rect(0, 0, nw, nh), TextureFilter.Linear);
                cur = to; cw = nw; ch = nh;
                turn = !turn;
            }
            if (cw != dw * 2 || ch != dh * 2)
            {
                var to = turn ? _tmpA! : _tmpB!;
                _device!.StretchRect(cur,
                    new Rect(0, 0, cw, ch), to, new Rect(0, 0, dw * 2, dh * 2), TextureFilter.Linear);
                cur = to; cw = dw * 2; ch = dh * 2; turn = !turn;
            }
        }
        else
        {
            // Hedefin 2 katına kadar yarıya indirerek.
            while ((cw > dw * 2 || ch > dh * 2) && (_tmpA != null && _tmpB != null))
            {
                // Each side is clamped to the target. When upscaling, cw already fits within dw*2,
                // so the loop is skipped and only the final stretch runs.
                int nw = Math.Max(dw, cw / 2), nh = Math.Max(dh, ch / 2);
                if (nw < 1 || nh < 1) break;
                var to = turn ? _tmpA! : _tmpB!;
                _device!.StretchRect(cur,
                    new Rect(0, 0, cw, ch), to, new Rect(0, 0, nw, nh), TextureFilter.Linear);
                cur = to; cw = nw; ch = nh;
                turn = !turn;
            }
        }
        // The last pass writes from whichever surface holds the current image into the target at
        // its exact size.
        _device!.StretchRect(cur,
            new Rect(0, 0, cw, ch), _rtSurf!, new Rect(0, 0, dw, dh), TextureFilter.Linear);
        Sun(dw, dh);
        return true;
    }

    private void Sun(int dw, int dh)
    {
        // SetBackBuffer sonrası Lock + AddDirtyRect + Unlock.
        Image.Lock();
        // The target surface becomes Image's back buffer, and the dirty rectangle covers the whole
        // output.
        Image.SetBackBuffer(D3DResourceType.IDirect3DSurface9, _rtSurf!.NativePointer);
        Image.AddDirtyRect(new IntRect(0, 0, dw, dh));
        Image.Unlock();
    }

    /// <summary>Son çerçevede kubik yol kullanıldı mı.</summary>
    public bool SonKubik { get; private set; }

    // Kubik yalnız küçültmede ve oran en az 2/3 iken kullanılır.
    private bool KubikUygunMu(int dw, int dh)
        => !KubikKapali && !_kubikYok && _srcTex != null && dw < _sw && dh < _sh
           && dw * 3 >= _sw * 2 && dh * 3 >= _sh * 2;

    // Vertex: XYZRHW + uv, hedef-piksel koordinatları.
    [StructLayout(LayoutKind.Sequential)]
    private struct Kose { public float X, Y, Z, Rhw, U, V; }

    /// <summary>
    /// Loads the shader bytes from the manifest resource on first use; if the resource is missing,
    /// cubic scaling is disabled. It then draws one quad over the target, sampling the source with
    /// point filtering.
    /// </summary>
    private unsafe bool KubikCiz(int dw, int dh)
    {
        try
        {
            D3DDevice dev = _device!;
            // Shader kodu assembly'de gömülü kaynak olarak durur.
            if (_kubikPs == null)
            {
                var asm = typeof(GpuScaler).Assembly;
                using var ks = asm.GetManifestResourceStream("RentaZa.Kubik.ps");
                if (ks == null) { _kubikYok = true; return false; }
                var kod = new byte[ks.Length];
                ks.ReadExactly(kod);
                _kubikPs = dev.CreatePixelShader<byte>(kod);
            }

            // The render target is set on every call because EnsureTarget may have replaced
            // _rtSurf.
            dev.SetRenderTarget(0, _rtSurf!);
            dev.BeginScene();
            try
            {
                dev.SetRenderState(RenderState.ZEnable,   false);
                dev.SetRenderState(RenderState.Lighting,  false);
                dev.SetRenderState(RenderState.CullMode,  (int)Cull.None);
                dev.SetRenderState(RenderState.AlphaBlendEnable, false);
                dev.SetRenderState(RenderState.AlphaTestEnable, false);
                dev.SetRenderState(RenderState.ScissorTestEnable, false);

                dev.SetTexture(0, _srcTex!);
                // Nokta örnekleme: süzmeyi shader yapar.
                dev.SetSamplerState(0, SamplerState.MinFilter, (int)TextureFilter.Point);
                dev.SetSamplerState(0, SamplerState.MagFilter, (int)TextureFilter.Point);
                dev.SetSamplerState(0, SamplerState.MipFilter, (int)TextureFilter.None);
                dev.SetSamplerState(0, SamplerState.AddressU, (int)TextureAddress.Clamp);
                dev.SetSamplerState(0, SamplerState.AddressV, (int)TextureAddress.Clamp);

                // With no vertex shader and PositionRhw, the vertices are already in target pixel
                // coordinates.
                dev.VertexShader = null;
                dev.PixelShader = _kubikPs;
                dev.VertexFormat = VertexFormat.PositionRhw | VertexFormat.Texture1;

                // c0 = (sw, sh, ölçek, _)
                dev.SetPixelShaderConstant(0,
                    new float[] { _sw, _sh, (float)dw / _sw, 0f });

                // In strip order 0,1,2,3 the vertices form two triangles covering dw×dh. The -0.5
                // offset is the usual Direct3D 9 alignment of pixel centers to texels, and UVs
                // 0..1 span the whole source.
                var v = stackalloc Kose[4];
                v[0] = new Kose { X = -0.5f,       Y = -0.5f,       Z = 0, Rhw = 1, U = 0, V = 0 };
                v[1] = new Kose { X = dw - 0.5f,   Y = -0.5f,       Z = 0, Rhw = 1, U = 1, V = 0 };
                v[2] = new Kose { X = -0.5f,       Y = dh - 0.5f,   Z = 0, Rhw = 1, U = 0, V = 1 };
                v[3] = new Kose { X = dw - 0.5f,   Y = dh - 0.5f,   Z = 0, Rhw = 1, U = 1, V = 1 };
                dev.DrawPrimitiveUP(PrimitiveType.TriangleStrip, 2, (nint)v, (uint)sizeof(Kose));
            }
            finally
            {
                // Runs even if drawing throws, so the scene is always closed and the shader and
                // texture are unbound.
                dev.EndScene();
                dev.PixelShader = null;
                dev.SetTexture(0, null);
            }
            return true;
        }
        catch
        {
            // Bu donanımda/sürücüde başarısız -> bu oturumda bir daha deneme, eski StretchRect'e düş
            _kubikYok = true;
            return false;
        }
    }

    /// <summary>Eski ölçekleme yolunu zorlar (RENTAZA_ESKI_OLCEK=1).</summary>
    public static bool EskiSema { get; set; } = Environment.GetEnvironmentVariable("RENTAZA_ESKI_OLCEK") == "1";

    /// <summary>Kubik ölçeklemeyi kapatır (RENTAZA_KUBIK=0).</summary>
    public static bool KubikKapali { get; set; } = Environment.GetEnvironmentVariable("RENTAZA_KUBIK") == "0";

    private bool EnsureTemps(int w, int h)
    {
        // Rounds each side up to a multiple of 256 with a minimum of 256: 1000 becomes 1024, and
        // 100 becomes 256.
        w = Math.Max(256, (w + 255) & ~255);
        h = Math.Max(256, (h + 255) & ~255);
        // Existing temps are kept when they are at least as large in both sides; otherwise both
        // are replaced.
        if (_tmpA != null && _tmpB != null && _tmpW >= w && _tmpH >= h) return true;
        _tmpA?.Dispose(); _tmpB?.Dispose();
        _tmpA = _tmpB = null; _tmpW = _tmpH = 0;
        try
        {
            _tmpA = _device!.CreateRenderTarget((uint)w, (uint)h, Format.A8R8G8B8, MultisampleType.None, 0, false);
            _tmpB = _device!.CreateRenderTarget((uint)w, (uint)h, Format.A8R8G8B8, MultisampleType.None, 0, false);
            _tmpW = w; _tmpH = h;
            return true;
        }
        catch
        {
            // On failure both temps are cleared, so callers see a null pair.
            _tmpA?.Dispose(); _tmpB?.Dispose();
            _tmpA = _tmpB = null; _tmpW = _tmpH = 0;
            return false;
        }
    }

    /// <summary>Hedef yüzeyi BGRA (üstten-alta) olarak geri okur.
    /// Aygıt yoksa ya da hedef hiç ölçeklenmemişse null.</summary>
    public unsafe byte[]? GeriOku(out int w, out int h)
    {
        // w and h are set even when null is returned.
        w = _dw; h = _dh;
        if (_device == null || _rtSurf == null || _dw <= 0 || _dh <= 0) return null;
        try
        {
            // GetRenderTargetData needs a system-memory surface of the same size and format. Rows
            // are copied without the pitch padding.
            using var tampon = _device.CreateOffscreenPlainSurface((uint)_dw, (uint)_dh, Format.A8R8G8B8, Pool.SystemMemory);
            _device.GetRenderTargetData(_rtSurf, tampon);
            var rect = tampon.LockRect(LockFlags.ReadOnly);
            var baytlar = new byte[_dw * _dh * 4];
            var kaynak = (byte*)rect.DataPointer;
            fixed (byte* hedef = baytlar)
            {
                int satir = _dw * 4;
                for (int y = 0; y < _dh; y++)
                    Buffer.MemoryCopy(kaynak + y * rect.Pitch, hedef + y * satir, satir, satir);
            }
            tampon.UnlockRect();
            return baytlar;
        }
        catch
        {
            return null;
        }
    }

    private void EnsureSource(int sw, int sh)
    {
        // A size change also discards the temps and clears _hasFrame. Dynamic usage in the default
        // pool lets the CPU lock the texture.
        if (_srcTex != null && _sw == sw && _sh == sh) return;
        _srcSurf?.Dispose(); _srcTex?.Dispose(); _tmpA?.Dispose(); _tmpB?.Dispose();
        _tmpA = _tmpB = null; _tmpW = _tmpH = 0;
        _sw = sw; _sh = sh; _hasFrame = false;
        _srcTex = _device!.CreateTexture((uint)sw, (uint)sh, 1, Usage.Dynamic,
            Format.A8R8G8B8, Pool.Default);
        _srcSurf = _srcTex.GetSurfaceLevel(0);
    }

    private void EnsureTarget(int dw, int dh)
    {
        // Recreated only when the output size changes.
        if (_rtSurf != null && _dw == dw && _dh == dh) return;
        _rtSurf?.Dispose();
        _dw = dw; _dh = dh;
        _rtSurf = _device!.CreateRenderTarget((uint)dw, (uint)dh, Format.A8R8G8B8, MultisampleType.None, 0, false);
    }

    /// <summary>
    /// Each release is wrapped separately so one failure does not stop the rest. Fields are nulled
    /// afterward, so a second call finds nothing to release.
    /// </summary>
    public void Dispose()
    {
        // Önce shader, sonra yüzeyler, en son aygıt.
        try { _kubikPs?.Dispose(); } catch { }
        _kubikPs = null;
        try { _srcSurf?.Dispose(); } catch { }
        try { _srcTex?.Dispose(); } catch { }
        try { _rtSurf?.Dispose(); } catch { }
        try { _tmpA?.Dispose(); } catch { }
        try { _tmpB?.Dispose(); } catch { }
        try { _device?.Dispose(); } catch { }
        try { _d3d?.Dispose(); } catch { }
        _srcSurf = null; _srcTex = null; _rtSurf = null; _tmpA = null; _tmpB = null;
        _device = null; _d3d = null;
        _hasFrame = false;
        IsReady = false;
    }
}
