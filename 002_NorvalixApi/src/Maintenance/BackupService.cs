using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Norvalix.Api.Branches;
using Norvalix.Api.Contracts;
using Norvalix.Api.Data;
using Norvalix.Api.Infrastructure;
using Norvalix.Api.Licensing;
using Norvalix.Api.Tenancy;
using Norvalix.Licensing.Backup;

namespace Norvalix.Api.Maintenance;

/// <summary>Bir ehtiyat nüsxə cəhdinin nəticəsi.</summary>
public sealed record BackupRecord(
    DateTimeOffset? AtUtc,
    string? File,
    long? SizeBytes,
    string? Error,
    bool Encrypted = false,
    string? BackupId = null,
    BackupReason? Reason = null,
    IReadOnlyList<string>? Copies = null,
    DateTimeOffset? ErrorAtUtc = null,
    DateTimeOffset? FirstAttemptAtUtc = null,
    DateTimeOffset? BackupCreatedAtUtc = null);

/// <summary>Ehtiyat nüsxə tarixçəsinin bir sətri.</summary>
public sealed record BackupHistoryEntry(string BackupId, DateTimeOffset AtUtc, BackupReason Reason, long SizeBytes);

/// <summary>Günlük və aylıq nüsxələrin saxlanma sayı.</summary>
public sealed record BackupSchedule(int KeepDaily, int KeepMonthly);

public sealed class BackupService
{
    public static readonly TimeSpan MaxAge = TimeSpan.FromHours(24);

    public const string SettingKey = "backup:last";
    public const string HistoryKey = "backup:history";
    public const string ScheduleKey = "backup:schedule";

    public const string LegacyPrefix = "wolkpos-";
    public const string LegacyExtension = ".dump";
    public const string PartialSuffix = ".partial";
    public const string DisabledCode = "backup_disabled";

    private const int MaxErrorLength = 2000;
    private const int MaxHistory = 300;

    private readonly IServiceScopeFactory _scopes;
    private readonly ITenantContext _tenant;
    private readonly BackupPaths _paths;
    private readonly BackupKeyStore _keys;
    private readonly BackupFolderStore _folders;
    private readonly SettingsJson _settings;
    private readonly LicenseService _licenses;
    private readonly SyncKeyStore _syncKeys;
    private readonly TimeProvider _time;
    private readonly ILogger<BackupService> _logger;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public BackupService(
        IServiceScopeFactory scopes,
        ITenantContext tenant,
        BackupPaths paths,
        BackupKeyStore keys,
        BackupFolderStore folders,
        SettingsJson settings,
        LicenseService licenses,
        SyncKeyStore syncKeys,
        TimeProvider time,
        ILogger<BackupService> logger)
    {
        _scopes = scopes;
        _tenant = tenant;
        _paths = paths;
        _keys = keys;
        _folders = folders;
        _settings = settings;
        _licenses = licenses;
        _syncKeys = syncKeys;
        _time = time;
        _logger = logger;
    }

    public bool Enabled => _paths.Enabled;

    // ---- Status & health -------------------------------------------------

    public async Task<BackupStatusResponse> GetStatusAsync(CancellationToken ct)
    {
        var last = await ReadLastAsync(ct);
        var record = await _keys.GetRecordAsync(ct);
        var folders = _paths.Enabled
            ? await _folders.GetAllAsync(ct)
            : Array.Empty<BackupFolderRecord>();
        var schedule = await GetScheduleAsync(ct);
        var now = _time.GetUtcNow();

        var folderDtos = folders.Select(f => ToDto(f, now)).ToList();
        var alerts = BuildAlerts(last, record, folders, now);

        return new BackupStatusResponse(
            Enabled: _paths.Enabled,
            Directory: _paths.LegacyDirectory,
            KeepDays: _paths.LegacyKeepDays,
            LastBackupAtUtc: last?.AtUtc,
            LastFile: last?.File,
            LastSizeBytes: last?.SizeBytes,
            LastError: last?.Error,
            PasswordSet: record?.PasswordWrap is not null,
            PasswordSetAtUtc: record?.PasswordSetAtUtc,
            KeyId: record?.KeyId,
            LastEncrypted: last?.Encrypted ?? false,
            LastReason: last?.Reason is { } r ? JsonNamingPolicy.CamelCase.ConvertName(r.ToString()) : null,
            LastErrorAtUtc: last?.ErrorAtUtc,
            KeepDaily: schedule.KeepDaily,
            KeepMonthly: schedule.KeepMonthly,
            Folders: folderDtos,
            Alerts: alerts,
            RestoreAvailable: _paths.RestoreAvailable,
            Running: _gate.CurrentCount == 0);
    }

