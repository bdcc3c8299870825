using System.Text;
using Org.BouncyCastle.Crypto.Agreement.Srp;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace RentaZa.Core.Security;

/// <summary>
/// Console half of SRP-6a. A is sent before the salts are known, so one A serves every slot the
/// host challenges; each slot gets its own M1 candidate. The arithmetic is BouncyCastle's
/// Srp6Client's, so it matches Srp6VerifierGenerator and Srp6Server.
/// </summary>
public sealed class SrpClientHandshake
{
    private readonly byte[] _password;
    private readonly BigInteger _a;

    public BigInteger A { get; }

    public SrpClientHandshake(string password)
    {
        _password = Encoding.UTF8.GetBytes(password);
        var grp = SrpParams.Group;
        _a = Srp6Utilities.GeneratePrivateValue(SrpParams.NewDigest(), grp.N, grp.G, new SecureRandom());
        A = grp.G.ModPow(_a, grp.N);
    }

    /// <summary>M1 for one slot; S is the premaster secret for <see cref="ComputeM2"/>. Throws on an invalid B.</summary>
    public byte[] ComputeCandidateM1(byte[] identity, byte[] salt, BigInteger B, out BigInteger S)
    {
        var N = SrpParams.Group.N;
        var g = SrpParams.Group.G;
        var digest = SrpParams.NewDigest();
        B = Srp6Utilities.ValidatePublicValue(N, B);
        var x = Srp6Utilities.CalculateX(digest, N, salt, identity, _password);
        var u = Srp6Utilities.CalculateU(digest, N, A, B);
        var k = Srp6Utilities.CalculateK(digest, N, g);
        // S = (B - k*g^x) ^ (a + u*x) mod N
        var kgx = g.ModPow(x, N).Multiply(k).Mod(N);
        S = B.Subtract(kgx).Mod(N).ModPow(u.Multiply(x).Add(_a), N);
        return Srp6Utilities.CalculateM1(digest, N, A, B, S).ToByteArrayUnsigned();
    }

    /// <summary>The M2 a host that knows the verifier answers to this M1.</summary>
    public static byte[] ComputeM2(BigInteger A, byte[] M1, BigInteger S) =>
        Srp6Utilities.CalculateM2(SrpParams.NewDigest(), SrpParams.Group.N, A, new BigInteger(1, M1), S).ToByteArrayUnsigned();
}
