using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using RentaZa.Client;

namespace RentaZa.Mac;

/// <summary>
/// macOS VideoToolbox ile donanım H.264: Cozucu (VTDecompressionSession, Annex-B giriş, BGRA çıkış)
/// ve Kodlayici (VTCompressionSession, BGRA giriş, anahtar karede SPS/PPS önde Annex-B çıkış).
/// macOS dışında Var yerel koda dokunmadan false; çağıranlar o zaman JPEG'de kalır.
/// Sıfırdan farklı her OSStatus istisna olarak fırlatılır.
/// </summary>
public static unsafe class MacH264
{
    private const string VT = "/System/Library/Frameworks/VideoToolbox.framework/VideoToolbox";
    private const string CM = "/System/Library/Frameworks/CoreMedia.framework/CoreMedia";
    private const string CV = "/System/Library/Frameworks/CoreVideo.framework/CoreVideo";
    private const string CF = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    /// <summary>kCMVideoCodecType_H264 ('avc1').</summary>
    private const uint H264Kodu = 0x61766331;

    /// <summary>kCVPixelFormatType_32BGRA ('BGRA').</summary>
    private const uint Bgra = 0x42475241;

    private static readonly byte[] BaslangicKodu = { 0, 0, 0, 1 };

    /// <summary>İlk soruda bir kez denenir; macOS dışında hiç çağrılmaz.</summary>
    private static readonly Lazy<bool> _var = new(() =>
    {
        try { return VTIsHardwareDecodeSupported(H264Kodu) != 0; }
        catch { return false; } // DllNotFound / EntryPointNotFound: VideoToolbox yok
    });

    /// <summary>Donanım H.264 (VideoToolbox) bu makinede var mı; macOS dışında her zaman false.</summary>
    public static bool Var => OperatingSystem.IsMacOS() && _var.Value;

    /// <summary>VTDecompressionSession çözücüsü: Annex-B H.264 paketini sıkı paketlenmiş BGRA karelere çözer.</summary>
    public sealed class Cozucu : IH264Cozucu
    {
        private readonly List<(byte[] bgra, int w, int h)> _kareler = new();
        private GCHandle _tutamac;
        private nint _oturum, _bicim;
        private byte[]? _sps, _pps;
        private Exception? _hata;

        public Cozucu(int w, int h)
        {
            // Oturum ilk SPS/PPS ile kurulur; boyut akıştan gelir.
            if (!Var) throw new PlatformNotSupportedException("VideoToolbox H.264 çözücü yok.");
            _tutamac = GCHandle.Alloc(this);
        }

        public IReadOnlyList<(byte[] bgra, int w, int h)> Coz(byte[] paket, int w, int h, bool key)
        {
            // Oturum yokken anahtar olmayan kare çözülemez: boş liste, çağıran anahtar kare ister.
            if (_oturum == 0 && !key) return Array.Empty<(byte[], int, int)>();
            byte[]? sps = null, pps = null;
            var dilimler = new List<(int bas, int uzunluk)>();
            int toplam = 0;
            foreach (var (bas, uzunluk) in NalBol(paket))
            {
                int tur = paket[bas] & 0x1F;
                if (tur == 7) sps = paket.AsSpan(bas, uzunluk).ToArray();
                else if (tur == 8) pps = paket.AsSpan(bas, uzunluk).ToArray();
                else if (tur != 9) { dilimler.Add((bas, uzunluk)); toplam += 4 + uzunluk; } // 9: AUD
            }
            // SPS/PPS değişince (çözünürlük değişimi) oturum yeniden kurulur.
            if (sps != null && pps != null && (_oturum == 0 || !sps.AsSpan().SequenceEqual(_sps) || !pps.AsSpan().SequenceEqual(_pps)))
                OturumKur(sps, pps);
            if (_oturum == 0 || dilimler.Count == 0) return Array.Empty<(byte[], int, int)>();

            // Annex-B → AVCC: her NAL'ın önüne 4 baytlık big-endian uzunluk.
            var avcc = new byte[toplam];
            int k = 0;
            foreach (var (bas, uzunluk) in dilimler)
            {
                BinaryPrimitives.WriteInt32BigEndian(avcc.AsSpan(k), uzunluk);
                Buffer.BlockCopy(paket, bas, avcc, k + 4, uzunluk);
                k += 4 + uzunluk;
            }
            nint blok = 0, ornek = 0;
            try
            {
                // Bellek CoreMedia'nın olsun (kCMBlockBufferAssureMemoryNowFlag): çözücü tamponu tutabilir.
                Denetle(CMBlockBufferCreateWithMemoryBlock(0, 0, (nuint)toplam, 0, 0, 0, (nuint)toplam, 1, &blok), "CMBlockBufferCreateWithMemoryBlock");
                fixed (byte* p = avcc)
                    Denetle(CMBlockBufferReplaceDataBytes(p, blok, 0, (nuint)toplam), "CMBlockBufferReplaceDataBytes");
                nuint boy = (nuint)toplam;
                Denetle(CMSampleBufferCreateReady(0, blok, _bicim, 1, 0, 0, 1, &boy, &ornek), "CMSampleBufferCreateReady");
                uint bilgi;
                // Bayrak 0: eşzamanlı çözme, geri çağrı bu çağrı dönmeden gelir.
                Denetle(VTDecompressionSessionDecodeFrame(_oturum, ornek, 0, GCHandle.ToIntPtr(_tutamac), &bilgi), "VTDecompressionSessionDecodeFrame");
            }
            finally
            {
                if (ornek != 0) CFRelease(ornek);
                if (blok != 0) CFRelease(blok);
            }
            lock (_kareler)
            {
                var hata = _hata;
                _hata = null;
                if (hata != null) throw new InvalidOperationException("H.264 çözme hatası.", hata);
                var sonuc = _kareler.ToArray();
                _kareler.Clear();
                return sonuc;
            }
        }