    public async Task<IReadOnlyList<BackupAlertDto>> GetAlertsAsync(CancellationToken ct)
    {
        if (!_paths.Enabled) return Array.Empty<BackupAlertDto>();
        var last = await ReadLastAsync(ct);
        var record = await _keys.GetRecordAsync(ct);
        var folders = await _folders.GetAllAsync(ct);
        return BuildAlerts(last, record, folders, _time.GetUtcNow());
    }

    public async Task<BackupSchedule> GetScheduleAsync(CancellationToken ct) =>
        await _settings.GetAsync<BackupSchedule>(ScheduleKey, ct)
        ?? new BackupSchedule(_paths.DefaultKeepDaily, _paths.DefaultKeepMonthly);

    public Task SetScheduleAsync(BackupSchedule schedule, CancellationToken ct) =>
        _settings.SetAsync(ScheduleKey, schedule, ct);

    public async Task<bool> IsDueAsync(CancellationToken ct)
    {
        var last = await ReadLastAsync(ct);
        var at = last?.AtUtc ?? DateTimeOffset.MinValue;
        return _time.GetUtcNow() - at >= MaxAge;
    }


    // ---- Running ---------------------------------------------------------

    public async Task<BackupStatusResponse> RunAsync(BackupReason reason, CancellationToken ct)
    {
        if (!Enabled) throw BackupErrors.DisabledError();

        // If a run is already in progress, wait for it to finish instead of starting a second one,
        // then report the status that run left; a burst of requests yields one backup, not
        // several.
        if (!await _gate.WaitAsync(0, ct))
        {
            await _gate.WaitAsync(ct);
            // The gate is only borrowed here to learn that the running backup ended, so it is
            // handed straight back; holding it would block the next run.
            _gate.Release();
            return await GetStatusAsync(ct);
        }

        try
        {
            await CreateBackupAsync(reason, ct);
        }
        finally
        {
            _gate.Release();
        }

        return await GetStatusAsync(ct);
    }

    public Task<BackupStatusResponse> RunAsync(CancellationToken ct) =>
        RunAsync(BackupReason.Manual, ct);

