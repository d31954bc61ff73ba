using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.IdentityModel.Tokens;
using Norvalix.Api.Options;
using Norvalix.Core.Entities;
using Microsoft.Extensions.Options;

namespace Norvalix.Api.Auth;

// A short-lived handle for one account that still has to finish its profile step.
// Only the ONE account it names can be changed through it, and it is signed with that
// account's current password hash, so it dies the moment the password changes.
public sealed class ProfileTokens
{
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(15);

    private readonly IOptions<NorvalixOptions> options;
    private readonly TimeProvider time;

    public ProfileTokens(IOptions<NorvalixOptions> options, TimeProvider time)
    {
        this.options = options;
        this.time = time;
    }

    public string Create(User user)
    {
        // The expiry is stored in whole Unix seconds, so a token lasts at most 15 minutes.
        var expiry = time.GetUtcNow().Add(Lifetime).ToUnixTimeSeconds();
        var payload = $"{user.Id:N}.{expiry.ToString(CultureInfo.InvariantCulture)}";
        return payload + "." + Base64UrlEncoder.Encode(Sign(payload, user));
    }

    // The handle names its account up front (segment one), so the caller can load that
    // account before verifying the signature, which is keyed on its password hash.
    public static bool TryReadUserId(string? token, out Guid userId)
    {
        userId = Guid.Empty;
        var parts = token?.Split('.');
        // This only checks the shape; nothing here is verified. Trust the result only after Verify
        // passes.
        return parts is { Length: 3 } && Guid.TryParseExact(parts[0], "N", out userId);
    }

    public bool Verify(string token, User user)
    {
        var parts = token.Split('.');
        // NumberStyles.None rejects signs and spaces, so the expiry segment must be bare digits. A
        // token whose expiry second has been reached is already invalid.
        if (parts.Length != 3
            || !long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var expiry)
            || time.GetUtcNow().ToUnixTimeSeconds() >= expiry)
        {
            return false;
        }

        try
        {
            // A malformed signature segment is caught below and returns false instead of throwing.
            var presented = Base64UrlEncoder.DecodeBytes(parts[2]);
            // Signing key + user id + current password hash, never stored: the
            // signature dies the instant the password changes.
            return CryptographicOperations.FixedTimeEquals(presented,
                Sign(parts[0] + "." + parts[1], user));
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            return false;
        }
    }

    private byte[] Sign(string payload, User user)
    {
        // The password here is the user's stored hash, never a plaintext — so the
        // signing key never holds one.
        var key = SHA256.HashData(Encoding.UTF8.GetBytes("norvalix-profile-token-v1|" + options.Value.Jwt.SigningKey));
        // The id and hash are inside the HMAC input, so a token signed for one account, or under
        // an older password hash, never matches.
        return HMACSHA256.HashData(key, Encoding.UTF8.GetBytes($"{payload}|{user.Id:N}|{user.PasswordHash}"));
    }
}
