/*
 * Tracks wrong-password attempts per backup key in settings and holds unlocked master keys in
 * memory under session tokens. UnlockWithPasswordAsync checks the stored block and lock, tries the
 * header's password wrap, and then either opens a session or records one more failure and throws.
 * CreateSession sweeps expired sessions, GetSession refuses expired tokens, Remove wipes key
 * bytes, and ToDto turns the stored counter into what clients see.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Norvalix.Api.Business;
using Norvalix.Api.Contracts;
using Norvalix.Licensing.Backup;

namespace Norvalix.Api.Maintenance;

/// <summary>
/// Nüsxəni parolla açır və açılmış nüsxəni bərpa üçün qısa ömürlü token altında yaddaşda saxlayır.
/// Səhv parollar açar (KeyId) üzrə sayılır: hər 5 səhvdən sonra 15 dəqiqəlik kilid, 15 səhvdən sonra
/// parolla açmaq bağlanır və yalnız satıcı vasitəsilə bərpa qalır.
/// </summary>
public sealed class BackupUnlockService(SettingsJson settings, TimeProvider time)
{
    /// <summary>
    /// The counter is stored under this prefix plus the header's KeyId, so every file sealed with
    /// the same master key shares one count.
    /// </summary>
    public const string SettingPrefix = "backup:unlock:";
    /// <summary>
    /// Every fifth failure (5, 10, 15) sets a lock. The fifteenth also sets Blocked, and a blocked
    /// key refuses every later password attempt before the wrap is tried.
    /// </summary>
    public const int AttemptsPerLock = 5;
    public const int MaxFailures = 15;
    public static readonly TimeSpan LockDuration = TimeSpan.FromMinutes(15);
    public static readonly TimeSpan SessionLifetime = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Sessions live only in memory, so they are gone after a restart; ordinal comparison makes
    /// tokens match exactly.
    /// </summary>
    private readonly ConcurrentDictionary<string, UnlockedBackup> _sessions = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _gate = new(1, 1);

    public async Task<BackupLockDto> GetLockAsync(string keyId, CancellationToken ct) =>
        ToDto(await settings.GetAsync<BackupUnlockRecord>(SettingPrefix + keyId, ct));

    public async Task<UnlockedBackup> UnlockWithPasswordAsync(BackupFileEntry entry, string password, CancellationToken ct)
    {
        var key = SettingPrefix + entry.Header.KeyId;
        // Attempts on this server run one at a time, so parallel guesses cannot slip past the count.
        await _gate.WaitAsync(ct);
        try
        {
            var state = await settings.GetAsync<BackupUnlockRecord>(key, ct);
            var now = time.GetUtcNow();
            if (state?.Blocked == true)
                throw new BusinessException(403, "backup_unlock_blocked",
                    "Çox səhv parol daxil edilib: nüsxəni yalnız satıcı vasitəsilə açmaq olar");
            // A lock whose time has passed is ignored and the count carries on: after a lock at 5,
            // the next failure is number 6.
            if (state?.LockedUntilUtc is { } until && until > now)
                throw new BusinessException(429, "backup_unlock_locked", "Çox səhv parol: bir az sonra yenidən cəhd edin",
                    new Dictionary<string, object> { ["lockedUntilUtc"] = until });

            // A header with no password wrap, or a wrap this password does not open, counts as a
            // wrong password.
            if (entry.Header.PasswordWrap is { } wrap
                && BackupCrypto.TryUnwrapWithPassword(wrap, password, out var masterKey))
            {
                // The unwrapped key must also match the header's KeyId. A key that opens the wrap
                // but does not match is wiped and counted as a failure.
                if (BackupCrypto.KeyId(masterKey) == entry.Header.KeyId)
                {
                    await settings.SetAsync<BackupUnlockRecord>(key, null, ct);
                    return CreateSession(entry, masterKey, "password");
                }
                CryptographicOperations.ZeroMemory(masterKey);
            }

            // Example: with 4 stored failures this attempt is 5, and 5 % 5 == 0, so the key is
            // locked for 15 minutes but not blocked. At 15 both the lock and Blocked are set.
            var failures = (state?.Failures ?? 0) + 1;
            var record = new BackupUnlockRecord(
                failures,
                failures % AttemptsPerLock == 0 ? now + LockDuration : null,
                failures >= MaxFailures);
            await settings.SetAsync(key, record, ct);
            var dto = ToDto(record);
            var extra = new Dictionary<string, object> { ["attemptsLeft"] = dto.AttemptsLeft, ["blocked"] = dto.Blocked };
            if (dto.LockedUntilUtc is { } lockedUntil) extra["lockedUntilUtc"] = lockedUntil;
            throw BusinessException.BadRequest("backup_password_wrong", "Nüsxə parolu səhvdir", extra);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Opens a session with a key the caller has already checked; the key bytes now belong to the session.</summary>
    public Task<UnlockedBackup> UnlockWithKeyAsync(BackupFileEntry entry, byte[] masterKey, string via, CancellationToken ct) =>
        Task.FromResult(CreateSession(entry, masterKey, via));

    public UnlockedBackup GetSession(string token)
    {
        // Expiry is checked here too, because expired sessions are only swept when a new session
        // is created.
        if (_sessions.TryGetValue(token, out var session) && session.ExpiresAtUtc > time.GetUtcNow()) return session;
        throw BusinessException.BadRequest("backup_unlock_expired", "Nüsxənin açılma müddəti bitib: nüsxəni yenidən açın");
    }

    /// <summary>Forgets the session and wipes its key.</summary>
    public void Remove(string token)
    {
        if (_sessions.TryRemove(token, out var session)) CryptographicOperations.ZeroMemory(session.MasterKey);
    }

    private UnlockedBackup CreateSession(BackupFileEntry entry, byte[] masterKey, string via)
    {
        var now = time.GetUtcNow();
        // Expired sessions go through Remove, so their key bytes are wiped and not just dropped.
        foreach (var old in _sessions.Values.Where(s => s.ExpiresAtUtc <= now).ToList()) Remove(old.Token);

        var session = new UnlockedBackup(SecretHash.NewToken(), masterKey, entry.Path, entry.Header, via, now + SessionLifetime);
        _sessions[session.Token] = session;
        return session;
    }

    private BackupLockDto ToDto(BackupUnlockRecord? record)
    {
        if (record is null) return new BackupLockDto(0, AttemptsPerLock, null, false);
        // A lock time in the past is reported as null.
        var until = record.LockedUntilUtc > time.GetUtcNow() ? record.LockedUntilUtc : null;
        // Attempts left count down within the current group of five: 7 failures give 5 - 2 = 3.
        // Right after a lock the value is 5 again, and a blocked key shows 0.
        var left = record.Blocked ? 0 : AttemptsPerLock - record.Failures % AttemptsPerLock;
        return new BackupLockDto(record.Failures, left, until, record.Blocked);
    }
}
