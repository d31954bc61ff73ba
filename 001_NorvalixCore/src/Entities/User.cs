/*
 * User accounts and their roles. A User holds sign-in data, lockout and recovery fields, and a
 * list of UserRole links, each joining one user to one role. NormalizedUserName and
 * NormalizedEmail hold the forms made by the static helpers for lookups.
 */
namespace Norvalix.Core.Entities;

public class User
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string UserName { get; set; } = "";
    /// <summary>
    /// NormalizeUserName turns " cashier1 " into "CASHIER1", the form kept in this field.
    /// </summary>
    public string NormalizedUserName { get; set; } = "";
    public string FullName { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public string? Email { get; set; }
    public string? NormalizedEmail { get; set; }
    public string? Phone { get; set; }
    public DateTimeOffset? EmailVerifiedAtUtc { get; set; }
    /// <summary>
    /// Null when no recovery code is set; the code is hashed in its RecoveryCode.Normalize form.
    /// </summary>
    public string? RecoveryCodeHash { get; set; }
    public bool MustChangePassword { get; set; }
    public DateTimeOffset? PasswordResetRequestedAtUtc { get; set; }
    /// <summary>
    /// FailedLoginCount, LockoutEndUtc and LastLoginAtUtc are changed by LoginLockoutPolicy, and
    /// the caller saves them.
    /// </summary>
    public int FailedLoginCount { get; set; }
    public DateTimeOffset? LockoutEndUtc { get; set; }
    public DateTimeOffset? LastLoginAtUtc { get; set; }
    public string? PreferredLanguage { get; set; }
    /// <summary>
    /// A new user starts active, with IsPendingApproval false.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public bool IsPendingApproval { get; set; }
    public DateTimeOffset CreatedAtUtc { get; set; }
    public List<UserRole> Roles { get; set; } = [];

    /// <summary>Trimmed and upper-cased, so names differing only in case or spaces collide.</summary>
    public static string NormalizeUserName(string userName) => userName.Trim().ToUpperInvariant();

    /// <summary>The stored Email keeps its case; lookups compare this form.</summary>
    public static string? NormalizeEmail(string? email) => email?.Trim().ToUpperInvariant();
}

public class UserRole
{
    public Guid UserId { get; set; }
    public User User { get; set; } = null!;
    public Guid RoleId { get; set; }
    public Role Role { get; set; } = null!;
}
