/*
 * Builds each backup and restore error as a BusinessException that carries an HTTP status, a fixed
 * code the UI keys its message on, and a default text. A few of them also carry a details
 * dictionary with a value the UI can show.
 */
using Norvalix.Api.Business;

namespace Norvalix.Api.Maintenance;

/// <summary>Nüsxə və bərpa xəta kodları — UI bunlara əsasən mesaj göstərir.</summary>
public static class BackupErrors
{
    /// <summary>
    /// Status 409, with the code taken from BackupService.DisabledCode so both places share one
    /// value.
    /// </summary>
    public static BusinessException DisabledError() =>
        new(409, BackupService.DisabledCode, "Ehtiyat nüsxə söndürülüb");

    public static BusinessException Weak() =>
        BusinessException.BadRequest("backup_password_weak", "Nüsxə parolu çox zəifdir");

    public static BusinessException KeyMissingError() =>
        BusinessException.BadRequest("backup_key_missing", "Əsas açarı bərpa etmək üçün cari nüsxə parolunu daxil edin");

    public static BusinessException NotBlocked() =>
        BusinessException.Conflict("backup_not_blocked", "Nüsxə bloklanmayıb: əvvəlcə parolla açmağa çalışın");

    /// <summary>
    /// Status 502 marks a key that came back from the server but does not open this backup, as
    /// opposed to bad user input.
    /// </summary>
    public static BusinessException RecoveryKeyMismatchError() =>
        new(502, "backup_recovery_key_mismatch", "Serverdən gələn açar bu nüsxəni açmır");

    public static BusinessException Unavailable() =>
        new(503, "backup_restore_unavailable", "Nüsxədən bərpa bu quraşdırmada mümkün deyil");

    /// <summary>The backup's app version goes into the details so the UI can name the newer build.</summary>
    public static BusinessException Newer(string appVersion) =>
        BusinessException.Conflict("backup_newer_version", "Nüsxə proqramın daha yeni versiyası ilə çıxarılıb",
            new Dictionary<string, object> { ["appVersion"] = appVersion });

    public static BusinessException InProgress() =>
        BusinessException.Conflict("backup_restore_in_progress", "Bərpa artıq gedir");

    /// <summary>
    /// Details are attached only when an error text is given; a null error sends no details
    /// dictionary.
    /// </summary>
    public static BusinessException PreRestore(string? error) =>
        new(500, "backup_prerestore_failed", "Bərpadan əvvəl qoruyucu nüsxə çıxarılmadı",
            error is null ? null : new Dictionary<string, object> { ["error"] = error });

    public static BusinessException Corrupted() =>
        BusinessException.BadRequest("backup_corrupted", "Nüsxə faylı zədələnib");

    public static BusinessException RestoreFailedError() =>
        new(500, "backup_restore_failed", "Bərpa alınmadı; əvvəlki məlumatlar yerində qaldı");

    public static BusinessException RestoreTimeout() =>
        new(504, "backup_restore_timeout", "pg_restore vaxtında bitmədi və dayandırıldı.");

    /// <summary>
    /// Status 413, with the byte limit in maxBytes so the UI can show the allowed size.
    /// </summary>
    public static BusinessException TooLarge(long maxBytes) =>
        new(413, "backup_file_too_large", "Fayl çox böyükdür",
            new Dictionary<string, object> { ["maxBytes"] = maxBytes });

    public static BusinessException NotABackup() =>
        BusinessException.BadRequest("backup_file_invalid", "Fayl nüsxə faylı deyil");

    /// <summary>
    /// The caller supplies the code, so one message serves several network-path checks.
    /// </summary>
    public static BusinessException NetworkPathNotAllowed(string code) =>
        BusinessException.BadRequest(code, "Şəbəkə yolu qəbul edilmir");

    public static BusinessException FileMissing() =>
        BusinessException.NotFound("backup_file_missing", "Nüsxə faylı tapılmadı");

    /// <summary>
    /// Status 503 here and in Unavailable marks a service-side condition rather than a problem with
    /// the request.
    /// </summary>
    public static BusinessException RecoveryUnavailableError() =>
        new(503, "backup_recovery_unavailable", "Nüsxənin bərpa xidməti hazırda əlçatmazdır");

    public static BusinessException RecoveryNotFoundError() =>
        BusinessException.NotFound("backup_recovery_not_found", "Bərpa sorğusu tapılmadı");

    public static BusinessException RecoveryInvalidError() =>
        BusinessException.BadRequest("backup_recovery_invalid", "Bərpa sorğusu düzgün deyil");
}

/// <summary>Nüsxə çıxarılmadı; mətn istifadəçi üçündür.</summary>
public sealed class BackupFailedException(string message) : Exception(message);
