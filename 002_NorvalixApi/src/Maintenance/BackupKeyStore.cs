using System.Security.Cryptography;

using Npgsql;

using Norvalix.Licensing.Backup;

namespace Norvalix.Api.Maintenance;

/// <summary>
/// The master key is stored wrapped twice: under a password for whoever reads the settings UI,
/// and under the vendor key so a lost or expired password never costs the vendor their access.
/// </summary>
/// <param name="PasswordWrap">
/// <c>null</c> until somebody sets a password. Nothing is encrypted with the master key before
/// then, so this being missing is not a broken installation, it is one that has not been armed.
/// </param>
public sealed record BackupKeyRecord(
    string KeyId,
    PasswordWrap? PasswordWrap,
    KeyWrap VendorWrap,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? PasswordSetAtUtc);

/// <summary>
/// The unwrapped key, held only while there is a job to run.
/// </summary>
/// <remarks>
/// The bytes are shared, not copied: everything that needs the master key gets this same
/// array and is its last user, because nobody holds it after the job that asked.
/// </remarks>
public sealed record ActiveBackupKeys(byte[] MasterKey, BackupKeyRecord Record);

/// <summary>
/// Where the backup keys live, and how the in-process copy stays correct across a rotation.
/// </summary>
public sealed class BackupKeyStore(
    SettingsJson settings,
    BackupPaths paths,
    TimeProvider time,
    ILogger<BackupKeyStore> logger)
{
    public const string SettingKey = "backup:keys";

    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Lock _lock = new();
    /// <summary>
    /// _loaded separates "not read yet" from "read and found null", since null is a valid record
    /// meaning backups are not armed.
    /// </summary>
    private BackupKeyRecord? _cached;
    private bool _loaded;

    /// <summary>
    /// Backups are on but no password has been set, so there is nothing to encrypt with.
    /// <c>false</c> when encryption is off on purpose.
    /// </summary>
    public bool PasswordMissing =>
        paths.Enabled && Cached()?.PasswordWrap is null;

    public async Task<BackupKeyRecord?> GetRecordAsync(CancellationToken ct)
    {
        var record = await settings.GetAsync<BackupKeyRecord>(SettingKey, ct);
        SetCache(record);
        return record;
    }

    /// <summary>The key, when one has been armed.</summary>
    /// <exception cref="CryptographicException">
    /// A key is armed but its file is missing or belongs to another machine. Only the password
    /// settings flow re-derives it, so that is where this points.
    /// </exception>
    public async Task<ActiveBackupKeys?> GetActiveAsync(CancellationToken ct)
    {
        var record = await GetRecordAsync(ct);
        if (record?.PasswordWrap is null)
        {
            return null;
        }

        var masterKey = BackupKeyFile.Read(paths.KeyFile);
        if (masterKey is null)
        {
            throw new CryptographicException(
                "Əsas açarın faylı tapılmadı: " + paths.KeyFile + ". Ayarlarda nüsxə parolunu yenidən daxil edin.");
        }

        // The key id ties the file to this database's record, so a key file copied from another
        // installation is refused rather than used to encrypt.
        if (BackupCrypto.KeyId(masterKey) != record.KeyId)
        {
            throw new CryptographicException(
                "Əsas açarın faylı bu quraşdırmanın açarı deyil. Ayarlarda nüsxə parolunu yenidən daxil edin.");
        }

        return new ActiveBackupKeys(masterKey, record);
    }

    /// <summary>
    /// Whether the password opens the stored key.
    /// </summary>
    public async Task<bool> VerifyPasswordAsync(string password, CancellationToken ct)
    {
        var record = await GetRecordAsync(ct);
        if (record?.PasswordWrap is null
            || !BackupCrypto.TryUnwrapWithPassword(record.PasswordWrap, password, out var masterKey))
        {
            return false;
        }

        // Only the outcome is needed here, so the unwrapped key is wiped before returning.
        CryptographicOperations.ZeroMemory(masterKey);
        return true;
    }

    /// <summary>
    /// Sets the password, arming backups if they were not already armed.
    /// </summary>
    /// <remarks>
    /// Arming is not a separate call because there is no state in between: a database with
    /// backups switched on and nothing encrypted with the key is exactly what <see cref="PasswordMissing"/>
    /// reports, and the UI offers this as the answer to it.
    /// <para>
    /// The existing master key is adopted whenever one is found, on disk or in the database, so a
    /// password set after the server has already encrypted backups does not orphan them. Setting
    /// it also repairs a key file that has gone missing, which is how a machine that could no
    /// longer open its key gets one it can.
    /// </para>
    /// </remarks>
    public async Task<BackupKeyRecord> SetPasswordAsync(string newPassword, string? currentPassword, CancellationToken ct)
    {
        if (!BackupCrypto.IsAcceptablePassword(newPassword))
        {
            throw BackupErrors.Weak();
        }

        // Serialises password changes and adoption in this process so two callers cannot each
        // write a different key file and record.
        await _gate.WaitAsync(ct);
        try
        {
            var existing = await GetRecordAsync(ct);
            var now = time.GetUtcNow();
            var masterKey = ReadKeyFileOrNull();

            // The file is trusted only when it holds the key the record names; otherwise the key
            // has to come from the password wrap or be replaced.
            if (existing is not null && (masterKey is null || BackupCrypto.KeyId(masterKey) != existing.KeyId))
            {
                if (existing.PasswordWrap is not null)
                {
                    // With a password already set, the key can only be recovered from the database
                    // with the current password; without it the call fails instead of minting a
                    // new key that would orphan existing backups.
                    if (currentPassword is null
                        || !BackupCrypto.TryUnwrapWithPassword(existing.PasswordWrap, currentPassword, out var previous))
                    {
                        throw BackupErrors.KeyMissingError();
                    }

                    masterKey = previous;
                    logger.LogWarning(
                        "Əsas açarın faylı bazadakı parolla bağlanmış formadan bərpa olundu: {File}",
                        paths.KeyFile);
                }
                else
                {
                    // A record with no password wrap has encrypted nothing, so its key is
                    // discarded and a fresh one generated.
                    masterKey = null;
                    existing = null;
                }
            }

            // When the file holds a key but there is no record, that key is kept, yet it still
            // counts as generated because the record is new.
            var generated = masterKey is null || existing is null;
            masterKey ??= BackupCrypto.NewMasterKey();
            var keyId = BackupCrypto.KeyId(masterKey);
            // The vendor wrap is reused only when the key is unchanged, so the vendor's copy
            // always opens the same key as the password wrap.
            var vendorWrap = existing?.KeyId == keyId
                ? existing.VendorWrap
                : BackupCrypto.WrapForPublicKey(masterKey, paths.RecoveryPublicKeyPem, "daldabex-backup-vendor-v1");

            var record = new BackupKeyRecord(
                keyId,
                BackupCrypto.WrapWithPassword(masterKey, newPassword, paths.PasswordIterations),
                vendorWrap,
                existing?.KeyId == keyId ? existing.CreatedAtUtc : now,
                now);

            // The file is written before the record, and the record is what switches backups
            // over: there is no moment when armed backups exist without a key to open them.
            BackupKeyFile.Write(paths.KeyFile, masterKey, paths.ProtectKeyWithDpapi);
            await settings.SetAsync(SettingKey, record, ct);

            SetCache(record);
            if (generated)
            {
                logger.LogInformation("Ehtiyat nüsxələrin yeni əsas açarı yaradıldı ({KeyId}).", keyId);
            }

            // The record is saved before the key is wiped; an exception earlier leaves the key
            // unwiped but nothing half-written.
            CryptographicOperations.ZeroMemory(masterKey);
            return record;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Installs a key supplied by the vendor tooling, for a database that has none of its own.
    /// </summary>
    /// <remarks>
    /// This is how a migrated, restored or lost server gets backups working again without the
    /// customer's password: the vendor decrypts the account on their side and hands the key over,
    /// and <paramref name="newPassword"/> is the only thing that reaches the database.
    /// </remarks>
    public async Task<BackupKeyRecord> AdoptAsync(byte[] masterKey, string newPassword, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var now = time.GetUtcNow();
            // The caller's key is taken as given: no password check and no length check here,
            // though writing the file below throws unless it is 32 bytes.
            var record = new BackupKeyRecord(
                BackupCrypto.KeyId(masterKey),
                BackupCrypto.WrapWithPassword(masterKey, newPassword, paths.PasswordIterations),
                BackupCrypto.WrapForPublicKey(masterKey, paths.RecoveryPublicKeyPem, "daldabex-backup-vendor-v1"),
                now,
                now);

            // File before record, as in SetPasswordAsync, so the record never names a key the
            // machine lacks.
            BackupKeyFile.Write(paths.KeyFile, masterKey, paths.ProtectKeyWithDpapi);
            await settings.SetAsync(SettingKey, record, ct);

            SetCache(record);
            return record;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Storage and the other nodes may have changed the record, so the next read goes back to
    /// them instead of trusting what was read while this node was busy with another job.
    /// </summary>
    public void Invalidate()
    {
        lock (_lock)
        {
            _loaded = false;
            _cached = null;
        }
    }

    /// <summary>
    /// The key the file holds, or <c>null</c> when it holds none this machine can open. A missing
    /// or unreadable file is left for the next read to report properly, once there is a job that
    /// needs it; it is logged rather than thrown because the caller is about to replace it.
    /// </summary>
    private byte[]? ReadKeyFileOrNull()
    {
        try
        {
            return BackupKeyFile.Read(paths.KeyFile);
        }
        catch (CryptographicException ex)
        {
            logger.LogWarning("Əsas açarın faylı oxunmadı ({File}): {Error}", paths.KeyFile, ex.Message);
            return null;
        }
    }

    private BackupKeyRecord? Cached()
    {
        lock (_lock)
        {
            // Only the check is under the lock; a synchronous settings read happens outside it,
            // and a record cached meanwhile by another thread wins over the one read here.
            if (_loaded)
            {
                return _cached;
            }
        }

        try
        {
            var record = settings.Get<BackupKeyRecord>(SettingKey);
            lock (_lock)
            {
                if (!_loaded) SetCache(record);
                return _cached;
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or NpgsqlException)
        {
            // Unreadable settings must not take the settings page down with them: it is the
            // only place that can fix this.
            logger.LogWarning(ex, "Ehtiyat nüsxənin açar ayarı oxunmadı.");
            return null;
        }
    }

    private void SetCache(BackupKeyRecord? record)
    {
        lock (_lock)
        {
            _cached = record;
            _loaded = true;
        }
    }
}
