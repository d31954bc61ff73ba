/*
 * Restores the tenant database from an unlocked backup session and then asks for a process
 * restart. RestoreAsync validates the request and takes the in-progress flag with a
 * compare-and-swap. It then pauses the backup service and may take a pre-restore backup. Next it
 * runs pg_restore into a fresh public schema, applies migrations and seed data, and hands the key
 * store the restored master key under the new password. Last, it deletes stale settings.
 * RestoreGateMiddleware reads the flag. The flag stays set after success, so API requests get 503
 * until the process exits; only failures reset it.
 */
using System.Data.Common;
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using Norvalix.Api.Auditing;
using Norvalix.Api.Contracts;
using Norvalix.Api.Data;
using Norvalix.Api.Tenancy;
using Norvalix.Core.Entities;
using Norvalix.Licensing.Backup;

namespace Norvalix.Api.Maintenance;

/// <summary>Nüsxədən bərpa. Tək axın;
/// <see cref="InProgress"/>-də <see cref="RestoreGateMiddleware"/> həmin anda gələn sorğuları
/// proqram yenidən başlayana qədər 503 verir.</summary>
public sealed class BackupRestoreService
{
    /// <summary>
    /// Holds the previous public schema while pg_restore runs. It is dropped on success and renamed
    /// back on failure, and any leftover copy is dropped at the start of the next restore.
    /// </summary>
    private const string AsideSchema = "daldabex_restore_previous";

    private readonly IServiceScopeFactory scopes;
    private readonly ITenantContext tenant;
    private readonly BackupPaths paths;
    private readonly BackupService backups;
    private readonly BackupKeyStore keys;
    private readonly BackupUnlockService unlock;
    private readonly IAppRestarter restarter;
    private readonly ILogger<BackupRestoreService> logger;

    /// <summary>
    /// 0 when idle, 1 while a restore runs; changed only through Interlocked and read with
    /// Volatile.Read, so request threads see the current value.
    /// </summary>
    private int _inProgress;

    public BackupRestoreService(
        IServiceScopeFactory scopes,
        ITenantContext tenant,
        BackupPaths paths,
        BackupService backups,
        BackupKeyStore keys,
        BackupUnlockService unlock,
        IAppRestarter restarter,
        ILogger<BackupRestoreService> logger)
    {
        this.scopes = scopes;
        this.tenant = tenant;
        this.paths = paths;
        this.backups = backups;
        this.keys = keys;
        this.unlock = unlock;
        this.restarter = restarter;
        this.logger = logger;
    }

    public bool InProgress => Volatile.Read(ref this._inProgress) == 1;

    /// <summary>Yalnız testlər üçün: proqram yenidən başlamadığından bərpa bayrağını sıfırlayır.</summary>
    public void ResumeAfterRestartForTests() => Interlocked.Exchange(ref this._inProgress, 0);

    /// <summary>Nüsxənin sxem versiyası proqramın tanıdığı miqrasiyalardan biridirsə, nüsxə
    /// bərpa edilə bilər. Daha yeni proqramın nüsxəsi isə bərpa edilmir — miqrasiyalar
    /// geri getmir.</summary>
    public async Task<bool> IsCompatibleAsync(BackupHeader header, CancellationToken ct)
    {
        // A header without a schema version passes. Otherwise the version must appear, by ordinal
        // comparison, among all migrations compiled into this build, applied or not, so a backup
        // whose last migration this build does not know is refused.
        if (string.IsNullOrEmpty(header.SchemaVersion))
        {
            return true;
        }

        using var scope = this.scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<NorvalixDbContext>();
        var compiled = db.Database.GetMigrations();
        return compiled.Contains(header.SchemaVersion, StringComparer.Ordinal);
    }