        private void OturumKur(byte[] sps, byte[] pps)
        {
            Kapat();
            nint bicim = 0, oturum = 0, hedef = Sozluk();
            try
            {
                fixed (byte* s = sps, p = pps)
                {
                    nint* isaretler = stackalloc nint[] { (nint)s, (nint)p };
                    nuint* boylar = stackalloc nuint[] { (nuint)sps.Length, (nuint)pps.Length };
                    Denetle(CMVideoFormatDescriptionCreateFromH264ParameterSets(0, 2, isaretler, boylar, 4, &bicim), "CMVideoFormatDescriptionCreateFromH264ParameterSets");
                }
                SayiKoy(hedef, Sabit.PikselBicimi, (int)Bgra);
                var kayit = new CozmeGeriCagrisi { Islev = &Cikti, RefCon = 0 };
                Denetle(VTDecompressionSessionCreate(0, bicim, 0, hedef, &kayit, &oturum), "VTDecompressionSessionCreate");
            }
            catch
            {
                if (bicim != 0) CFRelease(bicim);
                throw;
            }
            finally { CFRelease(hedef); }
            _bicim = bicim; _oturum = oturum; _sps = sps; _pps = pps;
        }

        /// <summary>VTDecompressionOutputCallback: kareyi kopyalar; istisna yerel koda geçmez, Coz'da fırlatılır.</summary>
        [UnmanagedCallersOnly]
        private static void Cikti(nint refCon, nint kareRefCon, int durum, uint bilgi, nint goruntu, CMTime zaman, CMTime sure)
        {
            if (GCHandle.FromIntPtr(kareRefCon).Target is not Cozucu c) return;
            lock (c._kareler)
            {
                try
                {
                    Denetle(durum, "VTDecompressionOutputCallback");
                    if (goruntu != 0) c._kareler.Add(Kopyala(goruntu)); // boş: kare düşürüldü
                }
                catch (Exception e) { c._hata = e; }
            }
        }

        private void Kapat()
        {
            if (_oturum != 0)
            {
                VTDecompressionSessionInvalidate(_oturum);
                CFRelease(_oturum);
                _oturum = 0;
            }
            if (_bicim != 0) CFRelease(_bicim);
            _bicim = 0;
        }

        public void Dispose()
        {
            Kapat();
            if (_tutamac.IsAllocated) _tutamac.Free();
        }
    }

    /// <summary>VTCompressionSession kodlayıcısı: BGRA kareyi Annex-B H.264'e kodlar (W/H çift, B-kare yok).</summary>
    public sealed class Kodlayici : IDisposable
    {
        private GCHandle _tutamac;
        private nint _oturum;
        private long _zaman;
        private byte[]? _cikti;
        private bool _key;
        private Exception? _hata;

        public int W { get; }
        public int H { get; }

