/*
 * Keeps every backup agent record in one list stored as a single setting, and handles
 * registration, approval, removal, token checks and download confirmation. Every change goes
 * through UpdateAsync, which holds a semaphore while it loads the whole list, runs a change
 * delegate on it and writes the whole list back, so concurrent calls on the same instance don't
 * overwrite each other. Listing and the first token check read without the lock. Secrets and
 * tokens are kept only as SecretHash values, and a plain token is handed out only by
 * RegisterAsync.
 */
using Norvalix.Api.Business;
using Norvalix.Api.Contracts;

namespace Norvalix.Api.Maintenance;

/// <summary>
/// Backup agentləri (kassa kompüterləri): qeydiyyat, təsdiq və token yoxlaması.
/// Siyahı backup:agents açarında saxlanır; sirr və tokenların yalnız hash-ı saxlanır.
/// </summary>
public sealed record BackupAgentRecord(Guid Id, string MachineName, string SecretHash, string Status,
    DateTimeOffset RegisteredAtUtc, DateTimeOffset? ApprovedAtUtc = null, string? TokenHash = null,
    DateTimeOffset? LastSeenAtUtc = null, DateTimeOffset? LastDownloadAtUtc = null,
    string? LastBackupId = null, DateTimeOffset? LastBackupCreatedAtUtc = null, string? Address = null);

public sealed class BackupAgentStore(SettingsJson settings, TimeProvider time)
{
    public const string SettingKey = "backup:agents";
    public const string Pending = "pending";
    public const string Approved = "approved";
    /// <summary>
    /// Applies only to new agent ids: an agent already in the list can register again even when 20
    /// are pending.
    /// </summary>
    public const int MaxPending = 20;

    /// <summary>Siyahının oxunub-dəyişdirilib-yazılmasını ardıcıl edir.</summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Pending agents come first, then the rest by machine name, ignoring case; ToDto leaves out
    /// SecretHash and TokenHash.
    /// </summary>
    public async Task<IReadOnlyList<BackupAgentDto>> ListAsync(CancellationToken ct)
        => (await LoadAsync(ct)).OrderBy(a => a.Status == Pending ? 0 : 1).ThenBy(a => a.MachineName,
            StringComparer.CurrentCultureIgnoreCase).Select(ToDto).ToList();

    /// <summary>Agentın register sorğusu: ilk dəfədirsə pending növbəsinə, təsdiqlənibsə tokenlə gəlib çıxır.</summary>
    public async Task<AgentRegisterResponse> RegisterAsync(AgentRegisterRequest request, string? address, CancellationToken ct)
    {
        // Checked before taking the lock, so a bad request never touches the stored list.
        if (request.AgentId == Guid.Empty || string.IsNullOrWhiteSpace(request.MachineName))
        {
            throw BusinessException.BadRequest("backup_agent_invalid", "Agentin məlumatı düzgün deyil");
        }

        return await UpdateAsync(agents =>
        {
            var now = time.GetUtcNow();
            var machine = request.MachineName.Trim();
            var index = agents.FindIndex(a => a.Id == request.AgentId);
            if (index < 0)
            {
                // With 20 pending records the 21st new id gets a 429, however many agents are
                // approved; the exception leaves UpdateAsync before SetAsync, so nothing is saved.
                if (agents.Count(a => a.Status == Pending) >= MaxPending)
                {
                    throw new BusinessException(StatusCodes.Status429TooManyRequests, "backup_agent_limit",
                        "İcazə gözləyən kassa kompüterləri çoxdur");
                }
                // RegisteredAtUtc and LastSeenAtUtc both get the same time, and no token exists
                // until the agent is approved.
                agents.Add(new BackupAgentRecord(request.AgentId, machine, SecretHash.Of(request.Secret), Pending, now, LastSeenAtUtc: now, Address: address));
                return new AgentRegisterResponse(Pending, null);
            }
            var existing = agents[index];
            // A known id with a different secret gets a 403 and no write.
            if (!SecretHash.Matches(request.Secret, existing.SecretHash))
            {
                throw new BusinessException(StatusCodes.Status403Forbidden, "backup_agent_unauthorized",
                    "Agentin sirri uyğun deyil");
            }
            // MachineName and Address are overwritten on every register, even when address is
            // null.
            existing = existing with { MachineName = machine, LastSeenAtUtc = now, Address = address };
            string? token = null;
            // Each register of an approved agent makes a new token and replaces the stored hash,
            // so the token from the previous register no longer authenticates.
            if (existing.Status == Approved)
            {
                token = SecretHash.NewToken();
                existing = existing with { TokenHash = SecretHash.Of(token) };
            }
            agents[index] = existing;
            return new AgentRegisterResponse(existing.Status, token);
        }, ct);
    }

