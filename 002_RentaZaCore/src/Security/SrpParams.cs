using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement.Srp;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;

namespace RentaZa.Core.Security;

/// <summary>
/// Shared SRP-6a parameters: the RFC 5054 2048-bit group, SHA-256, identity = UTF-8 of
/// "deviceId:slot". Big integers travel as base64 of their unsigned big-endian magnitude.
/// </summary>
public static class SrpParams
{
    internal static readonly Srp6GroupParameters Group = Srp6StandardGroups.rfc5054_2048;

    internal static IDigest NewDigest() => new Sha256Digest();

    public static byte[] NewSalt() => RandomNumberGenerator.GetBytes(32);

    public static Srp6VerifierGenerator NewVerifierGenerator()
    {
        var gen = new Srp6VerifierGenerator();
        gen.Init(Group, NewDigest());
        return gen;
    }

    public static byte[] SlotIdentity(string deviceId, string slot) => Encoding.UTF8.GetBytes(deviceId + ":" + slot);

    public static string ToBase64(byte[] data) => Convert.ToBase64String(data);

    public static string ToBase64(BigInteger value) => Convert.ToBase64String(value.ToByteArrayUnsigned());

    public static byte[] FromBase64ToBytes(string b64) => Convert.FromBase64String(b64);

    public static BigInteger FromBase64ToBigInteger(string b64) => new(1, Convert.FromBase64String(b64));
}
