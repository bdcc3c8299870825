using System.Text;
using Org.BouncyCastle.Math;
using RentaZa.Core.Security;
using Xunit;

namespace RentaZa.Core.Tests;

public class SecurityTests
{
    // The verifier is made as YerelAyar.SrpKur makes it; the host checks the console's M1.
    private static (byte[]? M2, byte[] M1, BigInteger S, SrpClientHandshake Client) Exchange(string stored, string typed)
    {
        var salt = SrpParams.NewSalt();
        var identity = SrpParams.SlotIdentity("123456789", "pin");
        var verifier = SrpParams.NewVerifierGenerator().GenerateVerifier(salt, identity, Encoding.UTF8.GetBytes(stored));
        var host = new SrpServerHandshake(SrpParams.FromBase64ToBigInteger(SrpParams.ToBase64(verifier)));

        var client = new SrpClientHandshake(typed);
        var m1 = client.ComputeCandidateM1(identity, salt, SrpParams.FromBase64ToBigInteger(SrpParams.ToBase64(host.B)), out var s);
        var m2 = host.VerifyClient(SrpParams.FromBase64ToBigInteger(SrpParams.ToBase64(client.A)), m1);
        return (m2, m1, s, client);
    }

    [Fact]
    public void Srp_RightPasswordAccepted_M2Matches()
    {
        var (m2, m1, s, client) = Exchange("482913", "482913");
        Assert.NotNull(m2);
        Assert.Equal(SrpClientHandshake.ComputeM2(client.A, m1, s), m2);
    }

    [Fact]
    public void Srp_WrongPasswordRefused()
    {
        var (m2, _, _, _) = Exchange("482913", "482914");
        Assert.Null(m2);
    }

    [Fact]
    public void SessionCrypto_SamePasswordUnwraps_OtherPasswordGivesNull()
    {
        using var a = new SessionCrypto();
        using var b = new SessionCrypto();
        a.DeriveKey(b.ExportPublicKey(), "123456");
        b.DeriveKey(a.ExportPublicKey(), "123456", a.IlanEdilenKdf);
        var wrapped = a.WrapPeer("merhaba"u8.ToArray());
        Assert.Equal("merhaba"u8.ToArray(), b.UnwrapPeer(wrapped));
        Assert.Equal(a.KanalEtiketi(Guid.Empty), b.KanalEtiketi(Guid.Empty));

        using var c = new SessionCrypto();
        using var d = new SessionCrypto();
        c.DeriveKey(d.ExportPublicKey(), "123456");
        d.DeriveKey(c.ExportPublicKey(), "654321");
        Assert.Null(d.UnwrapPeer(c.WrapPeer("merhaba"u8.ToArray())));
    }
}
