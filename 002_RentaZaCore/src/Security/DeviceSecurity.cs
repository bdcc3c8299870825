using System.Security.Cryptography;

namespace RentaZa.Core.Security;

/// <summary>Random identity values of this device (stored by YerelAyar).</summary>
public static class DeviceSecurity
{
    /// <summary>Nine random digits; the first is never zero.</summary>
    public static string GenerateDeviceId()
    {
        Span<char> id = stackalloc char[9];
        id[0] = (char)('0' + RandomNumberGenerator.GetInt32(1, 10));
        for (var i = 1; i < id.Length; i++)
            id[i] = (char)('0' + RandomNumberGenerator.GetInt32(0, 10));
        return new string(id);
    }

    /// <summary>A random per-device key: base64url of 32 random bytes, without padding.</summary>
    public static string GenerateAuthKey() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
