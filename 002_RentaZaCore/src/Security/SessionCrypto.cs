using System.Security.Cryptography;
using System.Text;
using RentaZa.Core.Protocol;

namespace RentaZa.Core.Security;

/// <summary>
/// End-to-end session encryption: ECDH P-256, then HKDF-SHA256 over the raw shared secret with
/// the UTF-8 session password as salt and "RentaZa-E2E" as info, giving 64 bytes: an AES-256-GCM
/// key and a key for the NAT channel tag. Both ends get the same keys only with the same password.
/// Peer payloads are wrapped as [u8 EncryptedPeer][12-byte nonce][ciphertext][16-byte tag].
/// </summary>
public sealed class SessionCrypto : IDisposable
{
    private const string KdfAdi = "HKDF-SHA256";
    private static readonly byte[] KdfBilgi = "RentaZa-E2E"u8.ToArray();
    private const int NonceLen = 12, TagLen = 16, Ust = 1 + NonceLen + TagLen;

    private readonly ECDiffieHellman _ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
    private readonly object _kilit = new();
    private AesGcm? _aes;
    private byte[]? _etiketAnahtari;

    public bool Ready => _aes is not null;

    /// <summary>The KDF name this side announces in KeyExchange.</summary>
    public string? IlanEdilenKdf => KdfAdi;

    public string ExportPublicKey() => Convert.ToBase64String(_ecdh.ExportSubjectPublicKeyInfo());

    /// <summary>Throws on a malformed key or on a KDF other than ours (null means ours).</summary>
    public void DeriveKey(string peerPublicKey, string password, string? kdf = null)
    {
        if (kdf is not null && kdf != KdfAdi) throw new NotSupportedException("Unsupported KDF: " + kdf);
        using var karsi = ECDiffieHellman.Create();
        karsi.ImportSubjectPublicKeyInfo(Convert.FromBase64String(peerPublicKey), out _);
        var ortak = _ecdh.DeriveRawSecretAgreement(karsi.PublicKey);
        var anahtar = HKDF.DeriveKey(HashAlgorithmName.SHA256, ortak, 64, Encoding.UTF8.GetBytes(password), KdfBilgi);
        CryptographicOperations.ZeroMemory(ortak);
        lock (_kilit)
        {
            _aes?.Dispose();
            _aes = new AesGcm(anahtar.AsSpan(0, 32), TagLen);
            _etiketAnahtari = anahtar[32..];
        }
        CryptographicOperations.ZeroMemory(anahtar);
    }

    public byte[] WrapPeer(byte[] inner)
    {
        var outer = new byte[Ust + inner.Length];
        outer[0] = (byte)PeerType.EncryptedPeer;
        var nonce = outer.AsSpan(1, NonceLen);
        RandomNumberGenerator.Fill(nonce);
        lock (_kilit)
        {
            if (_aes is null) throw new InvalidOperationException("Session key not derived yet.");
            _aes.Encrypt(nonce, inner, outer.AsSpan(1 + NonceLen, inner.Length), outer.AsSpan(outer.Length - TagLen));
        }
        return outer;
    }

    /// <summary>The inner payload, or null before the key, on a wrong type, a short payload or a failed tag.</summary>
    public byte[]? UnwrapPeer(ReadOnlyMemory<byte> outer)
    {
        var o = outer.Span;
        if (o.Length < Ust || o[0] != (byte)PeerType.EncryptedPeer) return null;
        var inner = new byte[o.Length - Ust];
        lock (_kilit)
        {
            if (_aes is null) return null;
            try { _aes.Decrypt(o.Slice(1, NonceLen), o.Slice(1 + NonceLen, inner.Length), o[^TagLen..], inner); }
            catch (CryptographicException) { return null; }
        }
        return inner;
    }

    /// <summary>Per-session NAT channel tag: HMAC-SHA256(tag key, SessionId) cut to 16 bytes; null before the key.</summary>
    public byte[]? KanalEtiketi(Guid sid)
    {
        lock (_kilit)
        {
            if (_etiketAnahtari is null) return null;
            return HMACSHA256.HashData(_etiketAnahtari, sid.ToByteArray())[..16];
        }
    }

    public void Dispose()
    {
        lock (_kilit)
        {
            _aes?.Dispose();
            _aes = null;
            if (_etiketAnahtari is not null) CryptographicOperations.ZeroMemory(_etiketAnahtari);
            _etiketAnahtari = null;
        }
        _ecdh.Dispose();
    }
}