    public async Task<RestoreRunResponse> RestoreAsync(
        string unlockToken, string newPassword, bool preRestoreBackup, string? actor, CancellationToken ct)
    {
        // Every check that can fail runs before the flag is taken, so a rejected request never
        // closes the gate.
        if (!this.paths.RestoreAvailable)
        {
            throw BackupErrors.Unavailable();
        }

        // Yeni şifrə kifayət qədər güclü olmalıdır.
        if (!BackupCrypto.IsAcceptablePassword(newPassword))
        {
            throw BackupErrors.Weak();
        }

        var session = this.unlock.GetSession(unlockToken);
        if (!await this.IsCompatibleAsync(session.Header, ct))
        {
            throw BackupErrors.Newer(session.Header.AppVersion);
        }

        // CompareExchange sets the flag to 1 only if it is 0; a second concurrent call sees 1 and
        // fails with InProgress instead of starting another restore.
        if (Interlocked.CompareExchange(ref this._inProgress, 1, 0) != 0)
        {
            throw BackupErrors.InProgress();
        }

        var success = false;
        try
        {
            // The backup service stays paused for the whole restore, and the pre-restore copy goes
            // through the paused path; if that copy fails, the restore stops before the database
            // is touched.
            await using (await this.backups.PauseAsync(ct))
            {
                if (preRestoreBackup && this.paths.Enabled)
                {
                    // Bərpadan əvvəl cari bazanın qoruyucu nüsxəsi çıxarılır.
                    var (ok, record) = await this.backups.CreateWhilePausedAsync(BackupReason.PreRestore, ct);
                    if (!ok)
                    {
                        throw BackupErrors.PreRestore(record.Error);
                    }
                }

                await this.RunPgRestoreAsync(session, ct);
                // Migrations run after pg_restore because a compatible backup may carry an older
                // schema version; seeding happens in the same step.
                await this.MigrateAsync(ct);

                // Invalidate runs before AdoptAsync, so the key store is reset before it takes the
                // restored backup's master key under the new password.
                this.keys.Invalidate();
                await this.keys.AdoptAsync(session.MasterKey, newPassword, ct);

                await this.AfterRestoreAsync(session, actor, ct);
            }

            // success is set only after every step inside the pause scope finished; the finally
            // block then leaves the flag at 1 so the gate keeps rejecting requests until the
            // restart.
            success = true;
            this.logger.LogWarning(
                "Nüsxədən bərpa edildi: {BackupId} ({CreatedAt:O}, {Via}).",
                session.Header.BackupId, session.Header.CreatedAtUtc, session.Via);
            this.unlock.Remove(unlockToken);
            // The unlock session is removed and a restart requested before the response is
            // returned with Restarting set to true.
            this.restarter.Restart("nüsxədən bərpa");
            return new RestoreRunResponse(session.Header.BackupId, session.Header.CreatedAtUtc, Restarting: true);
        }
        finally
        {
            if (!success)
            {
                Interlocked.Exchange(ref this._inProgress, 0);
            }
        }
    }

    /// <summary>Cari public sxem kənara köçürülür, boş public sxemə dump yazılır; pg_restore
    /// uğursuz olsa, əvvəlki sxem geri qaytarılır.</summary>
    private async Task RunPgRestoreAsync(UnlockedBackup session, CancellationToken ct)
    {
        // Pools are cleared first so this process's own idle connections to the database are
        // closed before the schema is renamed.
        NpgsqlConnection.ClearAllPools();
        await using var connection = new NpgsqlConnection(this.tenant.ConnectionString);
        await connection.OpenAsync(ct);

        // Bu bazaya qoşulan digər bağlantılar bağlanır ki, sxem dəyişiklikləri gözləməsin.
        await Execute(connection,
            "SELECT pg_terminate_backend(pid) FROM pg_stat_activity "
            + "WHERE datname = current_database() AND pid <> pg_backend_pid() "
            + "AND usename = current_user",
            ct);
        // An aside schema left by an earlier run is dropped, then the current public schema is
        // renamed aside and an empty public schema created for pg_restore.
        await Execute(connection, $"DROP SCHEMA IF EXISTS {AsideSchema} CASCADE", ct);
        await Execute(connection, $"ALTER SCHEMA public RENAME TO {AsideSchema}", ct);
        await Execute(connection, "CREATE SCHEMA public", ct);

        try
        {
            await this.PipeIntoPgRestoreAsync(session, ct);
        }
        catch
        {
            // Uğursuzluqda yeni sxem atılır, əvvəlki sxem geri qaytarılır.
            try
            {
                // Rollback uses CancellationToken.None so it still runs when the restore failed
                // through cancellation; the failed public schema is dropped before the old one
                // takes its name back.
                await Execute(connection, "DROP SCHEMA public CASCADE", CancellationToken.None);
                await Execute(connection, $"ALTER SCHEMA {AsideSchema} RENAME TO public", CancellationToken.None);
            }
            catch (Exception rollback)
            {
                this.logger.LogCritical(rollback,
                    "Bərpa alınmadı və əvvəlki sxem geri qaytarılmadı: məlumatlar {Schema} sxemindədir.",
                    AsideSchema);
            }

            // The original exception is rethrown whether or not the rollback succeeded.
            throw;
        }

        // The old data is dropped only after pg_restore succeeded; from here on, a later failure
        // in RestoreAsync cannot fall back to the old schema.
        await Execute(connection, $"DROP SCHEMA {AsideSchema} CASCADE", ct);

        // Köhnə bağlantılar hovuzda qalmasın.
        NpgsqlConnection.ClearAllPools();
    }

