using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using Norvalix.Api.Options;
using Norvalix.Core.Entities;

namespace Norvalix.Api.Auth;

/// <summary>
/// Short-lived access tokens plus rotating, hashed-at-rest refresh tokens. The signing key comes
/// from configuration (user-secrets in dev) — never from the codebase.
/// </summary>
public sealed class TokenService
{
    private readonly TimeProvider _time;
    private readonly JwtOptions _jwt;

    public TokenService(IOptions<NorvalixOptions> options, TimeProvider time)
    {
        _time = time;
        _jwt = options.Value.Jwt;
    }

    public static SymmetricSecurityKey CreateSigningKey(JwtOptions jwt)
    {
        // The floor is 32 UTF-8 bytes, which matches the 256-bit HMAC-SHA256 key; a multi-byte
        // character counts as more than one byte here.
        if (string.IsNullOrWhiteSpace(jwt.SigningKey) || Encoding.UTF8.GetByteCount(jwt.SigningKey) < 32)
        {
            throw new InvalidOperationException(
                "JWT imza açarı təyin edilməyib və ya 32 simvoldan qısadır (Norvalix:Jwt:SigningKey). " +
                "İnkişaf üçün: dotnet user-secrets set \"Norvalix:Jwt:SigningKey\" \"<ən azı 32 təsadüfi simvol>\"");
        }
        // A new key object is built on every token, so a changed configured key is only seen after
        // the options themselves change.
        return new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwt.SigningKey));
    }

    /// <param name="profileRequired">
    /// When true, the token carries a <c>profile_required</c> claim that the shell
    /// redirects on until the missing contact is filled in or the e-mail is confirmed.
    /// </param>
    /// <param name="backupPasswordRequired">
    /// When true, the token carries a <c>backup_pwd</c> claim.
    /// </param>
    public (string AccessToken, DateTimeOffset ExpiresAtUtc) CreateAccessToken(
        User user, string tenantId, IEnumerable<string> roleCodes, IEnumerable<string> permissions,
        bool profileRequired = false, bool backupPasswordRequired = false)
    {
        var now = _time.GetUtcNow();
        // AccessTokenMinutes is added as-is; with 15 the token expires 15 minutes after issue, and
        // the returned ExpiresAtUtc is this same instant.
        var expires = now.AddMinutes(_jwt.AccessTokenMinutes);

        var claims = new ClaimsIdentity();
        // Plain claim names — this service sets the outbound claims, so we don't lean on
        // ClaimTypes.* and rely on JsonWebTokenHandler's extra outbound remapping (which would
        // add a "tid" claim next to the explicit "tenant" one).
        claims.AddClaim(new Claim(NorvalixClaims.Subject, user.Id.ToString()));
        claims.AddClaim(new Claim(NorvalixClaims.UserName, user.UserName));
        claims.AddClaim(new Claim(NorvalixClaims.FullName, user.FullName));
        claims.AddClaim(new Claim(NorvalixClaims.Tenant, tenantId));
        // One "role" claim per code and one "perm" claim per permission; duplicates in the input
        // become duplicate claims.
        claims.AddClaims(roleCodes.Select(r => new Claim(NorvalixClaims.Role, r)));
        claims.AddClaims(permissions.Select(p => new Claim(NorvalixClaims.Permission, p)));
        // These flag claims appear only when true; a token without them means the condition is
        // off, never "false".
        if (user.MustChangePassword)
        {
            claims.AddClaim(new Claim(NorvalixClaims.MustChangePassword, "true"));
        }
        if (profileRequired)
        {
            claims.AddClaim(new Claim(NorvalixClaims.ProfileRequired, "true"));
        }
        if (backupPasswordRequired)
        {
            claims.AddClaim(new Claim(NorvalixClaims.BackupPasswordRequired, "true"));
        }

        var descriptor = new SecurityTokenDescriptor
        {
            Issuer = _jwt.Issuer,
            Audience = _jwt.Audience,
            Subject = claims,
            IssuedAt = now.UtcDateTime,
            NotBefore = now.UtcDateTime,
            Expires = expires.UtcDateTime,
            SigningCredentials = new SigningCredentials(CreateSigningKey(_jwt), SecurityAlgorithms.HmacSha256)
        };

        var handler = new Microsoft.IdentityModel.JsonWebTokens.JsonWebTokenHandler();
        return (handler.CreateToken(descriptor), expires);
    }

    public DateTimeOffset RefreshTokenExpiry() =>
        _time.GetUtcNow().AddDays(_jwt.RefreshTokenDays);

    /// <summary>A fresh high-entropy refresh token (returned to the client, never stored as-is).</summary>
    public static string GenerateRefreshToken() =>
        Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));

    /// <summary>Deterministic hash used to store and look up refresh tokens.</summary>
    public static string HashRefreshToken(string token) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
}
