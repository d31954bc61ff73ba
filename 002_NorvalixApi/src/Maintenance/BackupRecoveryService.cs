/*
 * Drives a key-recovery request for a backup whose local unlock is blocked, by asking the license
 * server for that backup's master key. StartAsync creates or reuses an ECDH transfer key pair and
 * sends the public half along with the backup header's wrapped key. It stores the request id,
 * status and private half as one record under SettingKey. CheckAsync polls the server with that
 * request id and keeps the stored status in step. Once the request is approved, it unwraps the
 * returned key with the stored private key and hands it to the unlock service. Only one record
 * exists at a time, so starting recovery for another backup replaces it.
 */
using System.Security.Cryptography;
using Norvalix.Api.Business;
using Norvalix.Api.Contracts;
using Norvalix.Api.Infrastructure;
using Norvalix.Api.Licensing;
using Norvalix.Licensing.Backup;
using Norvalix.Licensing.Online;

namespace Norvalix.Api.Maintenance;

/// <summary>DaldaBex-a baş müştəri kimi gedən nüsxə açar istəyi.
/// Sorğu xaricdəki DaldaBex-da saxlanır; bu sinif onun cavabını əldə edir.</summary>
public sealed class BackupRecoveryService
{
    /// <summary>Yaddaşdakı akış üçün açar. Gözləyən sorğunun şəxsi açarı burada oturur.</summary>
    public const string SettingKey = "backup:recovery";

    private readonly SettingsJson settings;
    private readonly LicenseServerClient server;
    private readonly LicenseService licenses;
    private readonly BackupUnlockService unlock;
    private readonly ILogger<BackupRecoveryService> logger;

    public BackupRecoveryService(
        SettingsJson settings,
        LicenseServerClient server,
        LicenseService licenses,
        BackupUnlockService unlock,
        ILogger<BackupRecoveryService> logger)
    {
        this.settings = settings;
        this.server = server;
        this.licenses = licenses;
        this.unlock = unlock;
        this.logger = logger;
    }

    /// <summary>
    /// Reports none both when no record is stored and when the stored record belongs to a different
    /// backup, since the single slot may hold another backup's request.
    /// </summary>
    public async Task<RecoveryStateDto> GetStateAsync(BackupFileEntry entry, CancellationToken ct)
    {
        var current = await this.settings.GetAsync<BackupRecoveryRecord>(SettingKey, ct);
        return current is null || current.BackupId != entry.Header.BackupId
            ? new RecoveryStateDto(Status: "none")
            : new RecoveryStateDto(current.Status, current.RequestId, current.RequestedAtUtc);
    }

    public async Task<RecoveryStateDto> StartAsync(BackupFileEntry entry, string? language, CancellationToken ct)
    {
        // Recovery is only offered while the unlock service reports the backup's key id as
        // blocked; otherwise the call fails before anything is sent or stored.
        var unlockState = await this.unlock.GetLockAsync(entry.Header.KeyId, ct);
        if (!unlockState.Blocked)
        {
            throw BackupErrors.NotBlocked();
        }

        var existing = await this.settings.GetAsync<BackupRecoveryRecord>(SettingKey, ct);
        string transferPublicPem;
        string transferPrivatePem;
        // A rejected or expired earlier request, or one for another backup, falls through to a
        // fresh key pair.
        if (existing is not null
            && existing.BackupId == entry.Header.BackupId
            && existing.Status is "pending" or "approved")
        {
            // Eyni sorğu təkrar göndərilir — açarı dəyişmirik, yoxsa əvvəlki sətirə cavab
            // çatmaz.
            transferPrivatePem = existing.PrivateKeyPem;
            // Only the private half is stored, so the public half is rebuilt from it and the
            // server receives the same public key as before.
            using var fromStored = ECDiffieHellman.Create();
            fromStored.ImportFromPem(transferPrivatePem);
            transferPublicPem = fromStored.ExportSubjectPublicKeyInfoPem();
        }
        else
        {
            (transferPrivatePem, transferPublicPem) = BackupCrypto.NewTransferKeyPair();
        }

        var header = entry.Header;
        // CheckAsync later unwraps the server's returned key with the private half of this pair,
        // so the public key sent here must match the private key stored below.
        var response = await this.server.RequestBackupRecoveryAsync(new BackupRecoveryRequest(
            MachineId: this.licenses.MachineId,
            BackupId: header.BackupId,
            KeyId: header.KeyId,
            BackupCreatedAtUtc: header.CreatedAtUtc,
            VendorWrap: header.VendorWrap,
            RequesterPublicKeyPem: transferPublicPem,
            MachineName: Environment.MachineName,
            CompanyName: header.CompanyName,
            LicenseKey: this.licenses.Key,
            AppVersion: AppInfo.Version,
            Language: Languages.Resolve(language)), ct);

        // The record is written only after the server answers, so a failed request leaves any
        // earlier record unchanged; the private key is kept in this record for CheckAsync.
        var stored = new BackupRecoveryRecord(
            response.RequestId,
            header.KeyId,
            header.BackupId,
            transferPrivatePem,
            StatusName(response.Status),
            response.RequestedAtUtc);
        await this.settings.SetAsync(SettingKey, stored, ct);

        this.logger.LogWarning(
            "Nüsxənin bərpa sorğusu DaldaBex-a göndərildi: {RequestId} (nüsxə {BackupId}).",
            response.RequestId, header.BackupId);
        return new RecoveryStateDto(stored.Status, stored.RequestId, stored.RequestedAtUtc);
    }

