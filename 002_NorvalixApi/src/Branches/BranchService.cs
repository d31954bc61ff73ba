/*
 * Manages this installation's place in a company's branch network through a sync relay: it fetches
 * and caches its own identity, creates the company-wide key at the head office, and runs branch
 * join requests through approval. Identity calls go through RefreshMeAsync, which writes into
 * SyncIdentity. Keys and the join record live in SyncKeyStore. On a branch, JoinAsync sends a
 * request; CheckJoinAsync later polls for it and, once approved, unwraps the org key with the
 * branch's private key. The head office wraps that key for the requester in ApproveAsync. Every
 * public operation ends with BuildStatusAsync, which merges the cached identity, key and join
 * record with database sync counters into one panel view.
 */
using Microsoft.EntityFrameworkCore;
using Norvalix.Api.Auditing;
using Norvalix.Api.Business;
using Norvalix.Api.Contracts;
using Norvalix.Api.Data;
using Norvalix.Api.Infrastructure;
using Norvalix.Api.Licensing;
using Norvalix.Api.Maintenance;
using Norvalix.Core.Entities;
using Norvalix.Licensing;
using Norvalix.Licensing.Backup;
using Norvalix.Licensing.Online;
using System.Security.Cryptography;

namespace Norvalix.Api.Branches;

