/*
 * Collects the licensing error codes and factory methods that wrap each code in a
 * BusinessException with an HTTP-style status, the code and an Azerbaijani user message. Callers
 * throw these, and LicenseCheckWorker reads the Code of a caught exception to choose its next
 * wait.
 */
using Norvalix.Api.Business;

namespace Norvalix.Api.Licensing;

/// <summary>Lisenziya xəta kodları — UI bunlara əsasən mesaj göstərir.</summary>
public static class LicenseErrors
{
    public const string InvalidCode = "license_invalid";
    public const string WrongMachineCode = "license_wrong_machine";
    /// <summary>
    /// LicenseCheckWorker matches this code to retry after 30 minutes instead of waiting the normal
    /// interval.
    /// </summary>
    public const string UnreachableCode = "license_server_unreachable";
    public const string ServerErrorCode = "license_server_error";
    public const string BlockedCode = "license_blocked";
    public const string NoKeyCode = "license_no_key";
    public const string OnlineDisabledCode = "license_online_disabled";
    public const string AlreadyActiveCode = "license_already_active";

    public static BusinessException Invalid() =>
        BusinessException.BadRequest(InvalidCode, "Lisenziya açarı düzgün deyil");

    /// <summary>
    /// The machine id travels with the exception in its details dictionary under the key
    /// "machineId".
    /// </summary>
    public static BusinessException WrongMachine(string machineId) =>
        BusinessException.BadRequest(WrongMachineCode, "Lisenziya başqa kompüter üçün verilib", new Dictionary<string, object>
        {
            ["machineId"] = machineId,
        });

    /// <summary>
    /// The explicit statuses are 503 here, 502 for server errors, 403 for a blocked license and 429
    /// for rate limiting. The others come from the BadRequest, Conflict and NotFound helpers.
    /// </summary>
    public static BusinessException Unreachable() =>
        new(503, UnreachableCode, "Lisenziya serverinə qoşulmaq olmur. İnternet bağlantısını yoxlayın.");

    public static BusinessException ServerError() =>
        new(502, ServerErrorCode, "Lisenziya serverindən gözlənilməz cavab gəldi");

    public static BusinessException Blocked() =>
        new(403, BlockedCode, "Lisenziya bloklanıb. Satıcı ilə əlaqə saxlayın.");

    public static BusinessException NoKey() =>
        BusinessException.BadRequest(NoKeyCode, "Onlayn lisenziya açarı daxil edilməyib");

    public static BusinessException OnlineDisabled() =>
        BusinessException.BadRequest(OnlineDisabledCode, "Onlayn lisenziya söndürülüb (lisenziya serverinin ünvanı təyin edilməyib)");

    public static BusinessException AlreadyActive() =>
        BusinessException.Conflict(AlreadyActiveCode, "Bu kompüterdə qüvvədə olan lisenziya var");

    /// <summary>
    /// From here on the codes are literals with no constants, so code that compares them must
    /// repeat the exact string, as the worker's "too_many_requests" check does.
    /// </summary>
    public static BusinessException KeyInvalid() =>
        BusinessException.BadRequest("license_key_invalid", "Açarın formatı düzgün deyil (WP-XXXX-XXXX-XXXX)");

    public static BusinessException KeyNotFound() =>
        BusinessException.NotFound("license_key_not_found", "Belə lisenziya açarı tapılmadı");

    public static BusinessException TrialUsed() =>
        BusinessException.Conflict("trial_used", "Bu kompüterdə pulsuz sınaq artıq istifadə olunub");

    public static BusinessException TooManyRequests() =>
        new(429, "too_many_requests", "Çox sorğu göndərilib. Bir neçə dəqiqədən sonra yenidən cəhd edin.");
}
