/*
 * Starts login sessions. Issue saves a hashed refresh token, puts the raw token in a cookie,
 * builds the user's description and signs an access token from that same description. It only adds
 * the token to the context, so the caller must save changes afterwards. Describe adds a
 * backup-password flag on top of the static BuildMe. UsersWithRoles loads the role and permission
 * graph that BuildMe reads, and RevokeAllAsync ends a user's sessions in bulk.
 */
using System.Security.Claims;
using Norvalix.Api.Data;
using Norvalix.Api.Tenancy;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Norvalix.Api.Auditing;
using Norvalix.Api.Contracts;
using Norvalix.Api.Infrastructure;
using Norvalix.Api.Maintenance;
using Norvalix.Core.Entities;
using Norvalix.Core.Security;

namespace Norvalix.Api.Auth;

public sealed class AuthSessionService(NorvalixDbContext db, TokenService tokens, ITenantContext tenant, BackupKeyStore backupKeys, TimeProvider time)
{
    /// <summary>
    /// Loads each user's roles and the roles' permissions eagerly, because BuildMe walks them. The
    /// split query loads each include in a separate SQL query rather than one wide join.
    /// </summary>
    public IQueryable<User> UsersWithRoles() => db.Users
        .Include(u => u.Roles).ThenInclude(ur => ur.Role).ThenInclude(r => r.Permissions)
        .AsSplitQuery();

    public LoginResponse Issue(HttpContext http, User user)
    {
        // Only the hash is stored; the raw value exists only in the cookie set below.
        var refresh = TokenService.GenerateRefreshToken();
        var refreshExpiry = tokens.RefreshTokenExpiry();
        db.RefreshTokens.Add(new RefreshToken
        {
            UserId = user.Id,
            TokenHash = TokenService.HashRefreshToken(refresh),
            CreatedAtUtc = time.GetUtcNow(),
            ExpiresAtUtc = refreshExpiry
        });
        RefreshCookie.Set(http, refresh, refreshExpiry);
        var me = Describe(user);
        // Roles, permissions and both requirement flags come from the MeResponse above, so the
        // token's claims match the body returned to the client.
        var (access, expiresAt) = tokens.CreateAccessToken(user, tenant.TenantId,
            me.Roles.Select(r => r.Code), me.Permissions, me.ProfileRequired is not null, me.BackupPasswordRequired);
        return new LoginResponse(access, expiresAt, me);
    }

    /// <summary>
    /// Bulk update that runs straight against the database, skipping the change tracker; tokens
    /// already revoked keep their original revocation time. Every live token also expires now, so
    /// Refresh's 30-second rotation grace cannot bring one of them back.
    /// </summary>
    public async Task RevokeAllAsync(Guid userId, CancellationToken ct)
    {
        var now = time.GetUtcNow();
        await db.RefreshTokens.Where(t => t.UserId == userId && t.ExpiresAtUtc > now)
            .ExecuteUpdateAsync(s => s.SetProperty(t => t.RevokedAtUtc, t => t.RevokedAtUtc ?? now)
                .SetProperty(t => t.ExpiresAtUtc, now), ct);
    }

    public static MeResponse BuildMe(User user)
    {
        // Permissions from all roles are merged and deduplicated, so two roles that both grant the
        // same permission yield it once.
        var roles = user.Roles.Select(ur => ur.Role).ToList();
        var me = new MeResponse(
            user.Id,
            user.UserName,
            user.FullName,
            roles.Select(r => new RoleDto(r.Code, r.Name)).ToList(),
            roles.SelectMany(r => r.Permissions.Select(p => p.Permission)).Distinct().ToList(),
            user.MustChangePassword,
            user.RecoveryCodeHash is not null,
            Languages.Resolve(user.PreferredLanguage),
            user.Email,
            user.EmailVerifiedAtUtc is not null,
            user.Phone);
        // A user is treated as admin by the role code "admin". A non-null requirement ("contact"
        // or "verifyEmail") is copied into the response.
        var requirement = ContactRules.Requirement(user, roles.Any(r => r.Code == "admin"));
        return requirement == null ? me : me with { ProfileRequired = requirement };
    }

    public MeResponse Describe(User user)
    {
        var me = BuildMe(user);

        // The backup-password flag is set only when there is no profile requirement, the user has
        // SettingsManage and the backup key store reports the password missing. A pending profile
        // requirement therefore hides it.
        if (me.ProfileRequired is not null ||
            !me.Permissions.Contains(Permissions.SettingsManage) ||
            !backupKeys.PasswordMissing)
            return me;
        return me with { BackupPasswordRequired = true };
    }
}
