using System.Collections.Concurrent;
using RentaZa.Client;
using RentaZa.Core.Files;
using RentaZa.Core.Protocol;
using RentaZa.Core.Security;
using RentaZa.Core.Wire;
using Xunit;

namespace RentaZa.Hub.Tests;

/// <summary>
/// The Panel's file window against MacOturum as MacAjan runs it. KonsolMotor has no file calls, so
/// the viewer side is written out here as ConsoleClient does it: requests sent encrypted, uploads
/// with Core's FileSender, downloads saved by a FileTransferManager under the path kept for the
/// transfer id.
/// </summary>
public partial class MacOturumTests
{
    private sealed class DosyaIzleyici : IAsyncDisposable
    {
        private readonly RentaZaConnection _hub;
        private readonly string _sifre;
        private readonly SessionCrypto _crypto = new();
        private readonly CancellationTokenSource _cts = new();
        private readonly TaskCompletionSource _anahtar = new();
        private readonly System.Threading.Channels.Channel<byte[]> _yanitlar = System.Threading.Channels.Channel.CreateUnbounded<byte[]>();
        private readonly ConcurrentDictionary<Guid, string> _hedefler = new();
        private readonly ConcurrentDictionary<Guid, TaskCompletionSource<(bool, string?)>> _indirilenler = new();
        private readonly FileTransferManager _alici;
        private Guid _sid;

        private DosyaIzleyici(RentaZaConnection hub, string sifre)
        {
            _hub = hub;
            _sifre = sifre;
            _alici = new FileTransferManager(m => _hedefler.GetValueOrDefault(Guid.Parse(m.TransferId))) { KarsiyaGonder = (_, ic) => GonderAsync(ic) };
            _alici.Completed += (id, _, ok, hata) => _indirilenler[id].TrySetResult((ok, hata));
        }

        public static async Task<DosyaIzleyici> BaglanAsync(YerelAyar ayar)
        {
            await using (var konsol = new KonsolMotor())
            {
                await konsol.ConnectAsync(KonsolMotor.VarsayilanSunucu, "Bekleyen", DeviceSecurity.GenerateDeviceId());
                await HubSunucusu.CevrimiciBekleAsync(konsol, ayar.DeviceId);
            }
            var hub = new RentaZaConnection(await SoketKurucu.BaglanAsync(KonsolMotor.VarsayilanSunucu, false, default));
            var izleyici = new DosyaIzleyici(hub, ayar.AccessPassword);
            await hub.SendControlAsync(ControlType.Hello, new HelloMessage { Role = ClientRole.Console, DisplayName = "Konsol", DeviceId = DeviceSecurity.GenerateDeviceId() });
            _ = Task.Run(izleyici.AlAsync);
            await hub.SendControlAsync(ControlType.ConnectRequest, new ConnectRequestMessage { TargetDeviceId = ayar.DeviceId, Password = ayar.AccessPassword });
            await izleyici._anahtar.Task.WaitAsync(TimeSpan.FromSeconds(10));
            return izleyici;
        }

        private async Task AlAsync()
        {
            try
            {
                while (await _hub.ReceiveFrameAsync(_cts.Token) is { } f)
                {
                    if (f.Channel == Channel.Control)
                    {
                        if (Codec.PeekControlType(f.Payload) != ControlType.ConnectResult) continue;
                        _sid = Guid.Parse(Codec.DecodeControl<ConnectResultMessage>(f.Payload).SessionId);
                        await _hub.SendPeerAsync(_sid, PeerType.KeyExchange, new KeyExchangeMessage { PublicKey = _crypto.ExportPublicKey(), Kdf = _crypto.IlanEdilenKdf });
                    }
                    else if (Codec.PeekPeerType(f.Payload) == PeerType.KeyExchange)
                    {
                        var ke = Codec.DecodePeer<KeyExchangeMessage>(f.Payload);
                        _crypto.DeriveKey(ke.PublicKey, _sifre, ke.Kdf);
                        _anahtar.TrySetResult();
                    }
                    else if (_crypto.UnwrapPeer(f.Payload) is { } ic)
                        switch (Codec.PeekPeerType(ic))
                        {
                            case PeerType.FileListResponse or PeerType.FileOpResponse: _yanitlar.Writer.TryWrite(ic); break;
                            case PeerType.FileUploadStart: _alici.OnUploadStart(Codec.DecodePeer<FileUploadStartMessage>(ic)); break;
                            case PeerType.FileChunk:
                                var (tid, ofset, veri) = Codec.DecodeFileChunk(ic);
                                _alici.OnChunk(tid, ofset, veri);
                                break;
                            case PeerType.FileComplete: _alici.OnComplete(Codec.DecodePeer<FileCompleteMessage>(ic)); break;
                            case PeerType.FileError: _alici.OnError(Codec.DecodePeer<FileErrorMessage>(ic)); break;
                            case PeerType.FileAck: FileSender.OnayAlindi(Codec.DecodePeer<FileAckMessage>(ic)); break;
                            case PeerType.FileResult: FileSender.SonucAlindi(Codec.DecodePeer<FileResultMessage>(ic)); break;
                        }
                }
            }
            catch (OperationCanceledException) { }
        }

        public Task GonderAsync(byte[] ic) => _hub.SendPeerRawAsync(_sid, _crypto.WrapPeer(ic));