    /// <summary>Serverdən sorğunun vəziyyətini soruşur; təsdiqlənibsə, gələn açarla nüsxəni açır.</summary>
    public async Task<RecoveryStateDto> CheckAsync(BackupFileEntry entry, CancellationToken ct)
    {
        var current = await this.settings.GetAsync<BackupRecoveryRecord>(SettingKey, ct);
        if (current is null || current.BackupId != entry.Header.BackupId)
        {
            return new RecoveryStateDto(Status: "none");
        }

        BackupRecoveryResponse response;
        try
        {
            response = await this.server.BackupRecoveryStatusAsync(
                new BackupRecoveryStatusRequest(current.RequestId, this.licenses.MachineId), ct);
        }
        catch (BusinessException ex) when (ex.Code == "backup_recovery_not_found")
        {
            // Server sorğunu tapmır (silinib, ya da server dəyişilib). İtmiş qeyd həmin
            // nüsxəni sonsuz bloklayırdı; qeydi atıb xətanı ötürürük.
            await this.settings.SetAsync<BackupRecoveryRecord>(SettingKey, null, ct);
            throw;
        }

        var status = StatusName(response.Status);
        // The stored status is rewritten only when it changed, for example pending to approved, so
        // repeated polls of a pending request cause no writes.
        if (status != current.Status)
        {
            current = current with { Status = status };
            await this.settings.SetAsync(SettingKey, current, ct);
        }

        // Pending, rejected and expired all return here with the current status, and the record is
        // kept.
        if (response.Status != BackupRecoveryStatus.Approved)
        {
            return new RecoveryStateDto(status, current.RequestId, current.RequestedAtUtc);
        }

        // An approved response without a wrapped key is treated as a server error.
        if (response.MasterKeyForRequester is null)
        {
            throw LicenseErrors.ServerError();
        }

        byte[] masterKey;
        try
        {
            // The wrapped key is opened with the stored private key and a fixed context label; any
            // CryptographicException is logged and reported as a key-mismatch error.
            masterKey = BackupCrypto.UnwrapWithPrivateKey(
                response.MasterKeyForRequester, current.PrivateKeyPem, "daldabex-backup-transfer-v1");
        }
        catch (CryptographicException ex)
        {
            this.logger.LogWarning("Serverdən gələn açar açılmadı: {Error}", ex.Message);
            throw BackupErrors.RecoveryKeyMismatchError();
        }

        // Serverin qaytardığı açar məhz bu nüsxənin açarı olmalıdır.
        if (BackupCrypto.KeyId(masterKey) != entry.Header.KeyId)
        {
            // The unwrapped key is wiped before throwing, so a wrong key does not stay in memory.
            CryptographicOperations.ZeroMemory(masterKey);
            throw BackupErrors.RecoveryKeyMismatchError();
        }

        // The matching key unlocks the backup with the via label vendor, and the resulting session
        // token is returned for use as the unlock token of a restore.
        var session = await this.unlock.UnlockWithKeyAsync(entry, masterKey, "vendor", ct);
        return new RecoveryStateDto(status, current.RequestId, current.RequestedAtUtc, session.Token);
    }

    /// <summary>
    /// Storing null removes the record, after which GetStateAsync and CheckAsync report none for
    /// any backup.
    /// </summary>
    public Task ClearAsync(CancellationToken ct)
        => this.settings.SetAsync<BackupRecoveryRecord>(SettingKey, null, ct);

    /// <summary>
    /// Unknown enum values map to pending, so an unrecognised server status keeps the request
    /// looking open rather than failing.
    /// </summary>
    private static string StatusName(BackupRecoveryStatus status) => status switch
    {
        BackupRecoveryStatus.Pending => "pending",
        BackupRecoveryStatus.Approved => "approved",
        BackupRecoveryStatus.Rejected => "rejected",
        BackupRecoveryStatus.Expired => "expired",
        _ => "pending",
    };
}
