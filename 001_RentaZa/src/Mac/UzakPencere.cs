using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using RentaZa.Client;
using RentaZa.Core.Protocol;

namespace RentaZa.Mac;

public partial class UzakPencere : Window
{
    private sealed record SohbetSatiri(string Kimden, string Metin, bool Bizden, DateTime Zaman);

    private sealed class UzakPencereDto
    {
        public long H { get; set; }
        public bool M { get; set; }
        public bool A { get; set; }
        public string T { get; set; } = "";
        public string P { get; set; } = "";
    }

    /// <summary>
    /// Holds all state for one session tab, so switching tabs never mixes connections, images or
    /// measurements.
    /// </summary>
    private sealed class OturumSekme
    {
        /// <summary>
        /// Both are required, so an object initializer that leaves either unset does not compile.
        /// </summary>
        public required Guid Sid; public required string Ad;
        // Bağlanılan cihazın (DeviceId) kendi kalıcı kimliği.
        public string? DeviceId;
        public string SonSifre = ""; // v32.0: oturum kaydı için
        public bool SrpDestekli; // v32.0: bu sekme SRP parola verebilir mi
        public bool DusukCozunurlukKurtarildi; // v32.1: otomatik 2560x1440 -> 1920x1080 denemesi yapıldı mı
        public bool YenidenBaglaniyor; // UI çakışma koruması
        public long YenidenBaglanmaSonTick; // UI çakışma debounce
        public long SonOtoBaglanmaDenemeTick;

        /// <summary>
        /// Wb stays null until an image arrives, and the size defaults to 1920x1080.
        /// </summary>
        public WriteableBitmap? Wb; public int Rw = 1920, Rh = 1080;
        public int AktifMonitor; // v32.1: 255 = tüm ekranlar
        public List<MonitorInfo> Monitorler = new();
        public bool Karart; // ekran karartma (privacy screen)
        public bool GirisDondur; // v15.0: ajan klavye/fareyi bloklar
        public bool YalnizIzle; // yalnız izleme
        public int KaliteSeviyesi;
        public double Zoom = 1.0; public double PanX, PanY;
        public string Hat = "Sunucu";
        public string? DenemeMetin;

        public long SonNefesTick; public long SonDeneTick;
        // v28.5: hat akış ölçüsü (saniyelik delta).
        public long SonOlcumTick;
        public long SonOlcumBayt;
        public int SonOlcumKare;
        public double AnlikBaytSn;
        public int AnlikFps;
        public long ToplamAlinanBayt; // v28.6: oturum boyu toplam alınan bayt
        public int AnlikRttMs = -1;   // v32.0: hub gidiş-dönüş RTT (-1 = ölçülmedi)
        public bool KarakterGirisi;
        public bool CozunurlukDegistirme;               // v32.0: çözünürlük değiştirme (CAP_RES_CHANGE) — varsayılan yok
        public string VarsayilanKullanici = "";
        public string GirilenKullanici = "";
        public string? UzakPlatform;
        public bool UacDestekli;          // Capabilities UAC alanı
        public bool UacHazir;
        public bool UyariYetkiDugmesi;
        public string UyariTur = "";
        public string UyariMetin = "";
        public string UacYedekMetin = "";
        public long UyariGizleTick;
        public bool UacEngelAktif;
        public bool UacKartAcik;
        public bool UacGonderiliyor;
        public bool UacMesajHata;
        public int OkunmamisSohbet;       // okunmamış sohbet sayacı
        public Border? Kart;
        public TextBlock? Nokta;
        public TextBlock? Metin;
        public int KaroCizimPlanlandi;
        public int BekleyenFrameAck;
        /// <summary>
        /// This is a single slot, so at most one video frame waits at a time.
        /// </summary>
        public VideoFrameData? BekleyenVideo;
        public int VideoCizimPlanlandi;
        public UzakPencere? SahipPencere;

        public string UacMesaj = "";           // en son UAC işlem mesajı (başarı/hata/iptal)
        public string MevcutUzakKlasor = "";
        public string BekleyenOzelKlasor = "";
        /// <summary>
        /// The concurrent queue lets tiles be queued and drained from different threads without a
        /// lock. Each tile carries its own stride, the byte length of one row.
        /// </summary>
        public readonly ConcurrentQueue<(int X, int Y, int W, int H, byte[] Rgb, int Stride)> BekleyenKarolar = new();
        public readonly List<SohbetSatiri> Sohbetler = new();
    }
}