    private async Task PipeIntoPgRestoreAsync(UnlockedBackup session, CancellationToken ct)
    {
        // With --single-transaction and --exit-on-error, pg_restore applies the dump in one
        // transaction and stops at the first error, so a failed run commits nothing; ownership and
        // privilege statements are skipped.
        using var process = PgTools.Start(this.paths.PgRestore,
            ["--clean", "--if-exists", "--no-owner", "--no-privileges", "--single-transaction", "--exit-on-error"],
            this.tenant.ConnectionString,
            redirectInput: true, redirectOutput: true);
        // Both output streams are drained from the start, with CancellationToken.None, so
        // pg_restore cannot stall on a full pipe while stdin is still being written.
        var stderr = process.StandardError.ReadToEndAsync(CancellationToken.None);
        var stdout = process.StandardOutput.ReadToEndAsync(CancellationToken.None);

        // pg_restore vaxtında bitməsə, proses dayandırılır.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The limit covers decryption and process exit together; for example, TimeoutMinutes of 10
        // allows ten minutes. Caller cancellation also trips this linked token.
        timeout.CancelAfter(TimeSpan.FromMinutes(this.paths.TimeoutMinutes));

        Exception? decryptError = null;
        try
        {
            await using var input = new FileStream(
                session.Path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.Asynchronous);
            var stdin = process.StandardInput.BaseStream;
            try
            {
                // Deşifrə xətasında da stdin bağlanmalıdır ki, pg_restore girişin sonunu
                // görüb çıxsın.
                await BackupFile.DecryptAsync(input, stdin, session.MasterKey, timeout.Token);
            }
            catch (Exception e) when (e is BackupFormatException or IOException or CryptographicException)
            {
                // Decryption failures are only recorded here so that stdin is still closed and the
                // exit awaited; they are reported after the output has been read.
                decryptError = e;
            }
            finally
            {
                try
                {
                    // An IOException from closing stdin is ignored, as pg_restore may already have
                    // exited.
                    stdin.Close();
                }
                catch (IOException)
                {
                }
            }

            await process.WaitForExitAsync(timeout.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Cancellation while the caller's token is still live comes from the timeout, so
            // pg_restore is killed and a timeout error is reported.
            PgTools.Kill(process);
            throw BackupErrors.RestoreTimeout();
        }
        catch
        {
            // Any other failure, including caller cancellation, kills the process and rethrows.
            PgTools.Kill(process);
            throw;
        }

        var error = (await stderr).Trim();
        await stdout;

        // A decryption error takes precedence over the exit code: a format error means a corrupted
        // backup, while IO and crypto errors become a general restore failure.
        if (decryptError is not null)
        {
            this.logger.LogError(decryptError, "Nüsxə açılarkən xəta: {Error}", decryptError.Message);
            throw decryptError is BackupFormatException ? BackupErrors.Corrupted() : BackupErrors.RestoreFailedError();
        }

        if (process.ExitCode != 0)
        {
            this.logger.LogError("pg_restore xəta ilə bitdi (kod {Code}): {Error}", process.ExitCode, error);
            throw BackupErrors.RestoreFailedError();
        }

        // With exit code 0, any stderr text is only logged as a warning.
        if (error.Length > 0)
        {
            this.logger.LogWarning("pg_restore: {Output}", error);
        }
    }

    /// <summary>
    /// Runs in its own scope so a new DbContext is used after pg_restore; pending migrations are
    /// applied first, then seed data.
    /// </summary>
    private async Task MigrateAsync(CancellationToken ct)
    {
        using var scope = this.scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<NorvalixDbContext>();
        await db.Database.MigrateAsync(ct);
        await DbSeeder.SeedAsync(db, ct);
    }

    private async Task AfterRestoreAsync(UnlockedBackup session, string? actor, CancellationToken ct)
    {
        using var scope = this.scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<NorvalixDbContext>();

        // Bərpadan əvvəlki açma, bərpa və son nüsxə qeydləri artıq keçərsizdir.
        await db.Settings.Where(s => s.Key == BackupRecoveryService.SettingKey
            || s.Key == BackupService.SettingKey
            || s.Key.StartsWith(BackupUnlockService.SettingPrefix))
            .ExecuteDeleteAsync(ct);

        // ExecuteDeleteAsync has already run its DELETE at once, outside change tracking; the
        // audit entry is added afterwards and SaveChangesAsync is called last.
        var audit = scope.ServiceProvider.GetRequiredService<AuditLogger>();
        audit.Add(AuditActions.BackupRestored, null, actor, "Backup", session.Header.BackupId,
            new { CreatedAt = session.Header.CreatedAtUtc, Via = session.Via, session.Header.AppVersion });

        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Runs one statement as its own command on the given connection with no surrounding
    /// transaction, so each drop or rename takes effect as soon as it completes.
    /// </summary>
    private static async Task Execute(NpgsqlConnection connection, string sql, CancellationToken ct)
    {
        await using var command = new NpgsqlCommand(sql, connection);
        await command.ExecuteNonQueryAsync(ct);
    }
}
