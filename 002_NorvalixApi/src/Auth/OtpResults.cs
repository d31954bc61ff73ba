using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Norvalix.Api.Contracts;
using Norvalix.Api.Infrastructure;

namespace Norvalix.Api.Auth;

// One shape for every endpoint that speaks OTP (setup, login, recovery), so the portal
// renders a single verification screen wherever it appears.
//
// The DebugCode is only ever non-null under structural guards (non-production + an
// explicit option) — see OtpService.
public static class OtpResults
{
    /// <summary>
    /// hideEmail removes the masked address from both the success body and the error extensions.
    /// </summary>
    public static IActionResult From(OtpOutcome outcome, bool hideEmail = false)
    {
        var c = outcome.Challenge;
        var body = new OtpChallengeResponse(c.Id, c.Purpose,
            hideEmail || c.Email is null ? null : ContactRules.MaskEmail(c.Email),
            outcome.ResendAfterSeconds, c.ExpiresAtUtc, c.Purpose == "verifyEmail")
        {
            DebugCode = outcome.DebugCode,
        };

        // An error reply repeats every body field as problem extensions, so the portal can still
        // show the entry screen.
        if (outcome.Error is null) return new OkObjectResult(body);
        var extensions = new Dictionary<string, object?>
        {
            ["challengeId"] = body.ChallengeId,
            ["purpose"] = body.Purpose,
            ["emailMasked"] = body.EmailMasked,
            ["resendAfterSeconds"] = body.ResendAfterSeconds,
            ["expiresAtUtc"] = body.ExpiresAtUtc,
            ["canChangeEmail"] = body.CanChangeEmail,
        };
        if (outcome.Error.RetryAfterSeconds is { } retryAfter)
        {
            // Present only when the refusal carries a wait.
            extensions["retryAfterSeconds"] = retryAfter;
        }
        // The title is looked up by code; codes not in the list get the generic text.
        return ApiProblem.Create(outcome.Error.Status, Title(outcome.Error.Code),
            code: outcome.Error.Code, extra: extensions);
    }

    /// <summary>
    /// Ok has no branch here and falls through to the 404 NotFound reply, so callers must handle Ok
    /// before calling this.
    /// </summary>
    public static ObjectResult Problem(OtpCheck check) => check.Status switch
    {
        OtpCheckStatus.Invalid => ApiProblem.Create(StatusCodes.Status400BadRequest,
            "Kod yanlışdır", code: OtpErrors.Invalid,
            extra: new Dictionary<string, object?> { ["attemptsLeft"] = check.AttemptsLeft }),
        OtpCheckStatus.Expired => Expired(),
        OtpCheckStatus.TooManyAttempts => ApiProblem.Create(StatusCodes.Status429TooManyRequests,
            "Çox sayda səhv kod daxil edildi", "Yenidən daxil olun və ya kodu yenidən istəyin.",
            OtpErrors.TooManyAttempts),
        _ => NotFound(),
    };

    public static ObjectResult NotFound() => ApiProblem.Create(StatusCodes.Status404NotFound,
        "Təsdiq sorğusu tapılmadı", "Yenidən daxil olun.", OtpErrors.NotFound);

    public static ObjectResult Expired() => ApiProblem.Create(StatusCodes.Status410Gone,
        "Kodun müddəti bitib", "Kodu yenidən istəyin.", OtpErrors.Expired);

    // The codes the portal keys on are stable (they are matched there, literally);
    // these texts are only ever shown next to the code the server actually returned.
    private static string Title(string? code) => code switch
    {
        OtpErrors.ResendTooSoon => "Kodu yenidən göndərmək üçün bir az gözləyin",
        OtpErrors.ResendLimit => "Kod çox dəfə göndərilib. Yenidən daxil olun.",
        OtpErrors.ServerUnreachable => "Təsdiq kodunu göndərmək mümkün olmadı: internet bağlantısını yoxlayın",
        OtpErrors.EmailNotConfigured => "E-poçt xidməti hazırda işləmir",
        OtpErrors.SendLimited => "Bu ünvana çox sayda məktub göndərilib. Bir az sonra yenidən cəhd edin.",
        OtpErrors.OnlineDisabled => "Təsdiq kodu göndərilə bilmir: lisenziya serverinin ünvanı təyin edilməyib",
        ContactRules.EmailInvalid => "E-poçt ünvanı düzgün deyil",
        _ => "Təsdiq kodu göndərilmədi",
    };
}