    /// Take the gate and hold it, so no backup runs while a restore is replacing the database.
    public async Task<IAsyncDisposable> PauseAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        return new Releaser(_gate);
    }

    // The pre-restore safety backup is taken while the gate is held; going through RunAsync would deadlock.
    internal Task<(bool ok, BackupRecord record)> CreateWhilePausedAsync(BackupReason reason, CancellationToken ct) =>
        CreateBackupAsync(reason, ct);

    // ---- Catalog ---------------------------------------------------------

    public async Task<IReadOnlyList<BackupFileDto>> ListFilesAsync(CancellationToken ct)
    {
        var folders = await _folders.GetAllAsync(ct);
        var record = await _keys.GetRecordAsync(ct);
        var history = await _settings.GetAsync<List<BackupHistoryEntry>>(HistoryKey, ct) ?? [];
        // ToDictionary throws if the history holds the same BackupId twice.
        var reasonById = history.ToDictionary(h => h.BackupId, h => h.Reason);
        var entries = await BackupCatalog.ReadFoldersAsync(folders.Select(f => f.Path), ct);

        return entries
            .GroupBy(e => e.Header.BackupId)
            .Select(g =>
            {
                var first = g.First();
                return new BackupFileDto(
                    BackupId: g.Key,
                    CreatedAtUtc: first.Header.CreatedAtUtc,
                    SizeBytes: first.SizeBytes,
                    CompanyName: first.Header.CompanyName,
                    AppVersion: first.Header.AppVersion,
                    KeyId: first.Header.KeyId,
                    CurrentKey: first.Header.KeyId == record?.KeyId,
                    Reason: reasonById.TryGetValue(g.Key, out var reason) ? JsonNamingPolicy.CamelCase.ConvertName(reason.ToString()) : null,
                    Paths: g.Select(e => e.Path).ToList());
            })
            .OrderByDescending(f => f.CreatedAtUtc)
            .ToList();
    }

    public async Task<BackupFileEntry?> FindLatestEncryptedAsync(CancellationToken ct)
    {
        var record = await _keys.GetRecordAsync(ct);
        if (record is null) return null;

        var last = await ReadLastAsync(ct);
        if (last is { Encrypted: true, Copies: { Count: > 0 } copies })
        {
            foreach (var file in copies)
            {
                var entry = await BackupCatalog.TryReadAsync(file, ct);
                if (entry is not null && entry.Header.KeyId == record.KeyId) return entry;
            }
        }

        var folders = await _folders.GetAllAsync(ct);
        var entries = await BackupCatalog.ReadFoldersAsync(folders.Select(f => f.Path), ct);
        return entries
            .Where(e => e.Header.KeyId == record.KeyId)
            .OrderByDescending(e => e.Header.CreatedAtUtc)
            .FirstOrDefault();
    }

    // ---- Encrypted backup ------------------------------------------------

    private async Task<(bool ok, BackupRecord record)> CreateBackupAsync(BackupReason reason, CancellationToken ct)
    {
        var previous = await ReadLastAsync(ct);
        var startedAt = _time.GetUtcNow();
        // FirstAttemptAtUtc survives failures: it is carried over from the previous record so the
        // alert can measure how long backups have been failing even when no backup ever succeeded.
        var firstAttempt = previous?.FirstAttemptAtUtc ?? previous?.AtUtc ?? startedAt;

        try
        {
            var active = await _keys.GetActiveAsync(ct);
            var record = active is null
                ? await CreateLegacyAsync(reason, ct)
                : await CreateEncryptedAsync(active, reason, ct);
            record = record with { FirstAttemptAtUtc = firstAttempt };
            await WriteLastAsync(record, ct);
            return (true, record);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // These two exception types carry messages meant for the user; anything else gets its
            // type name prepended so the cause stays readable.
            var text = ex is BackupFailedException or CryptographicException
                ? ex.Message
                : $"{ex.GetType().Name}: {ex.Message}";
            _logger.LogError("Ehtiyat nüsxə çıxarılmadı: {Error}", text);

            // On failure the last good record is kept and only the error fields change, so status
            // still shows the previous successful file, size and time next to the new error.
            var record = (previous ?? new BackupRecord(null, null, null, null)) with
            {
                Error = Truncate(text),
                ErrorAtUtc = _time.GetUtcNow(),
                FirstAttemptAtUtc = firstAttempt
            };
            await WriteLastAsync(record, ct);
            return (false, record);
        }
    }

    private async Task<BackupRecord> CreateEncryptedAsync(ActiveBackupKeys active, BackupReason reason, CancellationToken ct)
    {
        var startedAt = _time.GetUtcNow();
        await _syncKeys.EnsureBackupWrapAsync(active.MasterKey, ct);

        var nowLocal = TimeZoneInfo.ConvertTime(startedAt, _time.LocalTimeZone).DateTime;
        var name = BackupRetention.FileName(nowLocal);

        var folders = await _folders.GetAllAsync(ct);
        var metadata = await MetadataAsync(ct);
        var results = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        var copies = new List<string>();
        string? primary = null;
        BackupHeader? header = null;

        foreach (var folder in folders)
        {
            var target = Path.Combine(folder.Path, name);
            var partial = target + PartialSuffix;
            try
            {
                Directory.CreateDirectory(folder.Path);
                BackupReadme.Ensure(folder.Path);
                DeleteStalePartials(folder.Path);

                if (primary is null)
                {
                    // Only the first folder that works runs pg_dump; every later folder gets a
                    // byte copy of that finished file, so all copies share one header and
                    // BackupId.
                    header = await DumpEncryptedAsync(partial, active, metadata, startedAt, ct);
                }
                else
                {
                    await CopyAsync(primary, partial, ct);
                }

                // Every copy is verified with the master key before its rename, so a final name
                // only ever appears for a file that passed verification.
                await VerifyAsync(partial, active.MasterKey, ct);
                // Writing to a .partial name and renaming at the end means an interrupted run
                // never leaves a half-written file under a name that retention or the catalog
                // would accept.
                File.Move(partial, target, overwrite: true);

                primary ??= target;
                copies.Add(target);
                results[folder.Path] = null;
            }
            catch (BackupFailedException)
            {
                TryDelete(partial);
                throw;
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                TryDelete(partial);
                var error = ex is BackupFormatException
                    ? "Yazılmış nüsxə yoxlamadan keçmədi (disk zədələnib və ya doludur)."
                    : ex.Message;
                results[folder.Path] = error;
                _logger.LogWarning("Nüsxə qovluğa yazılmadı ({Folder}): {Error}", folder.Path, error);
            }
            catch (OperationCanceledException)
            {
                TryDelete(partial);
                throw;
            }
        }

        // Per-folder outcomes are stored even when every folder failed, so folder health is
        // updated before the exception below is thrown.
        await _folders.RecordAsync(results, ct);

        // No folder received a verified copy; the error message lists each folder with its reason.
        if (primary is null || header is null)
        {
            var detail = string.Join("; ", results.Select(r => $"{r.Key}: {r.Value}"));
            throw new BackupFailedException($"Nüsxəni heç bir qovluğa yazmaq mümkün olmadı. {detail}");
        }

        var size = new FileInfo(primary).Length;
        var schedule = await GetScheduleAsync(ct);
        // Local time is read again after writing, because a long dump can cross midnight and
        // retention should judge file ages from the current day.
        var nowLocalAfter = TimeZoneInfo.ConvertTime(_time.GetUtcNow(), _time.LocalTimeZone).DateTime;
        foreach (var file in copies)
        {
            ApplyRetention(Path.GetDirectoryName(file)!, file, schedule, nowLocalAfter);
        }

        await AppendHistoryAsync(new BackupHistoryEntry(header.BackupId, startedAt, reason, size), ct);
        _logger.LogInformation(
            "Şifrəli ehtiyat nüsxə çıxarıldı: {File} ({Size} bayt, {Copies} qovluq, səbəb: {Reason}).",
            primary, size, copies.Count, reason);

        return new BackupRecord(
            AtUtc: startedAt,
            File: primary,
            SizeBytes: size,
            Error: null,
            Encrypted: true,
            BackupId: header.BackupId,
            Reason: reason,
            Copies: copies,
            BackupCreatedAtUtc: header.CreatedAtUtc);
    }

    private async Task<BackupHeader> DumpEncryptedAsync(
        string partial,
        ActiveBackupKeys active,
        BackupMetadata metadata,
        DateTimeOffset createdAt,
        CancellationToken ct)
    {
        using var process = PgTools.Start(_paths.PgDump, new[] { "-Fc" }, _tenant.ConnectionString, false, true);
        // stderr is drained in parallel with no cancellation token so pg_dump cannot block on a
        // full error pipe while its stdout is being encrypted.
        var stderr = process.StandardError.ReadToEndAsync(CancellationToken.None);
        var timeout = TimeSpan.FromMinutes(_paths.TimeoutMinutes);
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutSource.CancelAfter(timeout);

        BackupHeader header;
        try
        {
            await using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.Asynchronous))
            {
                header = await BackupFile.WriteAsync(
                    process.StandardOutput.BaseStream, output,
                    active.MasterKey, active.Record.PasswordWrap, active.Record.VendorWrap,
                    metadata, createdAt, 1024 * 1024, timeoutSource.Token);
                // Data is flushed to disk before the stream closes, so the verification and rename
                // that follow work on bytes that are really stored.
                output.Flush(flushToDisk: true);
            }

            // Exit is awaited only after all of stdout has been consumed; a bad exit code still
            // fails the backup even when the encrypted file looks complete.
            await process.WaitForExitAsync(timeoutSource.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            PgTools.Kill(process);
            throw new BackupFailedException($"pg_dump {timeout.TotalMinutes:0} dəqiqə ərzində bitmədi və dayandırıldı.");
        }
        catch
        {
            PgTools.Kill(process);
            throw;
        }

        var text = (await stderr).Trim();
        if (process.ExitCode != 0)
        {
            throw new BackupFailedException($"pg_dump xəta ilə bitdi (kod {process.ExitCode}): {text}");
        }

        if (text.Length > 0)
        {
            _logger.LogWarning("pg_dump: {Output}", text);
        }

        return header;
    }

    private static async Task VerifyAsync(string file, byte[] masterKey, CancellationToken ct)
    {
        await using var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.Asynchronous);
        await BackupFile.VerifyAsync(input, masterKey, ct);
    }

    private static async Task CopyAsync(string source, string destination, CancellationToken ct)
    {
        await using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.Asynchronous);
        await using var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.Asynchronous);
        await input.CopyToAsync(output, ct);
        output.Flush(flushToDisk: true);
    }

    private async Task<BackupMetadata> MetadataAsync(CancellationToken ct)
    {
        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<NorvalixDbContext>();
        var company = await scope.ServiceProvider.GetRequiredService<Business.CompanySettingsStore>().GetAsync(ct);
        var applied = await db.Database.GetAppliedMigrationsAsync(ct);
        var version = applied.LastOrDefault();

        return new BackupMetadata(
            AppVersion: AppInfo.Version,
            MigrationsApplied: version,
            CompanyName: string.IsNullOrWhiteSpace(company.Name) ? null : company.Name.Trim(),
            LicenseMachineId: _licenses.MachineId);
    }

    private void ApplyRetention(string folder, string current, BackupSchedule schedule, DateTime nowLocal)
    {
        try
        {
            // Only names that BackupRetention.TryParse understands take part in retention; other
            // files in the folder are never deleted.
            var candidates = Directory.EnumerateFiles(folder, $"{BackupRetention.FilePrefix}*{BackupRetention.FileExtension}")
                .Select(path => (path, ok: BackupRetention.TryParse(Path.GetFileName(path), out var time), time))
                .Where(c => c.ok)
                .ToList();

            foreach (var (path, _, _) in BackupRetention.SelectForDeletion(candidates, c => c.time, nowLocal, schedule.KeepDaily, schedule.KeepMonthly))
            {
                // The file just written is never deleted, even if the retention rules would select
                // it.
                if (BackupPaths.SamePath(path, current)) continue;
                TryDelete(path);
                _logger.LogInformation("Köhnə ehtiyat nüsxə silindi (saxlama qaydası): {File}.", path);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning("Köhnə nüsxələr silinmədi ({Folder}): {Error}", folder, ex.Message);
        }
    }

    private void DeleteStalePartials(string folder)
    {
        // Leftover .partial files come from interrupted runs; they are removed before a new write
        // so they do not pile up.
        foreach (var file in Directory.EnumerateFiles(folder, $"*{BackupRetention.FileExtension}{PartialSuffix}"))
        {
            TryDelete(file);
        }
    }

    private async Task AppendHistoryAsync(BackupHistoryEntry entry, CancellationToken ct)
    {
        var history = await _settings.GetAsync<List<BackupHistoryEntry>>(HistoryKey, ct) ?? [];
        history.Add(entry);
        // History keeps at most 300 entries, dropping the oldest. Example: 305 entries means the
        // first 5 are removed.
        if (history.Count > MaxHistory)
        {
            history.RemoveRange(0, history.Count - MaxHistory);
        }
        await _settings.SetAsync(HistoryKey, history, ct);
    }

    // ---- Legacy (no backup password) -------------------------------------

    private async Task<BackupRecord> CreateLegacyAsync(BackupReason reason, CancellationToken ct)
    {
        var directory = _paths.LegacyDirectory;
        Directory.CreateDirectory(directory);

        var startedAt = _time.GetUtcNow();
        var local = TimeZoneInfo.ConvertTime(startedAt, _time.LocalTimeZone);
        // The name has minute precision, so two runs within the same minute overwrite each other
        // through Move with overwrite.
        var file = Path.Combine(directory, $"{LegacyPrefix}{local:yyyyMMdd-HHmm}{LegacyExtension}");
        var partial = file + ".tmp";

        try
        {
            using (var process = PgTools.Start(_paths.PgDump, new[] { "-Fc", "-f", partial }, _tenant.ConnectionString, false, true))
            {
                await WaitAsync(process, "pg_dump", ct);
                if (!File.Exists(partial))
                {
                    throw new BackupFailedException("pg_dump nüsxə faylını yaratmadı.");
                }

                File.Move(partial, file, overwrite: true);
            }
        }
        catch
        {
            TryDelete(partial);
            throw;
        }

        var size = new FileInfo(file).Length;
        _logger.LogInformation(
            "Şifrəsiz ehtiyat nüsxə çıxarıldı (nüsxə parolu təyin olunmayıb): {File} ({Size} bayt).",
            file, size);

        DeleteOldLegacyBackups(directory, _paths.LegacyKeepDays, file);

        return new BackupRecord(startedAt, file, size, null, Reason: reason);
    }

    private async Task WaitAsync(System.Diagnostics.Process process, string name, CancellationToken ct)
    {
        // Both pipes are drained so the child cannot stall on a full buffer; stdout is read only
        // to be discarded.
        var error = process.StandardError.ReadToEndAsync(CancellationToken.None);
        var output = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
        var timeout = TimeSpan.FromMinutes(_paths.TimeoutMinutes);

        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutSource.CancelAfter(timeout);

        try
        {
            await process.WaitForExitAsync(timeoutSource.Token);
        }
        catch (OperationCanceledException)
        {
            PgTools.Kill(process);
            // A cancellation by the caller is rethrown as-is; only the internal timeout becomes a
            // BackupFailedException.
            ct.ThrowIfCancellationRequested();
            throw new BackupFailedException($"{name} {timeout.TotalMinutes:0} dəqiqə ərzində bitmədi və dayandırıldı.");
        }

        var stderr = (await error).Trim();
        await output;

        if (process.ExitCode != 0)
        {
            throw new BackupFailedException($"{name} xəta ilə bitdi (kod {process.ExitCode}): {stderr}");
        }
        if (stderr.Length > 0)
        {
            _logger.LogWarning("{Name}: {Output}", name, stderr);
        }
    }

    private void DeleteOldLegacyBackups(string directory, int keepDays, string current)
    {
        // A keepDays value below 1 turns legacy cleanup off completely.
        if (keepDays < 1) return;

        // Age is judged by the file's last write time, not by the date in its name. Example: with
        // keepDays 7, a dump last written 8 days ago is deleted.
        var cutoff = DateTime.UtcNow - TimeSpan.FromDays(keepDays);
        foreach (var file in Directory.EnumerateFiles(directory, $"{LegacyPrefix}*{LegacyExtension}"))
        {
            if (BackupPaths.SamePath(file, current)) continue;
            try
            {
                if (File.GetLastWriteTimeUtc(file) >= cutoff) continue;
                File.Delete(file);
                _logger.LogInformation("Köhnə ehtiyat nüsxə silindi: {File}.", file);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning("Köhnə ehtiyat nüsxə silinmədi ({File}): {Error}", file, ex.Message);
            }
        }
    }

    // ---- Health ----------------------------------------------------------

    private List<BackupAlertDto> BuildAlerts(
        BackupRecord? last,
        BackupKeyRecord? record,
        IReadOnlyList<BackupFolderRecord> folders,
        DateTimeOffset now)
    {
        var alerts = new List<BackupAlertDto>();
        if (!_paths.Enabled) return alerts;

        if (record?.PasswordWrap is null)
        {
            alerts.Add(new BackupAlertDto("passwordNotSet"));
        }

        // When no backup has ever succeeded, the first failed attempt's time is used, so the alert
        // still fires after AlertAfter.
        var at = last?.AtUtc ?? last?.FirstAttemptAtUtc;
        if (at is { } completed && now - completed >= BackupFolderStore.AlertAfter)
        {
            alerts.Add(new BackupAlertDto("noRecentBackup", SinceUtc: last?.AtUtc));
        }

        // Folder alerts appear only once a password exists, since folder records apply to the
        // encrypted path.
        if (record?.PasswordWrap is not null)
        {
            foreach (var folder in folders)
            {
                if (folder.FailingSinceUtc is not { } failing) continue;
                if (now - failing < BackupFolderStore.AlertAfter) continue;
                alerts.Add(new BackupAlertDto("folderFailing", folder.Path, failing));
            }
        }

        return alerts;
    }

    private static BackupFolderDto ToDto(BackupFolderRecord folder, DateTimeOffset now)
    {
        bool exists = false;
        long? free = null;
        try
        {
            exists = Directory.Exists(folder.Path);
            if (exists)
            {
                // Off Windows the folder itself is measured: every path's root is "/", while the
                // folder may sit on another mount. UNC roots are skipped because DriveInfo cannot
                // measure them; free space then stays null.
                var root = OperatingSystem.IsWindows() ? Path.GetPathRoot(folder.Path) : folder.Path;
                if (!string.IsNullOrEmpty(root) && !root.StartsWith(@"\\", StringComparison.Ordinal))
                {
                    free = new DriveInfo(root).AvailableFreeSpace;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }

        // A folder counts as failing only after it has been failing for AlertAfter, matching the
        // alert rule in BuildAlerts.
        var failing = folder.FailingSinceUtc is { } since && now - since >= BackupFolderStore.AlertAfter;

        return new BackupFolderDto(
            folder.Path, folder.IsAuto, exists,
            folder.LastOkAtUtc, folder.LastErrorAtUtc, folder.LastError, folder.FailingSinceUtc,
            Alert: failing, FreeBytes: free);
    }

    // ---- Storage ---------------------------------------------------------

    public Task<BackupRecord?> ReadLastAsync(CancellationToken ct) =>
        _settings.GetAsync<BackupRecord>(SettingKey, ct);

    private Task WriteLastAsync(BackupRecord record, CancellationToken ct) =>
        _settings.SetAsync(SettingKey, record, ct);

    private void TryDelete(string? file)
    {
        try
        {
            if (file is not null && File.Exists(file)) File.Delete(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning("Fayl silinmədi ({File}): {Error}", file, ex.Message);
        }
    }

    private static string Truncate(string value) =>
        value.Length <= MaxErrorLength ? value : value[..MaxErrorLength];

    private sealed class Releaser(SemaphoreSlim gate) : IAsyncDisposable
    {
        private int _released;

        public ValueTask DisposeAsync()
        {
            // Releases the gate at most once, even if DisposeAsync is called several times; a
            // second Release would let two backups run at the same time.
            if (Interlocked.Exchange(ref _released, 1) == 0)
            {
                gate.Release();
            }
            return ValueTask.CompletedTask;
        }
    }
}
