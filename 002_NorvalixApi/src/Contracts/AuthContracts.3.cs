using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Norvalix.Api.Contracts;

public sealed record OtpChallengeResponse(
    Guid ChallengeId,
    string Purpose,
    string EmailMasked,
    int ResendAfterSeconds,
    DateTimeOffset ExpiresAtUtc,
    bool CanChangeEmail)
{
    /// <summary>
    /// Constant discriminator letting clients tell this shape from ProfileRequiredResponse
    /// ("profile").
    /// </summary>
    public string Status => "otp";
    /// <summary>
    /// Omitted from JSON when null, so the field only appears when a value is set.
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
    /// Replaces the compiler-generated member list, so ToString and logging print the challenge id
    /// but mask the code as "***".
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

public sealed record CompleteProfileRequest(
    [Required, StringLength(512)] string ProfileToken,
    string? Email,
    string? Phone,
    [StringLength(16)] string? Language = null);

public sealed record UpdateContactRequest(
    string? Email,
    string? Phone);
