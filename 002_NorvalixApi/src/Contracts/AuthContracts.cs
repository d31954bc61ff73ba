/*
 * Defines the request and response shapes for sign-in, registration, password recovery,
 * one-time-code checks, profile completion and language choice, plus a helper that turns loose
 * language inputs into a supported code. Request records carry DataAnnotations attributes, so
 * required fields, length limits and the user-name pattern are checked against these declarations
 * before any handler runs. Response records are serialized with System.Text.Json. Each of the
 * three sign-in outcome records carries a different fixed Status string, and optional secrets are
 * left out of the JSON when they are null.
 */
using System.ComponentModel.DataAnnotations;
using System.Text;
using System.Text.Json.Serialization;

namespace Norvalix.Api.Contracts;

public static class Languages
{
    /// <summary>
    /// The comparer is ordinal and case-sensitive, so a lookup only matches lowercase codes;
    /// Resolve lowercases its input before checking this set.
    /// </summary>
    public static readonly IReadOnlySet<string> Supported = new HashSet<string>(StringComparer.Ordinal)
    {
        "az", "ru", "tr", "en", "uz"
    };

    /// <summary>
    /// Returns the first candidate that normalizes to a supported code, trying them in argument
    /// order and skipping null or unsupported ones; falls back to "az" when none match, including
    /// when no candidates are passed.
    /// </summary>
    public static string Resolve(params string?[] candidates)
    {
        foreach (var raw in candidates)
        {
            var c = raw?.Trim().ToLowerInvariant();
            // Cuts a region suffix down to the two-letter base: " EN_us " trims and lowercases to
            // "en_us", and since its third character is '_' it becomes "en". A value such as
            // "english" has no separator at index 2, stays whole, and is not found in the set.
            if (c is { Length: > 2 } && (c[2] == '-' || c[2] == '_')) c = c[..2];
            if (c is not null && Supported.Contains(c)) return c;
        }
        return "az";
    }
}

public sealed record LoginRequest(
    [Required(ErrorMessage = "İstifadəçi adını daxil edin.")] string UserName,
    [Required(ErrorMessage = "Parolu daxil edin.")] string Password,
    [StringLength(16)] string? Language = null)
{
    /// <summary>
    /// A record's ToString calls PrintMembers, so declaring it here writes the password as ***
    /// rather than its value wherever the request is turned into text.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("UserName = ").Append(UserName).Append(", Password = ***, Language = ").Append(Language);
        return true;
    }
}

public sealed record CreateAdminRequest(
    [Required(ErrorMessage = ValidationRules.FullNameMessage), StringLength(128, MinimumLength = 2, ErrorMessage = ValidationRules.FullNameMessage)] string FullName,
    [Required(ErrorMessage = ValidationRules.UserNameMessage), StringLength(64, MinimumLength = 3, ErrorMessage = ValidationRules.UserNameMessage), RegularExpression(ValidationRules.UserNamePattern, ErrorMessage = ValidationRules.UserNameMessage)] string UserName,
    [Required(ErrorMessage = ValidationRules.PasswordMessage), StringLength(128, MinimumLength = 8, ErrorMessage = ValidationRules.PasswordMessage)] string Password,
    string? Email = null,
    string? Phone = null,
    [StringLength(16)] string? Language = null);

public sealed record RegisterRequest(
    [Required(ErrorMessage = ValidationRules.FullNameMessage), StringLength(128, MinimumLength = 2, ErrorMessage = ValidationRules.FullNameMessage)] string FullName,
    [Required(ErrorMessage = ValidationRules.UserNameMessage), StringLength(64, MinimumLength = 3, ErrorMessage = ValidationRules.UserNameMessage), RegularExpression(ValidationRules.UserNamePattern, ErrorMessage = ValidationRules.UserNameMessage)] string UserName,
    [Required(ErrorMessage = ValidationRules.PasswordMessage), StringLength(128, MinimumLength = 8, ErrorMessage = ValidationRules.PasswordMessage)] string Password,
    string? Phone = null,
    string? Email = null);

public sealed record RegisterResponse(string Status);