        public Kodlayici(int w, int h)
        {
            if (!Var) throw new PlatformNotSupportedException("VideoToolbox H.264 kodlayıcı yok.");
            W = w & ~1;
            H = h & ~1;
            _tutamac = GCHandle.Alloc(this);
            try
            {
                nint oturum;
                Denetle(VTCompressionSessionCreate(0, W, H, H264Kodu, 0, 0, 0, &Cikti, GCHandle.ToIntPtr(_tutamac), &oturum), "VTCompressionSessionCreate");
                _oturum = oturum;
                Ayarla(Sabit.GercekZamanli, Sabit.Dogru);
                Ayarla(Sabit.Profil, Sabit.TemelProfil);
                Ayarla(Sabit.YenidenSiralama, Sabit.Yanlis);
                nint aralik = Sayi(120);
                try { Ayarla(Sabit.AnahtarAraligi, aralik); }
                finally { CFRelease(aralik); }
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Bir kareyi kodlar ve çıktıyı eşzamanlı alır (VTCompressionSessionCompleteFrames).
        /// Kodlayıcı kareyi düşürdüyse null: çağıran bu kareyi JPEG gönderir.
        /// </summary>
        public (byte[]? h264, bool key)? Encode(byte[] bgra, int stride, bool keyIste)
        {
            nint piksel = 0, ozellik = 0;
            _cikti = null;
            _hata = null;
            try
            {
                Denetle(CVPixelBufferCreate(0, (nuint)W, (nuint)H, Bgra, 0, &piksel), "CVPixelBufferCreate");
                Denetle(CVPixelBufferLockBaseAddress(piksel, 0), "CVPixelBufferLockBaseAddress");
                try
                {
                    // Hedef satırları dolgulu olabilir: her satır kendi bytes-per-row'u ile.
                    byte* hedef = (byte*)CVPixelBufferGetBaseAddress(piksel);
                    nint satir = (nint)CVPixelBufferGetBytesPerRow(piksel);
                    for (int y = 0; y < H; y++)
                        bgra.AsSpan(y * stride, W * 4).CopyTo(new Span<byte>(hedef + y * satir, W * 4));
                }
                finally { CVPixelBufferUnlockBaseAddress(piksel, 0); }
                if (keyIste)
                {
                    ozellik = Sozluk();
                    CFDictionarySetValue(ozellik, Sabit.AnahtarKareZorla, Sabit.Dogru);
                }
                // Zaman damgası milisaniye, kesin artan (hız denetimi kare aralığını buradan okur).
                _zaman = Math.Max(_zaman + 1, Environment.TickCount64);
                var pts = new CMTime { Deger = _zaman, Olcek = 1000, Bayrak = 1 };
                Denetle(VTCompressionSessionEncodeFrame(_oturum, piksel, pts, default, ozellik, 0, null), "VTCompressionSessionEncodeFrame");
                // Geçersiz zaman (default): bekleyen tüm kareler şimdi çıkar.
                Denetle(VTCompressionSessionCompleteFrames(_oturum, default), "VTCompressionSessionCompleteFrames");
            }
            finally
            {
                if (ozellik != 0) CFRelease(ozellik);
                if (piksel != 0) CFRelease(piksel);
            }
            if (_hata != null) throw new InvalidOperationException("H.264 kodlama hatası.", _hata);
            return _cikti == null ? null : (_cikti, _key);
        }

        /// <summary>VTCompressionOutputCallback: istisna yerel koda geçmez, Encode'da fırlatılır.</summary>
        [UnmanagedCallersOnly]
        private static void Cikti(nint refCon, nint kareRefCon, int durum, uint bilgi, nint ornek)
        {
            if (GCHandle.FromIntPtr(refCon).Target is not Kodlayici k) return;
            try
            {
                Denetle(durum, "VTCompressionOutputCallback");
                if (ornek != 0) k.Oku(ornek); // boş: kare düşürüldü
            }
            catch (Exception e) { k._hata = e; }
        }

        /// <summary>Örnek tamponunu Annex-B'ye çevirir; anahtar karede (NotSync eki yok) önce SPS/PPS.</summary>
        private void Oku(nint ornek)
        {
            nint ekler = CMSampleBufferGetSampleAttachmentsArray(ornek, 0);
            bool key = ekler == 0 || CFArrayGetCount(ekler) == 0
                || CFDictionaryContainsKey(CFArrayGetValueAtIndex(ekler, 0), Sabit.EsZamanliDegil) == 0;
            nint bicim = CMSampleBufferGetFormatDescription(ornek);
            nuint sayi;
            int basUzunluk;
            Denetle(CMVideoFormatDescriptionGetH264ParameterSetAtIndex(bicim, 0, null, null, &sayi, &basUzunluk), "CMVideoFormatDescriptionGetH264ParameterSetAtIndex");
            var cikti = new MemoryStream();
            if (key)
            {
                for (nuint i = 0; i < sayi; i++)
                {
                    byte* ps;
                    nuint boy;
                    Denetle(CMVideoFormatDescriptionGetH264ParameterSetAtIndex(bicim, i, &ps, &boy, null, null), "CMVideoFormatDescriptionGetH264ParameterSetAtIndex");
                    cikti.Write(BaslangicKodu);
                    cikti.Write(new ReadOnlySpan<byte>(ps, (int)boy));
                }
            }
            nint blok = CMSampleBufferGetDataBuffer(ornek);
            var veri = new byte[(int)CMBlockBufferGetDataLength(blok)];
            fixed (byte* p = veri)
                Denetle(CMBlockBufferCopyDataBytes(blok, 0, (nuint)veri.Length, p), "CMBlockBufferCopyDataBytes");
            // AVCC → Annex-B: big-endian uzunluk önekleri başlangıç kodu olur.
            for (int i = 0; i + basUzunluk <= veri.Length;)
            {
                int n = 0;
                for (int j = 0; j < basUzunluk; j++) n = (n << 8) | veri[i + j];
                i += basUzunluk;
                cikti.Write(BaslangicKodu);
                cikti.Write(veri, i, n);
                i += n;
            }
            _cikti = cikti.ToArray();
            _key = key;
        }

        private void Ayarla(nint anahtar, nint deger) =>
            Denetle(VTSessionSetProperty(_oturum, anahtar, deger), "VTSessionSetProperty");

        public void Dispose()
        {
            if (_oturum != 0)
            {
                VTCompressionSessionInvalidate(_oturum);
                CFRelease(_oturum);
                _oturum = 0;
            }
            if (_tutamac.IsAllocated) _tutamac.Free();
        }
    }

    /// <summary>Annex-B başlangıç kodlarıyla (00 00 01 / 00 00 00 01) ayrılmış boş olmayan NAL birimlerinin yerleri.</summary>
    private static List<(int bas, int uzunluk)> NalBol(byte[] veri)
    {
        var nallar = new List<(int, int)>();
        int bas = -1;
        for (int i = 0; i + 2 < veri.Length; i++)
        {
            if (veri[i] != 0 || veri[i + 1] != 0 || veri[i + 2] != 1) continue;
            if (bas >= 0) NalEkle(nallar, veri, bas, i);
            bas = i + 3;
            i += 2;
        }
        if (bas >= 0) NalEkle(nallar, veri, bas, veri.Length);
        return nallar;
    }

    private static void NalEkle(List<(int, int)> nallar, byte[] veri, int bas, int son)
    {
        // Sondaki sıfırlar NAL'a değil sonraki 4 baytlık başlangıç koduna aittir.
        while (son > bas && veri[son - 1] == 0) son--;
        if (son > bas) nallar.Add((bas, son - bas));
    }

    /// <summary>Çözülmüş CVPixelBuffer'ı (BGRA) satır dolgusunu atarak sıkı paketlenmiş diziye kopyalar.</summary>
    private static (byte[] bgra, int w, int h) Kopyala(nint piksel)
    {
        Denetle(CVPixelBufferLockBaseAddress(piksel, 1), "CVPixelBufferLockBaseAddress"); // 1: salt okunur
        try
        {
            int w = (int)CVPixelBufferGetWidth(piksel), h = (int)CVPixelBufferGetHeight(piksel);
            nint satir = (nint)CVPixelBufferGetBytesPerRow(piksel);
            byte* kaynak = (byte*)CVPixelBufferGetBaseAddress(piksel);
            var bgra = new byte[w * 4 * h];
            for (int y = 0; y < h; y++)
                new ReadOnlySpan<byte>(kaynak + y * satir, w * 4).CopyTo(bgra.AsSpan(y * w * 4));
            return (bgra, w, h);
        }
        finally { CVPixelBufferUnlockBaseAddress(piksel, 1); }
    }

    private static void Denetle(int durum, string islev)
    {
        if (durum != 0) throw new InvalidOperationException($"{islev} başarısız (OSStatus {durum}).");
    }

    /// <summary>CFType anahtar/değerli yeni bir sözlük; çağıran CFRelease eder.</summary>
    private static nint Sozluk() => CFDictionaryCreateMutable(0, 0, Sabit.AnahtarGeriCagrilari, Sabit.DegerGeriCagrilari);

    /// <summary>Yeni bir CFNumber (kCFNumberSInt32Type = 3); çağıran CFRelease eder.</summary>
    private static nint Sayi(int deger) => CFNumberCreate(0, 3, &deger);

    private static void SayiKoy(nint sozluk, nint anahtar, int deger)
    {
        nint sayi = Sayi(deger);
        CFDictionarySetValue(sozluk, anahtar, sayi);
        CFRelease(sayi);
    }

    /// <summary>Çerçevelerin dışa açık sabitleri (dlsym); ilk kullanımda, yalnız macOS'ta okunur.</summary>
    private static class Sabit
    {
        public static readonly nint Dogru = Oku(CF, "kCFBooleanTrue");
        public static readonly nint Yanlis = Oku(CF, "kCFBooleanFalse");
        // Bu ikisi yapı (struct) globalleridir: adresleri kullanılır, içerikleri değil.
        public static readonly nint AnahtarGeriCagrilari = Adres(CF, "kCFTypeDictionaryKeyCallBacks");
        public static readonly nint DegerGeriCagrilari = Adres(CF, "kCFTypeDictionaryValueCallBacks");
        public static readonly nint PikselBicimi = Oku(CV, "kCVPixelBufferPixelFormatTypeKey");
        public static readonly nint EsZamanliDegil = Oku(CM, "kCMSampleAttachmentKey_NotSync");
        public static readonly nint GercekZamanli = Oku(VT, "kVTCompressionPropertyKey_RealTime");
        public static readonly nint Profil = Oku(VT, "kVTCompressionPropertyKey_ProfileLevel");
        public static readonly nint TemelProfil = Oku(VT, "kVTProfileLevel_H264_Baseline_AutoLevel");
        public static readonly nint YenidenSiralama = Oku(VT, "kVTCompressionPropertyKey_AllowFrameReordering");
        public static readonly nint AnahtarAraligi = Oku(VT, "kVTCompressionPropertyKey_MaxKeyFrameInterval");
        public static readonly nint AnahtarKareZorla = Oku(VT, "kVTEncodeFrameOptionKey_ForceKeyFrame");

        private static nint Adres(string kutuphane, string ad) => NativeLibrary.GetExport(NativeLibrary.Load(kutuphane), ad);
        private static nint Oku(string kutuphane, string ad) => Marshal.ReadIntPtr(Adres(kutuphane, ad));
    }

    // --- macOS: yerel P/Invoke (VideoToolbox / CoreMedia / CoreVideo / CoreFoundation) ---
    [StructLayout(LayoutKind.Sequential)]
    private struct CMTime { public long Deger; public int Olcek; public uint Bayrak; public long Donem; }

    /// <summary>VTDecompressionOutputCallbackRecord.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CozmeGeriCagrisi { public delegate* unmanaged<nint, nint, int, uint, nint, CMTime, CMTime, void> Islev; public nint RefCon; }

    [DllImport(VT)] static extern byte VTIsHardwareDecodeSupported(uint codecType);
    [DllImport(VT)] static extern int VTDecompressionSessionCreate(nint allocator, nint formatDescription, nint decoderSpecification, nint destinationImageBufferAttributes, CozmeGeriCagrisi* outputCallback, nint* sessionOut);
    [DllImport(VT)] static extern int VTDecompressionSessionDecodeFrame(nint session, nint sampleBuffer, uint decodeFlags, nint sourceFrameRefCon, uint* infoFlagsOut);
    [DllImport(VT)] static extern void VTDecompressionSessionInvalidate(nint session);
    [DllImport(VT)] static extern int VTCompressionSessionCreate(nint allocator, int width, int height, uint codecType, nint encoderSpecification, nint sourceImageBufferAttributes, nint compressedDataAllocator, delegate* unmanaged<nint, nint, int, uint, nint, void> outputCallback, nint outputCallbackRefCon, nint* sessionOut);
    [DllImport(VT)] static extern int VTSessionSetProperty(nint session, nint propertyKey, nint propertyValue);
    [DllImport(VT)] static extern int VTCompressionSessionEncodeFrame(nint session, nint imageBuffer, CMTime presentationTimeStamp, CMTime duration, nint frameProperties, nint sourceFrameRefCon, uint* infoFlagsOut);
    [DllImport(VT)] static extern int VTCompressionSessionCompleteFrames(nint session, CMTime completeUntilPresentationTimeStamp);
    [DllImport(VT)] static extern void VTCompressionSessionInvalidate(nint session);

    [DllImport(CM)] static extern int CMVideoFormatDescriptionCreateFromH264ParameterSets(nint allocator, nuint parameterSetCount, nint* parameterSetPointers, nuint* parameterSetSizes, int nalUnitHeaderLength, nint* formatDescriptionOut);
    [DllImport(CM)] static extern int CMVideoFormatDescriptionGetH264ParameterSetAtIndex(nint videoDesc, nuint parameterSetIndex, byte** parameterSetPointerOut, nuint* parameterSetSizeOut, nuint* parameterSetCountOut, int* nalUnitHeaderLengthOut);
    [DllImport(CM)] static extern int CMBlockBufferCreateWithMemoryBlock(nint structureAllocator, nint memoryBlock, nuint blockLength, nint blockAllocator, nint customBlockSource, nuint offsetToData, nuint dataLength, uint flags, nint* blockBufferOut);
    [DllImport(CM)] static extern int CMBlockBufferReplaceDataBytes(void* sourceBytes, nint destinationBuffer, nuint offsetIntoDestination, nuint dataLength);
    [DllImport(CM)] static extern int CMSampleBufferCreateReady(nint allocator, nint dataBuffer, nint formatDescription, nint numSamples, nint numSampleTimingEntries, nint sampleTimingArray, nint numSampleSizeEntries, nuint* sampleSizeArray, nint* sampleBufferOut);
    [DllImport(CM)] static extern nint CMSampleBufferGetSampleAttachmentsArray(nint sampleBuffer, byte createIfNecessary);
    [DllImport(CM)] static extern nint CMSampleBufferGetFormatDescription(nint sampleBuffer);
    [DllImport(CM)] static extern nint CMSampleBufferGetDataBuffer(nint sampleBuffer);
    [DllImport(CM)] static extern nuint CMBlockBufferGetDataLength(nint blockBuffer);
    [DllImport(CM)] static extern int CMBlockBufferCopyDataBytes(nint sourceBuffer, nuint offsetToData, nuint dataLength, void* destination);

    [DllImport(CV)] static extern int CVPixelBufferCreate(nint allocator, nuint width, nuint height, uint pixelFormatType, nint pixelBufferAttributes, nint* pixelBufferOut);
    [DllImport(CV)] static extern int CVPixelBufferLockBaseAddress(nint pixelBuffer, ulong lockFlags);
    [DllImport(CV)] static extern int CVPixelBufferUnlockBaseAddress(nint pixelBuffer, ulong unlockFlags);
    [DllImport(CV)] static extern nint CVPixelBufferGetBaseAddress(nint pixelBuffer);
    [DllImport(CV)] static extern nuint CVPixelBufferGetBytesPerRow(nint pixelBuffer);
    [DllImport(CV)] static extern nuint CVPixelBufferGetWidth(nint pixelBuffer);
    [DllImport(CV)] static extern nuint CVPixelBufferGetHeight(nint pixelBuffer);

    [DllImport(CF)] static extern nint CFDictionaryCreateMutable(nint allocator, nint capacity, nint keyCallBacks, nint valueCallBacks);
    [DllImport(CF)] static extern void CFDictionarySetValue(nint dictionary, nint key, nint value);
    [DllImport(CF)] static extern byte CFDictionaryContainsKey(nint dictionary, nint key);
    [DllImport(CF)] static extern nint CFNumberCreate(nint allocator, nint numberType, void* valuePtr);
    [DllImport(CF)] static extern nint CFArrayGetCount(nint array);
    [DllImport(CF)] static extern nint CFArrayGetValueAtIndex(nint array, nint index);
    [DllImport(CF)] static extern void CFRelease(nint cf);
}
