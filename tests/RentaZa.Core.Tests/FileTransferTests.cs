using RentaZa.Core.Files;
using RentaZa.Core.Protocol;
using RentaZa.Core.Wire;
using Xunit;

namespace RentaZa.Core.Tests;

/// <summary>
/// FileSender → FileTransferManager, iki bellek içi uç üzerinden; iç yükler ConsoleClient'ın
/// HandleInnerPeer'i gibi türüne göre dağıtılır.
/// </summary>
public class FileTransferTests : IDisposable
{
    private readonly string _dizin = Directory.CreateTempSubdirectory("rentaza-dosya-").FullName;
    private readonly FileTransferManager _alici = new(m => m.TargetPath);
    private readonly List<(Guid Id, bool Ok, string? Hata)> _bitenler = new();
    /// <summary>Gönderen tarafın yolladığı parçaların ofsetleri.</summary>
    private readonly List<long> _ofsetler = new();
    /// <summary>Bu kadar parçadan sonra hat kopar (IOException).</summary>
    private int _kopmaParcasi = int.MaxValue;

    public FileTransferTests()
    {
        _alici.Completed += (id, _, ok, hata) => { lock (_bitenler) _bitenler.Add((id, ok, hata)); };
        _alici.KarsiyaGonder = (_, yuk) =>
        {
            switch (Codec.PeekPeerType(yuk))
            {
                case PeerType.FileAck: FileSender.OnayAlindi(Codec.DecodePeer<FileAckMessage>(yuk)); break;
                case PeerType.FileResult: FileSender.SonucAlindi(Codec.DecodePeer<FileResultMessage>(yuk)); break;
            }
            return Task.CompletedTask;
        };
    }

    public void Dispose() => Directory.Delete(_dizin, true);

    private Task Gonder(byte[] yuk)
    {
        switch (Codec.PeekPeerType(yuk))
        {
            case PeerType.FileUploadStart: _alici.OnUploadStart(Codec.DecodePeer<FileUploadStartMessage>(yuk)); break;
            case PeerType.FileChunk:
                if (_ofsetler.Count >= _kopmaParcasi) throw new IOException("hat koptu");
                var (tid, ofset, veri) = Codec.DecodeFileChunk(yuk);
                _ofsetler.Add(ofset);
                _alici.OnChunk(tid, ofset, veri);
                break;
            case PeerType.FileComplete: _alici.OnComplete(Codec.DecodePeer<FileCompleteMessage>(yuk)); break;
            case PeerType.FileError: _alici.OnError(Codec.DecodePeer<FileErrorMessage>(yuk)); break;
        }
        return Task.CompletedTask;
    }

    private string Kaynak(int boyut)
    {
        var yol = Path.Combine(_dizin, "kaynak.bin");
        var veri = new byte[boyut];
        new Random(7).NextBytes(veri);
        File.WriteAllBytes(yol, veri);
        return yol;
    }

    private Task Yukle(Guid tid, string kaynak, string hedef, bool uzerineYaz = false, Action<long, long>? ilerleme = null)
        => FileSender.SendAsync(Gonder, tid, kaynak, hedef, ilerleme ?? ((_, _) => { }), CancellationToken.None, uzerineYaz)
            .WaitAsync(TimeSpan.FromSeconds(20));

    [Fact]
    public async Task Dosya_bayt_bayt_aynen_ulasir()
    {
        var kaynak = Kaynak(300_000);
        var hedef = Path.Combine(_dizin, "hedef.bin");
        var tid = Guid.NewGuid();
        await Yukle(tid, kaynak, hedef);
        Assert.Equal(File.ReadAllBytes(kaynak), File.ReadAllBytes(hedef));
        Assert.Equal([(tid, true, null)], _bitenler);
        Assert.False(File.Exists(hedef + ".part"));
    }

    [Fact]
    public async Task Kopan_aktarim_onaylanan_ofsetten_surer()
    {
        var kaynak = Kaynak(300_000);
        var hedef = Path.Combine(_dizin, "hedef.bin");
        var tid = Guid.NewGuid();
        _kopmaParcasi = 3;
        await Assert.ThrowsAsync<IOException>(() => Yukle(tid, kaynak, hedef));
        Assert.Empty(_bitenler);

        _kopmaParcasi = int.MaxValue;
        await Yukle(tid, kaynak, hedef);
        Assert.Equal(3 * 32 * 1024, _ofsetler[3]);            // baştan değil, alınan yerden
        Assert.Equal(File.ReadAllBytes(kaynak), File.ReadAllBytes(hedef));
    }

    [Fact]
    public async Task Hedef_varsa_ve_uzerine_yazilmayacaksa_EXISTS_ile_reddedilir()
    {
        var kaynak = Kaynak(1000);
        var hedef = Path.Combine(_dizin, "hedef.bin");
        File.WriteAllText(hedef, "eski");
        var tid = Guid.NewGuid();
        var ex = await Assert.ThrowsAsync<IOException>(() => Yukle(tid, kaynak, hedef));
        Assert.Equal("__EXISTS__", ex.GetBaseException().Message);
        Assert.Equal("eski", File.ReadAllText(hedef));
        // The receiving side ends too: a console's download waits for Completed to free its slot.
        Assert.Equal([(tid, false, "__EXISTS__")], _bitenler);

        await Yukle(Guid.NewGuid(), kaynak, hedef, uzerineYaz: true);
        Assert.Equal(File.ReadAllBytes(kaynak), File.ReadAllBytes(hedef));
    }

    /// <summary>Gönderen dosyayı açamazsa FileUploadStart gelmez; konsolun indirmesi yine de başarısız biter.</summary>
    [Fact]
    public async Task Acilamayan_dosya_alan_tarafta_da_basarisiz_biter()
    {
        var tid = Guid.NewGuid();
        await Assert.ThrowsAnyAsync<IOException>(() => Yukle(tid, Path.Combine(_dizin, "yok.bin"), Path.Combine(_dizin, "hedef.bin")));
        var biten = Assert.Single(_bitenler);
        Assert.Equal(tid, biten.Id);
        Assert.False(biten.Ok);
    }

    [Fact]
    public async Task Iptal_edilen_aktarim_durur_ve_yarim_dosya_silinir()
    {
        var kaynak = Kaynak(300_000);
        var hedef = Path.Combine(_dizin, "hedef.bin");
        var tid = Guid.NewGuid();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Yukle(tid, kaynak, hedef, ilerleme: (gonderilen, _) =>
        {
            if (gonderilen < 64 * 1024) return;
            FileSender.IptalEt(tid);
            _alici.OnCancel(new FileCancelMessage { TransferId = tid.ToString() });
        }));
        Assert.Equal(2, _ofsetler.Count);
        Assert.Equal([(tid, false, "iptal")], _bitenler);
        Assert.False(File.Exists(hedef));
        Assert.False(File.Exists(hedef + ".part"));
    }
}