public sealed record ForgotPasswordRequest(
    [Required(ErrorMessage = "İstifadəçi adını daxil edin."), StringLength(64, ErrorMessage = ValidationRules.UserNameMessage)] string UserName);

public sealed record RecoverPasswordRequest(
    [Required(ErrorMessage = "İstifadəçi adını daxil edin."), StringLength(64, ErrorMessage = ValidationRules.UserNameMessage)] string UserName,
    [Required(ErrorMessage = ValidationRules.RecoveryCodeMessage), StringLength(64, ErrorMessage = ValidationRules.RecoveryCodeMessage)] string RecoveryCode,
    [Required(ErrorMessage = ValidationRules.PasswordMessage), StringLength(128, MinimumLength = 8, ErrorMessage = ValidationRules.PasswordMessage)] string NewPassword);

public sealed record ChangePasswordRequest(
    [Required(ErrorMessage = "Hazırkı parolu daxil edin.")] string CurrentPassword,
    [Required(ErrorMessage = ValidationRules.PasswordMessage), StringLength(128, MinimumLength = 8, ErrorMessage = ValidationRules.PasswordMessage)] string NewPassword);

public sealed record RegenerateRecoveryCodeRequest(
    [Required(ErrorMessage = "Hazırkı parolu daxil edin.")]
    string CurrentPassword);

public sealed record RecoveryCodeResponse(string RecoveryCode);

public sealed record SetLanguageRequest(
    [Required(ErrorMessage = "Dili seçin."), StringLength(8)]
    string Language);

public sealed record RoleDto(string Code, string Name);

public sealed record MeResponse(
    Guid Id,
    string UserName,
    string FullName,
    IReadOnlyList<RoleDto> Roles,
    IReadOnlyList<string> Permissions,
    bool MustChangePassword,
    bool HasRecoveryCode,
    string PreferredLanguage,
    string? Email = null,
    bool EmailVerified = false,
    string? Phone = null,
    string? ProfileRequired = null,
    bool BackupPasswordRequired = false);

public sealed record LoginResponse(string AccessToken, DateTimeOffset ExpiresAtUtc, MeResponse User)
{
    /// <summary>
    /// Defaults to "ok", unlike the fixed "otp" and "profile" values on the challenge and profile
    /// responses, so the Status field alone shows which of the three sign-in results arrived.
    /// </summary>
    public string Status { get; init; } = "ok";

    /// <summary>
    /// The recovery code is only written to the JSON when it is set; when it is null the property
    /// is left out entirely.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? RecoveryCode { get; init; }
}

public sealed record OtpChallengeResponse(
    Guid ChallengeId,
    string Purpose,
    string? EmailMasked,
    int ResendAfterSeconds,
    DateTimeOffset ExpiresAtUtc,
    bool CanChangeEmail)
{
    public string Status => "otp";
    /// <summary>
    /// Left out of the serialized response whenever it is null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DebugCode { get; init; }
}

public sealed record ProfileRequiredResponse(
    string ProfileToken,
    bool EmailRequired,
    string? FullName,
    string? UserName,
    string? Email,
    string? Phone)
{
    public string Status => "profile";
}

public sealed record OtpVerifyRequest(
    Guid ChallengeId,
    [Required(ErrorMessage = "Kodu daxil edin."), StringLength(16)] string Code)
{
    /// <summary>
    /// Hides the submitted one-time code as *** when the record is turned into text, and prints
    /// only the challenge id in the clear.
    /// </summary>
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append("ChallengeId = ").Append(ChallengeId).Append(", Code = ***");
        return true;
    }
}

public sealed record OtpResendRequest(
    Guid ChallengeId,
    [StringLength(16)] string? Language = null);

public sealed record OtpChangeEmailRequest(
    Guid ChallengeId,
    string Email,
    [StringLength(16)] string? Language = null);

/// <summary>
/// The profile token is required and may be at most 512 characters; email and phone carry no
/// attributes here.
/// </summary>
public sealed record CompleteProfileRequest(
    [Required, StringLength(512)] string ProfileToken,
    string? Email,
    string? Phone,
    [StringLength(16)] string? Language = null);

public sealed record UpdateContactRequest(
    string? Email,
    string? Phone);