    public Task<BackupAgentDto> ApproveAsync(Guid id, CancellationToken ct)
        => UpdateAsync(agents =>
        {
            var index = agents.FindIndex(a => a.Id == id);
            if (index < 0)
            {
                throw BusinessException.NotFound("backup_agent_not_found", "Kassa kompüteri tapılmadı");
            }
            // Approving twice keeps the first ApprovedAtUtc, but the list is still written back.
            if (agents[index].Status != Approved)
            {
                agents[index] = agents[index] with { Status = Approved, ApprovedAtUtc = time.GetUtcNow() };
            }
            return ToDto(agents[index]);
        }, ct);

    /// <summary>Kassa kompüterini sil: tokenı dərhal keçməz olur, növbəti register yenidən təsdiq gözləyəcək.</summary>
    public Task<BackupAgentRecord> RemoveAsync(Guid id, CancellationToken ct)
        => UpdateAsync(agents =>
        {
            // With the record gone, its token fails AuthenticateAsync, and the next RegisterAsync
            // with the same id starts again as pending and counts toward MaxPending.
            var agent = agents.FirstOrDefault(a => a.Id == id)
                ?? throw BusinessException.NotFound("backup_agent_not_found", "Kassa kompüteri tapılmadı");
            agents.Remove(agent);
            return agent;
        }, ct);

    /// <summary>Agent tokenı ilə təsdiqlənmiş agent-i tapır və son görülmə vaxtını yeniləyir.</summary>
    public async Task<BackupAgentRecord?> AuthenticateAsync(string? token, string? address, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return null;
        }
        // The hash is compared by plain equality against the unlocked list; if no record holds it,
        // null comes back without taking the lock or writing.
        var hash = SecretHash.Of(token);
        // İlk sadə oxuma — lock-dan qabaq.
        if ((await LoadAsync(ct)).All(a => a.TokenHash != hash))
        {
            return null;
        }
        return await UpdateAsync(agents =>
        {
            // Checked again under the lock, because the record may have been removed or its token
            // replaced since the first read; only approved agents pass.
            var index = agents.FindIndex(a => a.Status == Approved && a.TokenHash != null && SecretHash.Matches(token, a.TokenHash));
            if (index < 0)
            {
                return null;
            }
            // Unlike RegisterAsync, a null address keeps the stored one.
            agents[index] = agents[index] with { LastSeenAtUtc = time.GetUtcNow(), Address = address ?? agents[index].Address };
            return agents[index];
        }, ct);
    }

    /// <summary>Agent indi aldı: son endirilən yedəyi qeyd edirik, "gözləyirsiniz" qalmasın.</summary>
    public Task ConfirmAsync(Guid id, string? backupId, DateTimeOffset createdAtUtc, CancellationToken ct)
        => UpdateAsync(agents =>
        {
            var index = agents.FindIndex(a => a.Id == id);
            // An unknown id is ignored, though the list is still written; the returned index only
            // gives UpdateAsync a result type.
            if (index >= 0)
            {
                agents[index] = agents[index] with { LastDownloadAtUtc = time.GetUtcNow(), LastBackupId = backupId,
                    LastBackupCreatedAtUtc = createdAtUtc };
            }
            return index;
        }, ct);

    private async Task<List<BackupAgentRecord>> LoadAsync(CancellationToken ct)
        => await settings.GetAsync<List<BackupAgentRecord>>(SettingKey, ct) ?? [];

    private async Task<T> UpdateAsync<T>(Func<List<BackupAgentRecord>, T> change, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var agents = await LoadAsync(ct);
            var result = change(agents);
            // Written back even when the change altered nothing.
            await settings.SetAsync(SettingKey, agents, ct);
            return result;
        }
        finally
        {
            _gate.Release();
        }
    }

    private static BackupAgentDto ToDto(BackupAgentRecord a)
        => new(a.Id, a.MachineName, a.Status, a.RegisteredAtUtc, a.ApprovedAtUtc, a.LastSeenAtUtc,
            a.LastDownloadAtUtc, a.LastBackupId, a.LastBackupCreatedAtUtc, a.Address);
}
