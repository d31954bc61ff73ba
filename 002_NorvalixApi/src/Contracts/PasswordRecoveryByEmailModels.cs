/*
 * These are request records for an emailed-code password reset, checked by data annotation
 * attributes; their error messages are inline localized strings or the shared
 * ValidationRules.PasswordMessage constant.
 */
using System.ComponentModel.DataAnnotations;
using System.Text;

namespace Norvalix.Api.Contracts;

public sealed record ForgotPasswordEmailRequest(
    [Required(ErrorMessage = "İstifadəçi adını və ya e-poçtu daxil edin.")]
    [StringLength(254)]
    string UserNameOrEmail,
    [StringLength(16)]
    string? Language = null);

public sealed record ForgotPasswordResetRequest(
    Guid ChallengeId,
    [Required(ErrorMessage = "Kodu daxil edin.")]
    [StringLength(16)]
    string Code,
    [Required(ErrorMessage = ValidationRules.PasswordMessage)]
    [StringLength(128, MinimumLength = 8, ErrorMessage = ValidationRules.PasswordMessage)]
    string NewPassword)
{
    /// <summary>
    /// Replacing the record's generated PrintMembers makes ToString show ChallengeId but mask Code
    /// and NewPassword as ***, so these secrets stay out of logs; returning true marks members as
    /// written.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("ChallengeId = ").Append(ChallengeId).Append(", Code = ***, NewPassword = ***");
        return true;
    }
}
