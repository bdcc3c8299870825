using System.Net;
using System.Net.Sockets;

namespace RentaZa.Core.Wire.Nat;

/// <summary>
/// Hub'ın UDP rölesi istemcisi; yalnız hub Welcome'da röle ucu ve ConnectResult'ta çerez
/// bildirdiğinde kullanılır. Konsol yalnız alır. Kayıt datagramı çerezin baytlarıdır (15 sn'de bir
/// yenilenir); röleden gelen her datagram bir RentaZaFrame'dir: [u8 kanal][16 bayt SessionId][yük].
/// </summary>
public sealed class UdpRole : IDisposable
{
    private const int KayitYenilemeMs = 15_000;

    /// <summary>UDP rölesi bu yapıda kapatılmaz; çerez gelmezse zaten kurulmaz.</summary>
    public static bool Acik => true;

    /// <summary>Çerez base64 metnidir; boş ya da bozuksa false.</summary>
    public static bool CerezCoz(string? cerez, out byte[] bayt)
    {
        bayt = [];
        if (string.IsNullOrWhiteSpace(cerez)) return false;
        try { bayt = Convert.FromBase64String(cerez); }
        catch (FormatException) { return false; }
        return bayt.Length > 0;
    }

    /// <summary>Welcome röle adı vermediğinde hub'ın varsayılan adı.</summary>
    public static string HostBrandingden() => "hub.example";

    private readonly byte[] _cerez;
    private readonly string _host;
    private readonly int _port;
    private readonly UdpClient _udp = new(AddressFamily.InterNetwork);

    public UdpRole(byte[] cerez, string host, int port)
    {
        _cerez = cerez;
        _host = host;
        _port = port;
    }

    public Action<RentaZaFrame>? CerceveGeldi { get; set; }

    /// <summary>Röleye kaydolur, kaydı tazeler ve gelen çerçeveleri CerceveGeldi'ye verir (ct ya da Dispose'a dek).</summary>
    public async Task KayitOlAsync(CancellationToken ct)
    {
        var adresler = await Dns.GetHostAddressesAsync(_host, AddressFamily.InterNetwork, ct).ConfigureAwait(false);
        var role = new IPEndPoint(adresler[0], _port);
        _ = Task.Run(async () =>
        {
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    await _udp.SendAsync(_cerez, role, ct).ConfigureAwait(false);
                    await Task.Delay(KayitYenilemeMs, ct).ConfigureAwait(false);
                }
            }
            catch { }
        }, ct);
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult r;
            try { r = await _udp.ReceiveAsync(ct).ConfigureAwait(false); }
            catch (SocketException) { continue; }
            catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException) { return; }
            if (!r.RemoteEndPoint.Equals(role) || r.Buffer.Length < Codec.FrameHeaderSize) continue;
            try { CerceveGeldi?.Invoke(Codec.DecodeTransportFrame(r.Buffer)); } catch { }
        }
    }

    public void Dispose() => _udp.Dispose();
}
