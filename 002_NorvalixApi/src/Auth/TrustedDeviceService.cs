using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Norvalix.Api.Auditing;
using Norvalix.Api.Data;
using Norvalix.Core.Entities;

namespace Norvalix.Api.Auth;

/// <summary>
/// "Remember this device": a per-user, per-browser long-lived marker that skips the
/// new-device e-mail code step on this workstation. The opaque token lives in a hardened
/// cookie (HttpOnly, SameSite=Strict, Secure on HTTPS) and only its hash is stored.
/// </summary>
public sealed class TrustedDeviceService
{
    private readonly NorvalixDbContext _db;
    private readonly AuditLogger _audit;
    private readonly TimeProvider _time;

    public static readonly TimeSpan Lifetime = TimeSpan.FromDays(180);
    public const string CookieName = "norvalix_device";
    private const string CookiePath = "/api/auth";
    private const int MaxUserAgentLength = 200;

    public TrustedDeviceService(NorvalixDbContext db, AuditLogger audit, TimeProvider time)
    {
        _db = db;
        _audit = audit;
        _time = time;
    }

    /// <summary>True when this browser carries a valid marker for the user. Bumps LastUsedAtUtc
    /// and slides the cookie's expiry (absolute cap = <see cref="Lifetime"/> from last use).
    /// An expired marker is deleted here (lazy GC) so it is re-established, not silently reused.</summary>
    public async Task<bool> IsTrustedAsync(HttpContext http, Guid userId, CancellationToken ct)
    {
        var token = ReadCookie(http);
        if (token is null) return false;
        // The device marker reuses the refresh-token hash, so stored hashes are uppercase hex of
        // the raw cookie value.
        var hash = TokenService.HashRefreshToken(token);
        var device = await _db.TrustedDevices
            .SingleOrDefaultAsync(d => d.UserId == userId && d.TokenHash == hash, ct);
        if (device is null) return false;
        var now = _time.GetUtcNow();
        // Expiry is measured from last use, not creation: a device used every day never expires,
        // one idle for 181 days does.
        if (now - device.LastUsedAtUtc > Lifetime)
        {
            // Removal is only staged; it takes effect when the caller saves changes, as does the
            // LastUsedAtUtc bump below.
            _db.TrustedDevices.Remove(device);
            return false;
        }
        device.LastUsedAtUtc = now;
        SetCookie(http, token, now + Lifetime);
        return true;
    }

    /// <summary>Remembers the current browser for the user: reuses this browser's existing marker
    /// when it already has one (e.g. a second account on the same computer), otherwise mints a new
    /// one and records it in the audit log.</summary>
    public async Task TrustAsync(HttpContext http, User user, CancellationToken ct)
    {
        var now = _time.GetUtcNow();
        // Reusing the browser's existing cookie lets several users on one workstation share a
        // single token, each with their own row keyed by user and hash.
        var token = ReadCookie(http) ?? TokenService.GenerateRefreshToken();
        var hash = TokenService.HashRefreshToken(token);

        var device = await _db.TrustedDevices
            .SingleOrDefaultAsync(d => d.UserId == user.Id && d.TokenHash == hash, ct);
        if (device is null)
        {
            var userAgent = http.Request.Headers.UserAgent.ToString();
            _db.TrustedDevices.Add(new TrustedDevice
            {
                UserId = user.Id,
                TokenHash = hash,
                CreatedAtUtc = now,
                LastUsedAtUtc = now,
                UserAgent = userAgent.Length > MaxUserAgentLength ? userAgent[..MaxUserAgentLength] : userAgent
            });
            // Only a newly minted trust is audited; refreshing an existing one is not.
            _audit.Add(AuditActions.DeviceTrusted, user.Id, user.UserName, nameof(User), user.Id.ToString());
        }
        else
        {
            device.LastUsedAtUtc = now;
        }
        SetCookie(http, token, now + Lifetime);
    }

    /// <summary>Forget every device for the user (password changed / reset). Returns the count
    /// removed.</summary>
    public Task<int> RevokeAllAsync(Guid userId, CancellationToken ct) =>
        _db.TrustedDevices.Where(d => d.UserId == userId).ExecuteDeleteAsync(ct);

    /// <summary>The marker cookie value, or null when absent/invalid. The token is exactly 43
    /// chars (32 random bytes, base64url); anything that isn't a plausible token short-circuits
    /// before the DB roundtrip.</summary>
    private static string? ReadCookie(HttpContext http)
    {
        return http.Request.Cookies.TryGetValue(CookieName, out var token)
            && token is { Length: >= 16 and <= 128 }
            ? token
            : null;
    }

    private static void SetCookie(HttpContext http, string token, DateTimeOffset expires) =>
        http.Response.Cookies.Append(CookieName, token, new CookieOptions
        {
            HttpOnly = true,
            SameSite = SameSiteMode.Strict,
            // Secure follows the actual scheme so the plain-HTTP LAN deployment keeps working;
            // HttpOnly/SameSite=Strict carry the protection there.
            Secure = http.Request.IsHttps,
            Path = CookiePath,
            Expires = expires,
            IsEssential = true
        });
}
