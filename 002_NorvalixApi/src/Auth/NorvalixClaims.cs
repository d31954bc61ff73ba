/*
 * Defines short claim-type keys for subject, user name, full name, role, permission and tenant,
 * plus keys for password-change, profile and backup-password flags.
 */
namespace Norvalix.Api.Auth;

public static class NorvalixClaims
{
    public const string Subject = "sub";
    public const string UserName = "name";
    public const string FullName = "full_name";
    public const string Role = "role";
    public const string Permission = "perm";
    public const string Tenant = "tenant";
    public const string MustChangePassword = "pwd_change";
    public const string ProfileRequired = "profile_required";
    public const string BackupPasswordRequired = "backup_pwd";
}