        /// <summary>A list or file-operation request and its answer.</summary>
        public async Task<T> SorAsync<T>(PeerType tur, object istek)
        {
            await GonderAsync(Codec.EncodePeer(tur, istek));
            return Codec.DecodePeer<T>(await _yanitlar.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10)));
        }

        public Task<FileOpResponseMessage> IslemAsync(string op, string yol, string yeniAd = "") =>
            SorAsync<FileOpResponseMessage>(PeerType.FileOpRequest, new FileOpRequestMessage { OpId = Guid.NewGuid().ToString(), Op = op, Path = yol, NewName = yeniAd });

        /// <summary>Gives (ok, error) once the download has ended on this side.</summary>
        public async Task<(bool, string?)> IndirAsync(string uzak, string yerel, bool uzerineYaz)
        {
            var tid = Guid.NewGuid();
            _hedefler[tid] = yerel;
            _indirilenler[tid] = new();
            await GonderAsync(Codec.EncodePeer(PeerType.FileDownloadRequest,
                new FileDownloadRequestMessage { TransferId = tid.ToString(), RemotePath = uzak, Overwrite = uzerineYaz }));
            return await _indirilenler[tid].Task.WaitAsync(TimeSpan.FromSeconds(10));
        }

        public Task YukleAsync(string yerel, string uzak, bool uzerineYaz = false) =>
            FileSender.SendAsync(GonderAsync, Guid.NewGuid(), yerel, uzak, (_, _) => { }, CancellationToken.None, uzerineYaz)
                .WaitAsync(TimeSpan.FromSeconds(10));

        public async ValueTask DisposeAsync()
        {
            _cts.Cancel();
            await _hub.DisposeAsync();
            _crypto.Dispose();
        }
    }

    private (string Uzak, string Yerel) Klasorler()
    {
        var uzak = Directory.CreateDirectory(Path.Combine(_klasor, "uzak")).FullName;
        return (uzak, Directory.CreateDirectory(Path.Combine(_klasor, "yerel")).FullName);
    }

    [Fact]
    public async Task Dosya_penceresi_listeler_indirir_yukler_adlandirir_ve_siler()
    {
        var (uzak, yerel) = Klasorler();
        Directory.CreateDirectory(Path.Combine(uzak, "alt"));
        File.WriteAllText(Path.Combine(uzak, "alt", "ic.txt"), "ic");
        var veri = new byte[100_000];
        new Random(3).NextBytes(veri);
        File.WriteAllBytes(Path.Combine(uzak, "a.bin"), veri);
        using var ajan = new MacAjan(_ayar, _ => _masaustu, "1.19.86");
        ajan.Baslat();
        await using var izleyici = await DosyaIzleyici.BaglanAsync(_ayar);

        var suruculer = await izleyici.SorAsync<FileListResponseMessage>(PeerType.FileListRequest, new FileListRequestMessage());
        Assert.Contains(suruculer.Entries, e => e.IsDrive && e.FullPath == "/");
        var liste = await izleyici.SorAsync<FileListResponseMessage>(PeerType.FileListRequest, new FileListRequestMessage { Path = uzak });
        Assert.True(liste.Ok);
        Assert.Equal(["alt", "a.bin"], liste.Entries.Select(e => e.Name));
        Assert.Equal(100_000, liste.Entries[1].Size);

        // The user chose to overwrite the local file of the same name.
        File.WriteAllText(Path.Combine(yerel, "a.bin"), "eski");
        Assert.Equal((true, null), await izleyici.IndirAsync(Path.Combine(uzak, "a.bin"), Path.Combine(yerel, "a.bin"), uzerineYaz: true));
        Assert.Equal(veri, File.ReadAllBytes(Path.Combine(yerel, "a.bin")));

        // The Panel joins remote paths with "\" (FileTransferWindow.UploadLocalFiles).
        File.WriteAllText(Path.Combine(yerel, "b.txt"), "yuklendi");
        await izleyici.YukleAsync(Path.Combine(yerel, "b.txt"), uzak + "\\b.txt");
        Assert.Equal("yuklendi", File.ReadAllText(Path.Combine(uzak, "b.txt")));

        Assert.True((await izleyici.IslemAsync("rename", Path.Combine(uzak, "b.txt"), "c.txt")).Ok);
        Assert.Equal("yuklendi", File.ReadAllText(Path.Combine(uzak, "c.txt")));
        Assert.False(File.Exists(Path.Combine(uzak, "b.txt")));
        Assert.True((await izleyici.IslemAsync("delete", Path.Combine(uzak, "alt"))).Ok);
        Assert.False(Directory.Exists(Path.Combine(uzak, "alt")));
    }

    [Fact]
    public async Task Uzerine_yazilmayan_yukleme_EXISTS_ile_biter_ve_dosya_degismez()
    {
        var (uzak, yerel) = Klasorler();
        File.WriteAllText(Path.Combine(uzak, "a.txt"), "eski");
        File.WriteAllText(Path.Combine(yerel, "a.txt"), "yeni");
        using var ajan = new MacAjan(_ayar, _ => _masaustu, "1.19.86");
        ajan.Baslat();
        await using var izleyici = await DosyaIzleyici.BaglanAsync(_ayar);

        var ex = await Assert.ThrowsAsync<IOException>(() => izleyici.YukleAsync(Path.Combine(yerel, "a.txt"), Path.Combine(uzak, "a.txt")));
        Assert.Equal("__EXISTS__", ex.GetBaseException().Message);
        Assert.Equal("eski", File.ReadAllText(Path.Combine(uzak, "a.txt")));
    }
}
