using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Norvalix.Api.Contracts;

/// <summary>
/// Required rejects a missing or null password during model validation; StringLength is not set, so
/// length is unchecked here.
/// </summary>
public sealed record RegenerateRecoveryCodeRequest(
    [Required(ErrorMessage = "Hazırkı parolu daxil edin.")]
    string CurrentPassword);

public sealed record RecoveryCodeResponse(string RecoveryCode);

/// <summary>
/// Language is capped at eight characters by validation.
/// </summary>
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
    /// Status defaults to "ok" unless the creator sets it with an initializer.
    /// </summary>
    public string Status { get; init; } = "ok";

    /// <summary>
    /// Null RecoveryCode is left out of the serialized JSON entirely, so clients see the field only
    /// when a code is actually being returned.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? RecoveryCode { get; init; }
}
