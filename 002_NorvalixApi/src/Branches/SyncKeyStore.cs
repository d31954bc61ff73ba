using Norvalix.Api.Maintenance;
using Norvalix.Licensing.Backup;
using Norvalix.Licensing.Online;

namespace Norvalix.Api.Branches;

/// <summary>
/// The organisation key and the branch's join record. The key bytes live in a file beside the
/// backup key, protected the same way (DPAPI on Windows); "sync:org-key" holds only its metadata
/// and the copy wrapped under the backup master key, which travels with database backups.
/// </summary>
public sealed class SyncKeyStore(SettingsJson settings, BackupPaths paths, TimeProvider time)
{
    public const string OrgKeySettingKey = "sync:org-key";
    public const string JoinSettingKey = "sync:join";

    private static readonly byte[] Entropy = "norvalix-sync-org-key-v1"u8.ToArray();

    /// <summary>Serialises writes of the org key record, which saving and backups both touch.</summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    private string KeyFile => Path.Combine(paths.DataDirectory, "sync-org-key.bin");

    /// <summary>Stores a new org key, replacing any earlier one and its backup wrap.</summary>
    public async Task<OrgKeyInfo> SaveAsync(string orgId, byte[] orgKey, string source, CancellationToken ct)
    {
        var record = new OrgKeyRecord(orgId, SyncCrypto.OrgKeyId(orgKey), time.GetUtcNow(), source, BackupWrap: null);
        await _gate.WaitAsync(ct);
        try
        {
            // File before record, so the record never names a key the machine lacks.
            BackupKeyFile.Write(KeyFile, orgKey, paths.ProtectKeyWithDpapi, Entropy);
            await settings.SetAsync(OrgKeySettingKey, record, ct);
        }
        finally { _gate.Release(); }
        return new OrgKeyInfo(record.OrgId, record.KeyId, orgKey, record.CreatedAtUtc, record.Source);
    }

    /// <summary>The stored org key, or null when there is no record or no key file.</summary>
    /// <exception cref="System.Security.Cryptography.CryptographicException">The key file cannot be opened on this machine.</exception>
    public async Task<OrgKeyInfo?> LoadAsync(CancellationToken ct)
    {
        var record = await settings.GetAsync<OrgKeyRecord>(OrgKeySettingKey, ct);
        if (record == null) return null;
        var key = BackupKeyFile.Read(KeyFile, Entropy);
        return key == null ? null : new OrgKeyInfo(record.OrgId, record.KeyId, key, record.CreatedAtUtc, record.Source);
    }

    public Task<SyncJoinRecord?> GetJoinAsync(CancellationToken ct)
        => settings.GetAsync<SyncJoinRecord>(JoinSettingKey, ct);

    /// <summary>
    /// The stored join record while it still has its private key; otherwise a new key pair,
    /// saved at once so a crash after the relay saw the public key does not lose the private one.
    /// </summary>
    public async Task<SyncJoinRecord> GetOrCreateJoinKeysAsync(CancellationToken ct)
    {
        var existing = await GetJoinAsync(ct);
        if (existing?.PrivateKeyPem != null) return existing;

        var (privateKeyPem, publicKeyPem) = BackupCrypto.NewTransferKeyPair();
        var record = new SyncJoinRecord(privateKeyPem, publicKeyPem,
            SyncCrypto.PublicKeyFingerprint(publicKeyPem), time.GetUtcNow(), SyncJoinStates.None);
        await SetJoinAsync(record, ct);
        return record;
    }

    public Task SetJoinAsync(SyncJoinRecord record, CancellationToken ct)
        => settings.SetAsync(JoinSettingKey, record, ct);

    /// <summary>
    /// Wraps the org key under the backup master key (AES-GCM, no associated data) unless the
    /// record already holds a wrap under that master key. Does nothing without an org key.
    /// </summary>
    public async Task EnsureBackupWrapAsync(byte[] masterKey, CancellationToken ct)
    {
        var masterKeyId = BackupCrypto.KeyId(masterKey);
        await _gate.WaitAsync(ct);
        try
        {
            var record = await settings.GetAsync<OrgKeyRecord>(OrgKeySettingKey, ct);
            if (record == null || record.BackupWrap?.MasterKeyId == masterKeyId) return;
            var key = BackupKeyFile.Read(KeyFile, Entropy);
            if (key == null) return;

            var (nonce, data) = BackupCrypto.Seal(masterKey, key, []);
            var wrap = new OrgKeyBackupWrap(masterKeyId, Convert.ToBase64String(nonce), Convert.ToBase64String(data));
            await settings.SetAsync(OrgKeySettingKey, record with { BackupWrap = wrap }, ct);
        }
        finally { _gate.Release(); }
    }
}
