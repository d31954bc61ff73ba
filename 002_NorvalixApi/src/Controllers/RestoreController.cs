using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Norvalix.Api.Auditing;
using Norvalix.Api.Auth;
using Norvalix.Api.Business;
using Norvalix.Api.Contracts;
using Norvalix.Api.Data;
using Norvalix.Api.Infrastructure;
using Norvalix.Api.Maintenance;
using Norvalix.Core.Entities;
using Norvalix.Core.Security;
using Norvalix.Licensing.Online;

namespace Norvalix.Api.Controllers;

/// <summary>
/// Nüsxədən bərpa. İctimai endpoint-lərdir: boş bazada (quraşdırma ekranındakı
/// kimi) hesabsız işləyir — tələb olunan tək şey <c>.wolkbak</c> nüsxə faylıdır.
/// Artıq istifadəçi varsa <c>settings.manage</c> tələb olunur.
/// </summary>
[ApiController]
[Route("api/restore")]
[AllowAnonymous]
public sealed class RestoreController(
    NorvalixDbContext db,
    BackupPaths paths,
    BackupFolderStore folders,
    BackupUnlockService unlock,
    BackupRecoveryService recovery,
    BackupRestoreService restore,
    SupportContactsService support,
    AuditLogger audit) : ControllerBase
{
    // Yükləmə qapağı: bu qapaq təsadüfi bir faylın diski doldurmasına imkan vermir.
    private const long MaxUploadBytes = 20L * 1024 * 1024 * 1024;

    /// <summary>
    /// Proqramın bildiyi qovluqlarda avtomatik axtarış: saxlanmış siyahı
    /// (<see cref="BackupFolderStore"/>), köhnə qovluq, yükləmə qovluğu və
    /// disklərdəki nüsxə qovluqları.
    /// </summary>
    [HttpGet("candidates")]
    public async Task<IActionResult> Candidates(CancellationToken ct)
    {
        if (await DenyAsync(ct) is { } denied) return denied;

        var files = await BackupCatalog.ReadFoldersAsync(await SearchFoldersAsync(ct), ct);
        return Ok(await ToCandidatesAsync(files, ct));
    }

    /// <summary>
    /// Qovluq seçici. Seçilmiş qovluq varsa, oradakı nüsxələr də siyahıya
    /// əlavə olunur (bax: <see cref="FolderBrowser"/>).
    /// </summary>
    [HttpGet("browse")]
    public async Task<IActionResult> Browse([FromQuery] string? path, CancellationToken ct)
    {
        if (await DenyAsync(ct) is { } denied) return denied;

        var listing = FolderBrowser.Browse(path);
        // A null Path means no folder was chosen, such as a root or drive listing, so no backup
        // scan is done.
        if (listing.Path is null) return Ok(listing);

        var files = await BackupCatalog.ReadFoldersAsync([listing.Path], ct);
        return Ok(listing with { Backups = await ToCandidatesAsync(files, ct) });
    }

    /// <summary>
    /// Əllə seçilmiş nüsxə: fayl yükləmə qovluğuna (<c>Upload/</c>) köçürülür,
    /// sonra nüsxə kimi oxunur. Nüsxə deyilsə və ya köçürmə kəsilirsə fayl silinir.
    /// </summary>
    [HttpPost("upload")]
    [DisableRequestSizeLimit]
    [RequestFormLimits(MultipartBodyLengthLimit = MaxUploadBytes)]
    public async Task<IActionResult> Upload(CancellationToken ct)
    {
        if (await DenyAsync(ct) is { } denied) return denied;

        // The declared length is checked only when the client sends one. Chunked bodies have no
        // ContentLength, so BoundedCopy enforces the same cap while copying.
        if (Request.ContentLength is { } length && length > MaxUploadBytes)
            throw BackupErrors.TooLarge(MaxUploadBytes);

        Directory.CreateDirectory(paths.UploadDirectory);
        // A timestamp alone could collide when two uploads land in the same second. Six hex
        // characters of a GUID make the name unique, and FileMode.CreateNew fails rather than
        // overwrite a file that already exists.
        var target = Path.Combine(paths.UploadDirectory,
            $"yuklenmis-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..6]}.wolkbak");
        try
        {
            // The stream is closed before the file is read back, so TryReadAsync sees the full
            // written content and the file can be deleted on failure.
            await using (var output = new FileStream(target, FileMode.CreateNew,
                FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.Asynchronous))
            {
                await BoundedCopy.CopyWithLimitAsync(Request.Body, output, MaxUploadBytes, ct);
            }

            var entry = await BackupCatalog.TryReadAsync(target, ct);
            if (entry is null)
            {
                System.IO.File.Delete(target);
                throw BackupErrors.NotABackup();
            }

            var report = await ToCandidatesAsync([entry], ct);
            return Ok(report[0]);
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or BusinessException)
        {
            // Only I/O, cancellation and business errors remove the partial file. Any other
            // exception leaves it in the upload folder, where later candidate scans will see it.
            if (System.IO.File.Exists(target)) System.IO.File.Delete(target);
            throw;
        }
    }

    /// <summary>
    /// Nüsxəni yalnız oxuyur: kilid vəziyyəti və uyğunluq.
    /// </summary>
    [HttpPost("inspect")]
    public async Task<IActionResult> Inspect(RestorePathRequest request, CancellationToken ct)
    {
        if (await DenyAsync(ct) is { } denied) return denied;

        var entry = await ReadAsync(request.Path, ct);
        var report = await ToCandidatesAsync([entry], ct);
        return Ok(report[0]);
    }

    /// <summary>
    /// Parolu yoxlayır və bərpa üçün token qaytarır. "Bərpa et" parolu
    /// birbaşa götürmür, bu token-i göndərir.
    /// </summary>
    [HttpPost("unlock")]
    [EnableRateLimiting(RateLimitPolicies.Otp)]
    public async Task<IActionResult> Unlock(RestoreUnlockRequest request, CancellationToken ct)
    {
        if (await DenyAsync(ct) is { } denied) return denied;

        var entry = await ReadAsync(request.Path, ct);
        var unlocked = await unlock.UnlockWithPasswordAsync(entry, request.Password, ct);
        var report = await ToCandidatesAsync([entry], ct);
        // The password is exchanged for a token with an expiry. Run accepts only the token, so the
        // password never has to be sent a second time.
        return Ok(new RestoreUnlockResponse(unlocked.Token, unlocked.ExpiresAtUtc, report[0]));
    }

    /// <summary>
    /// Parolsuz bərpa üçün şəxsiyyət yoxlamasını başladır və sorğunu audit-ə yazır.
    /// </summary>
    [HttpPost("recovery")]
    [EnableRateLimiting(RateLimitPolicies.PublicAccount)]
    public async Task<IActionResult> StartRecovery(RestorePathRequest request, CancellationToken ct)
    {
        if (await DenyAsync(ct) is { } denied) return denied;

        var entry = await ReadAsync(request.Path, ct);
        var state = await recovery.StartAsync(entry, request.Language, ct);
        // The audit entry is only queued by Add. The SaveChangesAsync that follows is what writes
        // it, together with anything the recovery service staged on the same context.
        audit.Add(AuditActions.BackupRecoveryRequested, entityType: "Backup", entityId: entry.Header.BackupId,
            details: new { state.RequestId });
        await db.SaveChangesAsync(ct);
        return Ok(state);
    }

    [HttpPost("recovery/status")]
    public async Task<IActionResult> RecoveryStatus(RestorePathRequest request, CancellationToken ct)
    {
        if (await DenyAsync(ct) is { } denied) return denied;

        var entry = await ReadAsync(request.Path, ct);
        return Ok(await recovery.CheckAsync(entry, ct));
    }

    [HttpPost("recovery/state")]
    public async Task<IActionResult> RecoveryState(RestorePathRequest request, CancellationToken ct)
    {
        if (await DenyAsync(ct) is { } denied) return denied;

        var entry = await ReadAsync(request.Path, ct);
        return Ok(await recovery.GetStateAsync(entry, ct));
    }

    /// <summary>
    /// Dəstək əlaqələri — bərpa alınmayanda istifadəçi kimə müraciət edəcəyini görsün.
    /// </summary>
    [HttpGet("support")]
    public Task<SupportContacts> Support(CancellationToken ct) => support.GetAsync(ct);

    /// <summary>
    /// Bərpanı icra edir: <c>unlock</c>-dan alınmış token və yeni parolla.
    /// </summary>
    [HttpPost("run")]
    public async Task<IActionResult> Run(RestoreRunRequest request, CancellationToken ct)
    {
        // The empty check is taken before DenyAsync and decides the restore mode. On an empty
        // database the restore runs with no acting user and the flag set to false. Otherwise the
        // caller's name and true are passed.
        var empty = !await db.Users.AnyAsync(ct);

        // Boş bazada bərpa hamıya açıqdır; quraşdırılmış proqramda icazə yoxlanır.
        if (await DenyAsync(ct) is { } denied) return denied;

        // On an empty database the claims principal is ignored even if a token was sent, so the
        // restore is attributed to no one.
        var by = empty ? null : User.GetUserName();
        var response = await restore.RestoreAsync(request.UnlockToken, request.NewPassword, !empty, by, ct);
        return Ok(response);
    }

    /// <summary>
    /// Boş bazada icazə tələb olunmur; istifadəçi varsa daxil olmuş və
    /// <c>settings.manage</c> hüququ olan istifadəçi tələb olunur.
    /// </summary>
    private async Task<IActionResult?> DenyAsync(CancellationToken ct)
    {
        // This check runs before the empty check, so when restore is unavailable even a fresh
        // install is refused.
        if (!paths.RestoreAvailable) throw BackupErrors.Unavailable();

        // Openness depends on the Users table at the moment of each request. Once any user exists,
        // every endpoint here needs a signed-in caller with settings.manage.
        if (!await db.Users.AnyAsync(ct)) return null;
        if (User.Identity?.IsAuthenticated != true)
        {
            // Başlıq göndərilibsə sessiya bitib (401); başlıqsız sorğu isə 403 alır.
            return Request.Headers.Authorization.Count > 0
                ? ApiProblem.Create(401, "Sessiyanın müddəti bitib", "Yenidən daxil olun.", "session_expired", null)
                : ApiProblem.Create(403,
                    "Bərpa üçün daxil olun",
                    "Proqram artıq quraşdırılıb: nüsxədən bərpa Ayarlar → Ehtiyat nüsxə bölməsindədir.",
                    "backup_restore_not_allowed", null);
        }
        return User.HasClaim(NorvalixClaims.Permission, Permissions.SettingsManage)
            ? null
            : ApiProblem.Create(403, "Bu əməliyyata icazəniz yoxdur", null, "forbidden", null);
    }

    /// <summary>
    /// Yoxlamadan keçmiş tək fayl — yolun özü yoxlanmalıdır,
    /// yoxsa ixtiyari faylı nüsxə kimi oxumaq olardı.
    /// </summary>
    private static async Task<BackupFileEntry> ReadAsync(string? path, CancellationToken ct)
    {
        // The path must be absolute and end in .wolkbak before anything touches the disk. A
        // relative path or any other file type is reported as not a backup rather than as missing.
        if (string.IsNullOrWhiteSpace(path)
            || !Path.IsPathFullyQualified(path.Trim())
            || !path.Trim().EndsWith(".wolkbak", StringComparison.OrdinalIgnoreCase))
            throw BackupErrors.NotABackup();

        // Trim is applied again because the checks above trimmed only their own copies, and the
        // original path may still carry whitespace.
        var full = Path.GetFullPath(path.Trim());
        if (BackupPaths.IsNetworkPath(full)) throw BackupErrors.NetworkPathNotAllowed("backup_file_invalid");
        if (!System.IO.File.Exists(full)) throw BackupErrors.FileMissing();

        // A file that exists but cannot be parsed is rejected the same way as one with the wrong
        // extension.
        return await BackupCatalog.TryReadAsync(full, ct) ?? throw BackupErrors.NotABackup();
    }

    /// <summary>
    /// Proqramın axtardığı qovluqlar: saxlanmış siyahı, köhnə qovluq, yükləmə
    /// qovluğu və (aktivdirsə) hər hazır diskdə <c>WolkPos-Nüsxə</c> qovluğu.
    /// </summary>
    private async Task<List<string>> SearchFoldersAsync(CancellationToken ct)
    {
        var list = new List<string>();

        try
        {
            // Saved folders come first, so their copy of a path wins when duplicates are removed
            // below.
            list.AddRange((await folders.GetAllAsync(ct)).Select(f => f.Path));
        }
        catch (ArgumentException)
        {
            // Siyahı oxunmursa proqram yenə də tanıdığı yerləri axtarır.
        }

        list.Add(paths.LegacyDirectory);
        list.Add(paths.UploadDirectory);

        if (paths.ScanDrives)
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                try
                {
                    // IsReady or DriveType can throw on a drive that is disappearing. The check
                    // sits inside the try so one bad drive does not stop the scan.
                    if (!drive.IsReady || drive.DriveType is not (DriveType.Fixed or DriveType.Removable or DriveType.Network)) continue;
                    list.Add(Path.Combine(drive.RootDirectory.FullName, "WolkPos-Nüsxə"));
                }
                catch (IOException)
                {
                    // Hazır görünən disk bəzən oxunmur — keçilir.
                }
            }
        }

        // Case-insensitive matching removes duplicates such as the upload folder also being stored
        // in the saved list.
        return list.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Faylların özü yox, nüsxələr göstərilir: eyni <c>backupId</c>-li fayllar
    /// bir sətirdə birləşir, ən yenisi birinci.
    /// </summary>
    private async Task<List<RestoreCandidateDto>> ToCandidatesAsync(IEnumerable<BackupFileEntry> entries, CancellationToken ct)
    {
        var locks = new Dictionary<string, BackupLockDto>(StringComparer.Ordinal);
        var result = new List<RestoreCandidateDto>();
        // Files that share a BackupId are copies of one backup and show as a single row with their
        // count. The row uses whichever file comes first, so its path depends on the order of the
        // folder list.
        foreach (var group in entries.GroupBy(e => e.Header.BackupId))
        {
            var entry = group.First();
            var header = entry.Header;
            // Several backups can share one KeyId, so each lock state is fetched once per request
            // and reused. Ordinal comparison treats key ids that differ only in case as different
            // keys.
            if (!locks.TryGetValue(header.KeyId, out var lockState))
            {
                lockState = await unlock.GetLockAsync(header.KeyId, ct);
                locks[header.KeyId] = lockState;
            }
            result.Add(new RestoreCandidateDto(
                entry.Path, Path.GetFileName(entry.Path),
                Path.GetDirectoryName(entry.Path) ?? string.Empty,
                header.BackupId, header.CreatedAtUtc, entry.SizeBytes,
                header.CompanyName, header.AppVersion, header.KeyId,
                await restore.IsCompatibleAsync(header, ct), lockState, group.Count()));
        }
        // Ordering happens after grouping, so the sort key is each backup's creation time, not
        // each file's.
        return result.OrderByDescending(c => c.CreatedAtUtc).ToList();
    }
}
