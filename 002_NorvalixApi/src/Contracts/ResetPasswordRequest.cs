/*
 * Carries a new password that is valid only when present and 8 to 128 characters long, with one
 * shared error message.
 */
using System.ComponentModel.DataAnnotations;

namespace Norvalix.Api.Contracts;

public sealed record ResetPasswordRequest(
    [Required(ErrorMessage = ValidationRules.PasswordMessage)]
    [StringLength(128, MinimumLength = 8, ErrorMessage = ValidationRules.PasswordMessage)]
    string NewPassword);
