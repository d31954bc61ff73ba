using System.Collections.Concurrent;
using Norvalix.Api.Auditing;
using Norvalix.Api.Business;
using Norvalix.Api.Data;
using Norvalix.Api.Telegram;
using Norvalix.Core.Entities;

namespace Norvalix.Api.Approvals;

/// <summary>
/// POS approval requests, held in memory (single-firm install). Decisions come from Telegram
/// buttons or a manager's password; the grant is then used once by <see cref="PosApprovalFilter"/>.
/// A singleton, so audit entries are written in a scope of their own.
/// </summary>
public sealed class ApprovalService(
    IServiceScopeFactory scopes,
    TelegramSettingsStore telegram,
    TelegramNotifier notifier,
    TimeProvider time)
{
    /// <summary>How long a manager has to answer.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromMinutes(5);

    /// <summary>How long a request is kept after its window closed.</summary>
    private static readonly TimeSpan Retention = TimeSpan.FromHours(1);

    private readonly ConcurrentDictionary<Guid, ApprovalEntry> _entries = new();

    public async Task<ApprovalEntry> CreateAsync(ApprovalKind kind, ApprovalDetails details, Guid? terminalId,
        string? terminalLabel, Actor actor, bool canApproveLocally, CancellationToken ct)
    {
        var config = await telegram.GetAsync(ct);
        var now = time.GetUtcNow();
        var entry = new ApprovalEntry
        {
            Id = Guid.NewGuid(),
            Kind = kind,
            Details = details,
            TerminalId = terminalId,
            TerminalLabel = terminalLabel,
            RequestedById = actor.Id,
            RequestedByName = actor.Name,
            CreatedAtUtc = now,
            ExpiresAtUtc = now + Timeout,
            // A cashier holding pos.approve approves the request at once; nobody else is asked.
            TelegramTargets = !canApproveLocally && config.Configured && config.Chats.Any(c => c.CanApprove),
        };
        if (canApproveLocally)
        {
            entry.Status = ApprovalStatus.Approved;
            entry.DecidedBy = actor.Name;
            entry.DecidedAtUtc = now;
        }
        _entries[entry.Id] = entry;

        await AuditAsync(AuditActions.ApprovalRequested, actor.Id, actor.Name, entry, new { Kind = kind.ToString(), details }, ct);
        if (canApproveLocally)
            await AuditAsync(AuditActions.ApprovalApproved, actor.Id, actor.Name, entry, new { self = true }, ct);
        if (entry.TelegramTargets) notifier.Enqueue(new ApprovalWork(entry, false));
        return entry;
    }

    public Task<ApprovalEntry?> GetAsync(Guid id, CancellationToken ct) =>
        Task.FromResult(_entries.GetValueOrDefault(id));

    public async Task<ApprovalDecision> DecideAsync(Guid id, bool approved, ApprovalVia via, string? decidedByName,
        Guid? decidedByUserId, string? decidedByUserName, CancellationToken ct, object? auditDetails = null)
    {
        if (!_entries.TryGetValue(id, out var entry)) return new(DecisionOutcome.NotFound, null);
        var decided = await ResolveAsync(entry, now =>
        {
            entry.Status = approved ? ApprovalStatus.Approved : ApprovalStatus.Rejected;
            entry.DecidedBy = decidedByName;
            entry.DecidedVia = via;
            entry.DecidedAtUtc = now;
        }, ct);
        if (!decided) return new(DecisionOutcome.NotPending, entry);

        // A Telegram decision has no signed-in user, so the name is marked as coming from Telegram.
        await AuditAsync(approved ? AuditActions.ApprovalApproved : AuditActions.ApprovalRejected, decidedByUserId,
            decidedByUserName ?? (via == ApprovalVia.Telegram ? "telegram:" + decidedByName : decidedByName), entry, auditDetails, ct);
        Push(entry);
        return new(DecisionOutcome.Decided, entry);
    }

    /// <summary>The entry as it now is, or null when it does not exist.</summary>
    public async Task<ApprovalEntry?> CancelAsync(Guid id, Actor actor, CancellationToken ct)
    {
        if (!_entries.TryGetValue(id, out var entry)) return null;
        var cancelled = await ResolveAsync(entry, now =>
        {
            entry.Status = ApprovalStatus.Cancelled;
            entry.DecidedAtUtc = now;
        }, ct);
        if (cancelled)
        {
            await AuditAsync(AuditActions.ApprovalCancelled, actor.Id, actor.Name, entry, null, ct);
            Push(entry);
        }
        return entry;
    }

    /// <summary>
    /// Reserves an approved grant of this kind for one action (a sale or return id). A retry of the
    /// same action gets it again; first tells whether this call took it.
    /// </summary>
    public bool TryConsume(Guid id, ApprovalKind kind, Guid usedBy, out bool first)
    {
        first = false;
        if (!_entries.TryGetValue(id, out var entry)) return false;
        lock (entry.Gate)
        {
            if (entry.Status != ApprovalStatus.Approved || entry.Kind != kind) return false;
            if (entry.ConsumedBy is { } other) return other == usedBy;
            entry.ConsumedBy = usedBy;
            first = true;
            return true;
        }
    }

    /// <summary>Gives a reserved grant back when its action failed.</summary>
    public void Release(Guid id, Guid usedBy)
    {
        if (!_entries.TryGetValue(id, out var entry)) return;
        lock (entry.Gate)
            if (entry.ConsumedBy == usedBy) entry.ConsumedBy = null;
    }

    public Task UsedAsync(Guid id, Guid usedBy, CancellationToken ct) =>
        _entries.TryGetValue(id, out var entry)
            ? AuditAsync(AuditActions.ApprovalUsed, null, null, entry, new { usedBy }, ct)
            : Task.CompletedTask;

    /// <summary>Expires overdue pending requests and drops old ones.</summary>
    public async Task SweepAsync(CancellationToken ct)
    {
        var now = time.GetUtcNow();
        foreach (var entry in _entries.Values)
        {
            bool expired;
            lock (entry.Gate) expired = Expire(entry, now);
            if (expired) await ExpiredAsync(entry, ct);
            else if (entry.ExpiresAtUtc + Retention <= now) _entries.TryRemove(entry.Id, out _);
        }
    }

    /// <summary>
    /// Under the entry's gate, expires it when overdue and otherwise applies the change while it is
    /// still pending. True when the change was applied.
    /// </summary>
    private async Task<bool> ResolveAsync(ApprovalEntry entry, Action<DateTimeOffset> change, CancellationToken ct)
    {
        var now = time.GetUtcNow();
        bool expired, changed = false;
        lock (entry.Gate)
        {
            expired = Expire(entry, now);
            if (entry.Status == ApprovalStatus.Pending)
            {
                change(now);
                changed = true;
            }
        }
        if (expired) await ExpiredAsync(entry, ct);
        return changed;
    }

    /// <summary>Caller holds the gate. True when this call moved the entry to Expired.</summary>
    private static bool Expire(ApprovalEntry entry, DateTimeOffset now)
    {
        if (entry.Status != ApprovalStatus.Pending || entry.ExpiresAtUtc > now) return false;
        entry.Status = ApprovalStatus.Expired;
        return true;
    }

    private async Task ExpiredAsync(ApprovalEntry entry, CancellationToken ct)
    {
        await AuditAsync(AuditActions.ApprovalExpired, null, null, entry, null, ct);
        Push(entry);
    }

    /// <summary>Queues the edit of the Telegram messages sent for this request.</summary>
    private void Push(ApprovalEntry entry)
    {
        if (entry.TelegramTargets) notifier.Enqueue(new ApprovalWork(entry, true));
    }

    private async Task AuditAsync(string action, Guid? userId, string? userName, ApprovalEntry entry, object? details, CancellationToken ct)
    {
        using var scope = scopes.CreateScope();
        scope.ServiceProvider.GetRequiredService<AuditLogger>()
            .Add(action, userId, userName, "Approval", entry.Id.ToString(), details);
        await scope.ServiceProvider.GetRequiredService<NorvalixDbContext>().SaveChangesAsync(ct);
    }
}
