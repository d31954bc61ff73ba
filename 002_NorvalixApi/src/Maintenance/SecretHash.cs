/*
 * Stores random secrets as the uppercase hex SHA-256 of their UTF-8 bytes, and checks a candidate
 * by hashing it the same way and comparing in fixed time.
 */
using System.Security.Cryptography;
using System.Text;

using Microsoft.IdentityModel.Tokens;

namespace Norvalix.Api.Maintenance;

/// <summary>
/// Hashing for random secrets that are stored only as their hash.
/// </summary>
public static class SecretHash
{
    public static string Of(string secret)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(secret)));

    /// <summary>
    /// A null hash never matches, and a stored hash in lowercase hex fails too.
    /// </summary>
    public static bool Matches(string secret, string? hash)
        => hash is not null
            && CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(Of(secret)),
                Encoding.ASCII.GetBytes(hash));

    /// <summary>
    /// 32 random bytes become 43 URL-safe characters without padding.
    /// </summary>
    public static string NewToken()
        => Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));
}