/// <summary>
/// Filial sinxronlaşmasının biznes məntiqi: filial kimliyi, şirkətin açarı və qoşulma sorğularının axını.
///
/// Kimlik lisenziya açarı ilə müəyyən edilir (<see cref="LicenseService.Key"/>).
/// </summary>
public sealed class BranchService(
    SyncRelayClient relay,
    SyncIdentity identity,
    SyncKeyStore keys,
    LicenseService licenses,
    IServiceScopeFactory scopes,
    CatalogPublisher catalog,
    TimeProvider time,
    ILogger<BranchService> logger)
{
    /// <summary>
    /// Checked in order, so a relay that is not configured wins over a missing license key. Null
    /// means the relay can be used, and GetStatusAsync only refreshes in that case.
    /// </summary>
    public string? UnavailableReason =>
        !relay.IsConfigured ? "onlineDisabled"
        : licenses.Key == null ? "noKey"
        : null;

    /// <summary>
    /// Builds the credentials that are sent with relay calls. It throws the license error instead
    /// of sending a request without a key.
    /// </summary>
    public SyncAuthRequest Auth() => new(licenses.Key ?? throw LicenseErrors.NoKey(), licenses.MachineId);

    /// <summary>Mərkəzdən öz kimliyini alır və yaddaşa yazır. denied olarsa yazır və səbəblə atır.</summary>
    public async Task<SyncMeResponse> RefreshMeAsync(CancellationToken ct)
    {
        try
        {
            var me = await relay.MeAsync(Auth(), ct);
            await identity.SetMeAsync(me, time.GetUtcNow(), ct);
            return me;
        }
        catch (BusinessException ex) when (ex.Code == "sync_not_allowed")
        {
            // Falls back to "unknown" when Extra is null, when it has no "reason" entry, or when
            // that entry is not a string.
            var reason = ex.Extra?.TryGetValue("reason", out var r) == true ? r as string ?? "unknown" : "unknown";
            await identity.SetDeniedAsync(reason, time.GetUtcNow(), ct);
            // The denial is stored first so the status panel can show it, and then the same
            // exception goes up to the caller.
            throw;
        }
    }

    /// <summary>
    /// Panel üçün tam görünüş. <paramref name="refresh"/> true olanda yaddaşdakı cavab təzələnir.
    /// Təzələmə uğursuz olarsa köhnə yaddaş cavab verilir və səbəb <see cref="BranchStatusDto.RefreshError"/>-da göstərilir.
    /// </summary>
    public async Task<BranchStatusDto> GetStatusAsync(bool refresh, CancellationToken ct)
    {
        string? refreshError = null;
        // When the relay is unavailable nothing is contacted, and the view is built only from
        // cached data.
        if (UnavailableReason == null && refresh)
        {
            try
            {
                await RefreshMeAsync(ct);
                // Təsdiq gözləyir — son baxış statusu da təzələnir (təsdiq olanda filial qoşulur).
                if ((await keys.GetJoinAsync(ct))?.Status == SyncJoinStates.Pending) await CheckJoinAsync(ct);
            }
            catch (BusinessException ex)
            {
                // Only BusinessException is turned into a refresh error, and only its code is
                // kept. Other exceptions still propagate.
                refreshError = ex.Code;
            }
        }
        return await BuildStatusAsync(refreshError, ct);
    }

    /// <summary>
    /// Şirkətin bütün filialları üçün ortaq açarı yaradır. Yalnız baş ofisdə.
    /// </summary>
    public async Task<BranchStatusDto> CreateOrgKeyAsync(CancellationToken ct)
    {
        var me = await RefreshMeAsync(ct);
        // The head-office check uses freshly fetched identity, not the cached snapshot.
        if (!me.IsHeadOffice) throw BranchErrors.NotHeadOffice();

        var existing = identity.Key;
        // A key held for a different OrgId does not block creation, so a new key replaces it. The
        // OrgId match is case-insensitive.
        if (existing != null && string.Equals(existing.OrgId, me.OrgId, StringComparison.OrdinalIgnoreCase))
            throw BranchErrors.OrgKeyExists();

        var orgKey = SyncCrypto.NewOrgKey();
        // The "created" label is stored as the key's source and appears later in
        // BranchOrgKeyDto.Source.
        var info = await keys.SaveAsync(me.OrgId, orgKey, "created", ct);
        identity.SetKey(info);

        await AuditAsync(AuditActions.BranchOrgKeyCreated, me.BranchId, new { info.KeyId, info.OrgId }, ct);
        logger.LogInformation("Şirkətin açarı yaradıldı ({KeyId}).", info.KeyId);
        return await BuildStatusAsync(null, ct);
    }

    public async Task<IReadOnlyList<BranchJoinRequestDto>> ListJoinRequestsAsync(CancellationToken ct)
    {
        await RequireHeadOfficeAsync(ct);
        var requests = await relay.JoinRequestsAsync(Auth(), ct);
        return requests.Requests.Select(r => new BranchJoinRequestDto(
            r.RequestId, r.Code, r.BranchId, r.BranchCode, r.BranchName, r.MachineName,
            r.RequestedAtUtc, Fingerprint(r.RequesterPublicKeyPem))).ToList();
    }

    public async Task ApproveAsync(string requestId, CancellationToken ct)
    {
        await RequireHeadOfficeAsync(ct);
        // Approval hands out the active org key, so without one it fails before any relay call.
        var active = identity.Active ?? throw BranchErrors.OrgKeyMissing();

        // The request is looked up again from the relay's list rather than taken from the caller.
        // The id must match exactly, case included.
        var requests = await relay.JoinRequestsAsync(Auth(), ct);
        var request = requests.Requests.FirstOrDefault(r => r.RequestId == requestId)
            ?? throw BranchErrors.JoinRequestNotFound();

        KeyWrap wrapped;
        try { wrapped = SyncCrypto.WrapOrgKey(active.OrgKey, request.RequesterPublicKeyPem); }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException)
        {
            // Açıq açar filialdan gəlir — yoxlama burada.
            throw BusinessException.BadRequest("validation_failed", "Sorğudakı açıq açar düzgün deyil", null);
        }

        // If the relay rejects the approval, the exception propagates before the audit entry, the
        // refresh and the catalog push.
        await relay.ApproveAsync(requestId,
            new SyncApproveJoinRequest(licenses.Key ?? throw LicenseErrors.NoKey(), licenses.MachineId, wrapped),
            ct);

        await AuditAsync(AuditActions.BranchJoinApproved, request.BranchId,
            new { requestId, request.Code, request.BranchCode, Fingerprint = Fingerprint(request.RequesterPublicKeyPem) }, ct);

        // The approval has already gone through, so a failed identity refresh is only logged.
        // Cancellation is not swallowed by the catalog step below either.
        await TryRefreshAsync(ct);

        // Yeni filiala katalog göndərilir. Uğursuz olsa təsdiq dayanmır: «Hamısını göndər» ilə təkrarlayın.
        try { await catalog.PublishAsync(request.BranchId, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "Yeni filiala kataloq göndərilmədi ({Branch}): «Hamısını filiallara göndər» " +
                                  "ilə təkrarlayın.", request.BranchId);
        }
    }

    public async Task RejectAsync(string requestId, CancellationToken ct)
    {
        await RequireHeadOfficeAsync(ct);
        // No local state changes. The audit entry has no entity id because the request's branch is
        // not looked up.
        await relay.RejectAsync(requestId, Auth(), ct);
        await AuditAsync(AuditActions.BranchJoinRequestRejected, null, new { requestId }, ct);
    }

    /// <summary>
    /// Qoşulma sorğusu göndərir. Paralel çağırışlar <see cref="_joinGate"/> ilə sıraya qoyulur.
    /// </summary>
    public async Task<BranchStatusDto> JoinAsync(CancellationToken ct)
    {
        // The same single-slot gate is shared with CheckJoinAsync. For that reason this method
        // calls CheckJoinCoreAsync directly, because taking the non-reentrant semaphore a second
        // time would wait forever.
        await _joinGate.WaitAsync(ct);
        try
        {
            var me = await RefreshMeAsync(ct);
            // A branch marked Joined but holding no active key is allowed through, so it can get
            // the key again.
            if (me.IsHeadOffice || (me.Joined && identity.Active != null)) throw BranchErrors.AlreadyJoined();

            // Əvvəlki sorğu artıq təsdiqlənibsə, açar açılır və filial qoşulur.
            var join = await keys.GetOrCreateJoinKeysAsync(ct);
            if (join.Status == SyncJoinStates.Pending)
            {
                // If the pending request turns out to be approved, the key is now active and no
                // new request is sent.
                join = await CheckJoinCoreAsync(join, ct) ?? join;
                if (identity.Active != null) return await BuildStatusAsync(null, ct);
            }
            // Approval clears the private key, so the join keys are asked for again before the
            // public key is sent.
            if (join.PrivateKeyPem == null) join = await keys.GetOrCreateJoinKeysAsync(ct);

            // Filialın adı: mərkəzdəki ad, yoxdursa şirkətin adı.
            string company;
            // The settings store comes from a short-lived scope that is disposed right after the
            // name is read.
            using (var scope = scopes.CreateScope())
                company = (await scope.ServiceProvider.GetRequiredService<CompanySettingsStore>().GetAsync(ct)).Name;
            // Branch name order: the relay's name; otherwise the trimmed company name; null when
            // the company name is blank.
            var response = await relay.JoinAsync(new SyncJoinRequest(
                licenses.Key ?? throw LicenseErrors.NoKey(), licenses.MachineId,
                join.PublicKeyPem,
                BranchName: me.BranchName ?? (string.IsNullOrWhiteSpace(company) ? null : company.Trim()),
                MachineName: Environment.MachineName,
                AppVersion: AppInfo.Version), ct);

            // PrivateKeyPem is kept so the approval can be unwrapped later. DecidedAtUtc is
            // cleared so a decision from an earlier request does not carry over.
            join = join with
            {
                Status = SyncJoinStates.Pending,
                RequestId = response.RequestId,
                Code = response.Code,
                RequestedAtUtc = response.RequestedAtUtc,
                DecidedAtUtc = null
            };
            await keys.SetJoinAsync(join, ct);

            await AuditAsync(AuditActions.BranchJoinRequested, me.BranchId, new { response.RequestId, response.Code }, ct);
            return await BuildStatusAsync(null, ct);
        }
        finally { _joinGate.Release(); }
    }

    /// <summary>Gözləyən qoşulma sorğusunun statusunu yoxlayır; təsdiqləndisə açarı açıb qoşur.</summary>
    public async Task<SyncJoinRecord?> CheckJoinAsync(CancellationToken ct)
    {
        await _joinGate.WaitAsync(ct);
        try
        {
            var join = await keys.GetJoinAsync(ct);
            // A missing record and any non-pending record are returned as they are, without
            // contacting the relay.
            return join?.Status != SyncJoinStates.Pending ? join : await CheckJoinCoreAsync(join, ct);
        }
        finally { _joinGate.Release(); }
    }

    private async Task<SyncJoinRecord?> CheckJoinCoreAsync(SyncJoinRecord record, CancellationToken ct)
    {
        byte[]? orgKey = null;
        // A record with no request id has nothing to poll and is returned unchanged.
        if (record.RequestId is not { } reqId) return record;
        SyncJoinStatusResponse response;
        try
        {
            response = await relay.JoinStatusAsync(
                new SyncJoinStatusRequest(licenses.Key ?? throw LicenseErrors.NoKey(), licenses.MachineId,
                    reqId), ct);
        }
        catch (BusinessException ex) when (ex.Code == "sync_join_request_not_found")
        {
            // Sorğu mərkəzdə tapılmadı — sıfırla ki, yeni sorğu göndərmək olsun.
            record = record with { Status = SyncJoinStates.None, RequestId = null, Code = null, RequestedAtUtc = null };
            // The key pair fields are left untouched. Only the request data is reset to None, so
            // JoinAsync can send a fresh request.
            await keys.SetJoinAsync(record, ct);
            return record;
        }

        var now = time.GetUtcNow();
        // Any other status, for example still pending, falls through to the final return without
        // saving anything.
        switch (response.Status)
        {
            case SyncJoinStatus.Rejected:
                record = record with { Status = SyncJoinStates.Rejected, DecidedAtUtc = now };
                await keys.SetJoinAsync(record, ct);
                await AuditAsync(AuditActions.BranchJoinRejected, null, new { record.RequestId, record.Code }, ct);
                return record;

            case SyncJoinStatus.Approved:
                // A missing wrapped key, or a private key already cleared by an earlier approval,
                // means the key can never be unwrapped, so the request is marked Expired.
                if (response.WrappedOrgKey == null || record.PrivateKeyPem == null)
                {
                    record = record with { Status = SyncJoinStates.Expired, DecidedAtUtc = now };
                    await keys.SetJoinAsync(record, ct);
                    return record;
                }

                // Only CryptographicException is turned into Expired. Other exceptions leave the
                // record pending.
                try { orgKey = SyncCrypto.UnwrapOrgKey(response.WrappedOrgKey, record.PrivateKeyPem); }
                catch (CryptographicException ex)
                {
                    logger.LogWarning("Mərkəzin göndərdiyi açar açılmadı: {Error}", ex.Message);
                    record = record with { Status = SyncJoinStates.Expired, DecidedAtUtc = now };
                    await keys.SetJoinAsync(record, ct);
                    return record;
                }

                // The identity is fetched again to get the OrgId the key is saved under. JoinAsync
                // checks identity.Active right after this to detect that the branch joined.
                var me = await RefreshMeAsync(ct);
                var info = await keys.SaveAsync(me.OrgId, orgKey, "joined", ct);
                identity.SetKey(info);

                // The private key is dropped once the org key is stored. That is why a repeated
                // Approved response hits the Expired branch above.
                record = record with { Status = SyncJoinStates.Approved, PrivateKeyPem = null, DecidedAtUtc = now };
                await keys.SetJoinAsync(record, ct);

                await AuditAsync(AuditActions.BranchJoined, me.BranchId,
                    new { record.RequestId, record.Code, info.KeyId }, ct);
                logger.LogInformation("Filial şirkətə qoşuldu, şirkətin açarı alındı ({KeyId}).", info.KeyId);
                return record;
        }
        return record;
    }

    private async Task RequireHeadOfficeAsync(CancellationToken ct)
    {
        // A relay call is made only when no snapshot is cached.
        var me = identity.Me?.Me ?? await RefreshMeAsync(ct);
        // A negative answer from the cache is checked once more against the relay before the error
        // is thrown.
        if (!me.IsHeadOffice)
        {
            // Yaddaş köhnə ola bilər — bir dəfə də mərkəzdən yoxla.
            if (!(await RefreshMeAsync(ct)).IsHeadOffice) throw BranchErrors.NotHeadOffice();
        }
    }

    private async Task TryRefreshAsync(CancellationToken ct)
    {
        try { await RefreshMeAsync(ct); }
        catch (BusinessException ex)
        {
            // A failed refresh is logged as information and ignored, so callers keep running.
            logger.LogInformation("Filial kimliyi yenilənmədi: {Code}", ex.Code);
        }
    }

    private async Task<BranchStatusDto> BuildStatusAsync(string? refreshError, CancellationToken ct)
    {
        var unavailable = UnavailableReason;
        var snapshot = identity.Me;
        var me = snapshot?.Me;
        var key = identity.Key;
        // True only when both the stored key and the cached identity exist and their OrgIds match,
        // ignoring case.
        var sameKey = key != null && me != null
                      && string.Equals(key.OrgId, me.OrgId, StringComparison.OrdinalIgnoreCase);

        var join = await keys.GetJoinAsync(ct);

        string state;
        // The first match wins. For example, a cached head-office identity that also has a denial
        // stored reports "denied", and a branch that is Joined but holds another org's key falls
        // to "joinPending" or "notJoined".
        if (unavailable != null) state = "unavailable";
        else if (snapshot?.DeniedReason != null) state = "denied";
        else if (me == null) state = "unknown";
        else if (me.IsHeadOffice) state = "headOffice";
        else if (me.Joined && sameKey) state = "branch";
        else state = join?.Status == SyncJoinStates.Pending ? "joinPending" : "notJoined";

        using var scope = scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<NorvalixDbContext>();
        // Sync progress is kept in a single row with Id 1. If the row is missing, every timestamp
        // is null and the pull cursor reads 0.
        var syncState = await db.SyncStates.AsNoTracking().SingleOrDefaultAsync(s => s.Id == 1, ct);
        // A message that is neither sent nor failed counts as queued. Failed messages are counted
        // separately, and so are inbox messages with Failed status.
        var outbox = await db.SyncOutbox.CountAsync(m => m.SentAtUtc == null && m.FailedAtUtc == null, ct);
        var failed = await db.SyncOutbox.CountAsync(m => m.FailedAtUtc != null, ct);
        var inboxDead = await db.SyncInbox.CountAsync(m => m.Status == SyncInboxStatus.Failed, ct);
        var orgKeyRecord = await scope.ServiceProvider.GetRequiredService<SettingsJson>()
            .GetAsync<OrgKeyRecord>(SyncKeyStore.OrgKeySettingKey, ct);

        // The key is hidden when it belongs to another org. With no cached identity it is still
        // shown, because no mismatch can be proven. The last flag reports whether the stored
        // record has a backup wrap.
        var orgKeyDto = key == null || (me != null && !sameKey) ? null
            : new BranchOrgKeyDto(key.KeyId, key.CreatedAtUtc, key.Source, orgKeyRecord?.BackupWrap != null);

        // KeyMissing flags a head office whose stored key does not match its org. In each peer
        // row, the final flag marks this installation's own branch.
        return new BranchStatusDto(
            state,
            unavailable,
            snapshot?.DeniedReason,
            me == null ? null : new BranchIdentityDto(
                me.OrgId, me.BranchId, me.BranchCode, me.BranchName, me.IsHeadOffice, me.HeadOfficeBranchId, me.Joined),
            snapshot?.FetchedAtUtc,
            refreshError,
            orgKeyDto,
            KeyMissing: me != null && me.IsHeadOffice && !sameKey,
            join == null ? null : new BranchJoinDto(join.Status, join.Code, join.Fingerprint, join.RequestedAtUtc, join.DecidedAtUtc),
            new BranchSyncDto(
                syncState?.LastPushAtUtc, syncState?.LastPullAtUtc, syncState?.LastSnapshotAtUtc,
                syncState?.LastErrorCode, syncState?.LastErrorAtUtc,
                outbox, failed, inboxDead, syncState?.PullCursor ?? 0),
            me?.Branches.Select(b => new BranchPeerDto(
                b.BranchId, b.Code, b.Name, b.IsHeadOffice, b.Joined, b.LastSeenAtUtc,
                b.BranchId == me.BranchId)).ToList() ?? []);
    }

    private async Task AuditAsync(string action, string? entityId, object details, CancellationToken ct)
    {
        // Each audit entry is written and saved in its own scope and DbContext, apart from any
        // other work.
        using var scope = scopes.CreateScope();
        scope.ServiceProvider.GetRequiredService<AuditLogger>().Add(action, null, null, "Branch", entityId, details);
        await scope.ServiceProvider.GetRequiredService<NorvalixDbContext>().SaveChangesAsync(ct);
    }

    private static string Fingerprint(string publicKeyPem)
    {
        // An unreadable public key gives a dash instead of an error, so one bad request does not
        // break the list.
        try { return SyncCrypto.PublicKeyFingerprint(publicKeyPem); }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException)
        {
            return "—";
        }
    }

    /// <summary>
    /// Qoşulma sorğusunun göndərilməsi və statusun yoxlanışı eyni anda işləməsin deyə giriş sıraya qoyulur.
    /// </summary>
    private readonly SemaphoreSlim _joinGate = new(1, 1);
}
