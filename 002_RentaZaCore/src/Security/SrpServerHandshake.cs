using Org.BouncyCastle.Crypto.Agreement.Srp;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace RentaZa.Core.Security;

/// <summary>
/// Host half of SRP-6a for one slot (BouncyCastle's Srp6Server): B goes to the console in the
/// SrpChallenge; the console's A and M1 are then checked against the slot's verifier.
/// </summary>
public sealed class SrpServerHandshake
{
    private readonly Srp6Server _server = new();

    public BigInteger B { get; }

    public SrpServerHandshake(BigInteger verifier)
    {
        _server.Init(SrpParams.Group, verifier, SrpParams.NewDigest(), new SecureRandom());
        B = _server.GenerateServerCredentials();
    }

    /// <summary>M2 when M1 proves the password, null when it does not. Throws on an invalid A.</summary>
    public byte[]? VerifyClient(BigInteger A, byte[] M1)
    {
        _server.CalculateSecret(A);
        if (!_server.VerifyClientEvidenceMessage(new BigInteger(1, M1))) return null;
        return _server.CalculateServerEvidenceMessage().ToByteArrayUnsigned();
    }
}
