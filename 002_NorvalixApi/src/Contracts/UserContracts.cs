/*
 * Records carrying user data between the API and its clients: a read-only list row, plus create
 * and update requests whose data-annotation attributes validate input before it is used. Both
 * requests draw length limits' messages and the user name pattern from ValidationRules, and leave
 * Email and Phone optional.
 */
using System.ComponentModel.DataAnnotations;

namespace Norvalix.Api.Contracts;

/// <summary>
/// Email, EmailVerified and Phone have defaults, so callers may omit them.
/// </summary>
public sealed record UserListItem(
    Guid Id,
    string UserName,
    string FullName,
    bool IsActive,
    bool IsLockedOut,
    IReadOnlyList<RoleDto> Roles,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? LastLoginAtUtc,
    bool IsPendingApproval,
    bool MustChangePassword,
    DateTimeOffset? PasswordResetRequestedAtUtc,
    string? Email = null,
    bool EmailVerified = false,
    string? Phone = null);

/// <summary>
/// Validation needs a full name of 2–128 characters, a 3–64 character user name matching
/// UserNamePattern, an 8–128 character password and at least one role code.
/// </summary>
public sealed record CreateUserRequest(
    [Required(ErrorMessage = ValidationRules.FullNameMessage), StringLength(128, MinimumLength = 2, ErrorMessage = ValidationRules.FullNameMessage)] string FullName,
    [Required(ErrorMessage = ValidationRules.UserNameMessage),
     StringLength(64, MinimumLength = 3, ErrorMessage = ValidationRules.UserNameMessage),
     RegularExpression(ValidationRules.UserNamePattern, ErrorMessage = ValidationRules.UserNameMessage)] string UserName,
    [Required(ErrorMessage = ValidationRules.PasswordMessage), StringLength(128, MinimumLength = 8, ErrorMessage = ValidationRules.PasswordMessage)] string Password,
    [Required(ErrorMessage = "Ən azı bir rol seçin."), MinLength(1, ErrorMessage = "Ən azı bir rol seçin.")] IReadOnlyList<string> RoleCodes,
    string? Email = null,
    string? Phone = null);

/// <summary>
/// NewPassword has no Required, and StringLength accepts null, so null passes validation, while any
/// supplied value must be 8–128 characters.
/// </summary>
public sealed record UpdateUserRequest(
    [Required(ErrorMessage = ValidationRules.FullNameMessage), StringLength(128, MinimumLength = 2, ErrorMessage = ValidationRules.FullNameMessage)] string FullName,
    bool IsActive,
    [Required(ErrorMessage = "Ən azı bir rol seçin."), MinLength(1, ErrorMessage = "Ən azı bir rol seçin.")] IReadOnlyList<string> RoleCodes,
    [StringLength(128, MinimumLength = 8, ErrorMessage = ValidationRules.PasswordMessage)] string? NewPassword,
    string? Email = null,
    string? Phone = null);
