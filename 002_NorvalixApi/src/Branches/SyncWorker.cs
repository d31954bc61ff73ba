using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Norvalix.Api.Business;
using Norvalix.Api.Data;
using Norvalix.Api.Licensing;
using Norvalix.Api.Maintenance;
using Norvalix.Api.Options;
using Norvalix.Core;
using Norvalix.Core.Entities;
using Norvalix.Licensing.Online;

namespace Norvalix.Api.Branches;

/// <summary>
/// Filial sinxronizasiyasının fonda davam edən işçisi. Hər dövrdə <c>me</c>-ni lazım gələndə yeniləyir, filialdadırsa
/// anlıq görüntünü göndərir, outbox mesajlarını ötürür, gələn mesajları alıb təsdiq edir (ack) və köhnə mesajları
/// təmizləyir. Relay əlçatmaz olanda fasilə iki dəfəyə qədər artır, limitdə isə relay-in verdiyi müddət gözlənilir.
/// </summary>
public sealed partial class SyncWorker : BackgroundService
{
    /// <summary>Anlıq görüntü markı — hansı məlumatın göndərildiyini və nə vaxt yoxlandığını yadda saxlayır.</summary>
    internal sealed record SnapshotRecord(string Hash, DateTimeOffset? SentAtUtc, DateTimeOffset CheckedAtUtc);

    public const string SnapshotSettingKey = "sync:snapshot";

    /// <summary>Eyni məlumatlar üçün anlıq görüntünün yenidən göndərilmə müddəti.</summary>
    public static readonly TimeSpan SnapshotResendInterval = TimeSpan.FromHours(24);

    /// <summary>Əlçatmazlıqda verilən fasilənin ən çox müddəti.</summary>
    public static readonly TimeSpan MaxBackoff = TimeSpan.FromMinutes(5);

    /// <summary><c>me</c> məlumatının yenilənmə müddəti.</summary>
    public static readonly TimeSpan MeRefreshInterval = TimeSpan.FromMinutes(5);

    /// <summary>Relay filial sinxronizasiyasına icazə vermədikdən sonra təkrar cəhdin aralığı.</summary>
    public static readonly TimeSpan DeniedInterval = TimeSpan.FromMinutes(10);

    /// <summary>Göndərilmiş mesajın outbox-da saxlanılma müddəti.</summary>
    public static readonly TimeSpan SentRetention = TimeSpan.FromDays(7);

    /// <summary>Alınmış mesajın inbox-da saxlanılma müddəti.</summary>
    public static readonly TimeSpan InboxRetention = TimeSpan.FromDays(45);

    private readonly IServiceScopeFactory _scopes;
    private readonly BranchService _branches;
    private readonly SyncIdentity _identity;
    private readonly SyncRelayClient _relay;
    private readonly SyncInboxProcessor _inbox;
    private readonly StockSnapshotService _snapshots;
    private readonly SyncSignals _signals;
    private readonly SettingsJson _settings;
    private readonly IOptionsMonitor<NorvalixOptions> _options;
    private readonly TimeProvider _time;
    private readonly ILogger<SyncWorker> _logger;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private TimeSpan _backoff = TimeSpan.Zero;
    private bool _unsupportedChecked;

    public SyncWorker(IServiceScopeFactory scopes, BranchService branches, SyncIdentity identity, SyncRelayClient relay,
        SyncInboxProcessor inbox, StockSnapshotService snapshots, SyncSignals signals, SettingsJson settings,
        IOptionsMonitor<NorvalixOptions> options, TimeProvider time, ILogger<SyncWorker> logger)
    {
        _scopes = scopes;
        _branches = branches;
        _identity = identity;
        _relay = relay;
        _inbox = inbox;
        _snapshots = snapshots;
        _signals = signals;
        _settings = settings;
        _options = options;
        _time = time;
        _logger = logger;
    }

    /// <summary>
    /// The configured interval is clamped to between 5 s and one hour.
    /// </summary>
    private TimeSpan Interval => TimeSpan.FromSeconds(
        Math.Clamp(_options.CurrentValue.Sync.IntervalSeconds, 5, 3600));

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Enabled is read only at startup. Turning it on later needs a restart.
        if (!_options.CurrentValue.Sync.Enabled) return;
        try
        {
            // The first cycle starts 15 s after the host starts.
            await Task.Delay(TimeSpan.FromSeconds(15), _time, stoppingToken);

            while (!stoppingToken.IsCancellationRequested)
            {
                var result = await RunOnceAsync(stoppingToken);
                await Task.Delay(result.NextDelay, _time, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Gövdə ləğvi — təhlükəsiz çıxış.
        }
    }

    /// <summary>Bir dövr — eyni anda yalnız biri icra olunur.</summary>
    public async Task<SyncRunResult> RunOnceAsync(CancellationToken ct)
    {
        // Only one cycle runs at a time. A manual RunOnceAsync waits for the background one to
        // finish.
        await _gate.WaitAsync(ct);
        try
        {
            return await RunCoreAsync(ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<SyncRunResult> RunCoreAsync(CancellationToken ct)
    {
        // While branches are unavailable, the cycle does nothing and records no state.
        if (_branches.UnavailableReason != null)
            return new(false, 0, 0, 0, 0, null, Interval);

        var pushed = 0;
        var pulled = 0;
        var failed = 0;
        var snapshotParts = 0;

        try
        {
            await _identity.ReloadAsync(ct);
            var me = _identity.Me;
            // Identity is refreshed when it is missing, denied, or at least five minutes old.
            if (me?.Me == null || me.DeniedReason != null || _time.GetUtcNow() - me.FetchedAtUtc >= MeRefreshInterval)
                await _branches.RefreshMeAsync(ct);
            // Non-head-office checks read the identity again after the possible refresh.
            if (_identity.Me?.Me is { IsHeadOffice: false })
                await _branches.CheckJoinAsync(ct);
            var active = _identity.Active;
            if (active == null)
            {
                await RecordAsync(null, true, ct);
                return new(true, 0, 0, 0, 0, null, Interval);
            }

            if (!active.IsHeadOffice)
                snapshotParts = await SnapshotIfDueAsync(active, ct);

            // Unsupported messages are retried once per process lifetime. The flag is set only
            // after the call returns, so a throw makes the next cycle try again.
            if (!_unsupportedChecked)
            {
                await _inbox.RetryUnsupportedAsync(active, ct);
                _unsupportedChecked = true;
            }

            pushed = await PushAsync(ct);
            (pulled, failed) = await PullAsync(active, ct);

            await _inbox.RetryFailedAsync(active, ct);
            await CleanupAsync(ct);
            await RecordAsync(null, true, ct);
            // Backoff resets only after a fully successful cycle. Other error kinds leave the
            // current backoff as it is.
            _backoff = TimeSpan.Zero;
            return new(true, pushed, pulled, failed, snapshotParts, null, Interval);
        }
        catch (BusinessException e) when (e.Code == LicenseErrors.UnreachableCode)
        {
            // First failure waits one Interval, and each later one doubles it, capped at
            // MaxBackoff. With a 30 s interval the waits are 30, 60, 120, 240, 300, 300 s. If
            // Interval is above five minutes, the second wait falls to the cap.
            _backoff = _backoff == TimeSpan.Zero ? Interval : TimeSpan.FromTicks(Math.Min(_backoff.Ticks * 2, MaxBackoff.Ticks));
            _logger.LogInformation("Relay əlçatmazdır, {Seconds} saniyədən sonra yenidən cəhd ediləcək.", _backoff.TotalSeconds);
            await RecordAsync(e, false, ct);
            return new(true, pushed, pulled, failed, snapshotParts, e.Code, _backoff);
        }
        catch (BusinessException e) when (e.Status == 429)
        {
            // retryAfterSeconds is honoured only when it is a boxed int. Any other type or a
            // missing key means 60 s. The wait is then clamped to between 1 s and one day.
            var seconds = e.Extra != null && e.Extra.TryGetValue("retryAfterSeconds", out var r) && r is int s ? s : 60;
            _logger.LogWarning("Relay sorğuları məhdudlaşdırır ({Code}), {Seconds} saniyə gözlənilir.", e.Code, seconds);
            await RecordAsync(e, false, ct);
            return new(true, pushed, pulled, failed, snapshotParts, e.Code, TimeSpan.FromSeconds(Math.Clamp(seconds, 1, (int)TimeSpan.FromDays(1).TotalSeconds)));
        }
        catch (BusinessException e) when (e.Code == "sync_not_allowed")
        {
            _logger.LogWarning("Relay filial sinxronizasiyasına icazə vermir: {Reason}", e.Extra?.TryGetValue("reason", out var reason) == true ? reason : null);
            await RecordAsync(e, false, ct);
            return new(true, pushed, pulled, failed, snapshotParts, e.Code, DeniedInterval);
        }
        catch (BusinessException e)
        {
            _logger.LogWarning("Sinxronizasiya dövrü alınmadı: {Code} ({Message})", e.Code, e.Message);
            // Refreshing identity may let the next cycle see a completed join. A failure there is
            // ignored, so the original error is still recorded.
            if (e.Code == "sync_not_joined")
                await TryRefreshMeAsync(ct);
            await RecordAsync(e, false, ct);
            return new(true, pushed, pulled, failed, snapshotParts, e.Code, Interval);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogError(ex, "Sinxronizasiya dövründə xəta.");
            await RecordAsync(ex, false, ct);
            return new(true, pushed, pulled, failed, snapshotParts, "sync_error", Interval);
        }
    }

    private async Task<int> SnapshotIfDueAsync(SyncActive active, CancellationToken ct)
    {
        var record = await _settings.GetAsync<SnapshotRecord>(SnapshotSettingKey, ct);
        var requested = _signals.ConsumeSnapshotRequest();
        var now = _time.GetUtcNow();
        // An explicit request skips the SnapshotMinutes throttle. The throttle has a floor of one
        // minute, so zero or a negative setting cannot make it check every cycle.
        if (!requested && record?.CheckedAtUtc is { } checkedAt && now - checkedAt < TimeSpan.FromMinutes(
                Math.Max(1, _options.CurrentValue.Sync.SnapshotMinutes)))
            return 0;

        // The resend window counts from the last send that produced parts, because SentAtUtc keeps
        // its old value when nothing goes out. Passing null instead of the stored hash happens
        // when nothing has ever been sent or 24 h have passed.
        var forceResend = record?.SentAtUtc is not { } sentAt || now - sentAt >= SnapshotResendInterval;
        var (parts, hash) = await _snapshots.CreateAsync(active, forceResend ? null : record?.Hash, ct);
        await _settings.SetAsync(SnapshotSettingKey,
            new SnapshotRecord(hash, parts > 0 ? now : record?.SentAtUtc, now), ct);
        if (parts > 0)
            await UpdateStateAsync(s => s.LastSnapshotAtUtc = now, ct);
        return parts;
    }

    private async Task<(int Pulled, int Failed)> PullAsync(SyncActive active, CancellationToken ct)
    {
        var pulled = 0;
        var failed = 0;
        var state = await ReadStateAsync(ct);
        var cursor = state?.PullCursor ?? 0;

        // The page cap bounds one cycle to 1000 × 500 = 500,000 messages. The rest waits for the
        // next cycle.
        for (var page = 0; page < 1000; page++)
        {
            var auth = _branches.Auth();
            var response = await _relay.PullAsync(new SyncPullRequest(auth.Key, auth.MachineId, cursor, SyncProtocol.MaxPullLimit), ct);
            foreach (var message in response.Messages)
            {
                var status = await _inbox.ProcessAsync(active, message, ct);
                if (status != null)
                {
                    pulled++;
                    if (status == SyncInboxStatus.Failed) failed++;
                }
            }

            // The cursor never moves backwards, even if the relay answers with a smaller
            // NextAfter.
            var next = Math.Max(cursor, response.NextAfter);
            // The cursor is saved before the ack. An ack failure therefore never makes this side
            // re-read messages it has already processed.
            await UpdateStateAsync(s =>
            {
                s.PullCursor = next;
                s.LastPullAtUtc = _time.GetUtcNow();
            }, ct);

            // Ack only when this page had messages and the cursor actually advanced. This avoids
            // acknowledging the same position twice.
            if (response.Messages.Count > 0 && next > cursor)
            {
                try
                {
                    await _relay.AckAsync(new SyncAckRequest(auth.Key, auth.MachineId, next), ct);
                }
                catch (BusinessException e) when (e.Code != LicenseErrors.UnreachableCode)
                {
                    _logger.LogInformation("Ack göndərilmədi: {Code}", e.Code);
                }
            }

            cursor = next;
            if (!response.HasMore) break;
        }

        return (pulled, failed);
    }

    private async Task CleanupAsync(CancellationToken ct)
    {
        var state = await ReadStateAsync(ct);
        var now = _time.GetUtcNow();
        // Cleanup runs at most once per day. Its time is stamped only after both deletes succeed.
        if (state?.LastCleanupAtUtc is { } last && now - last < TimeSpan.FromDays(1))
            return;

        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<NorvalixDbContext>();
        var sentBefore = now - SentRetention;
        var inboxBefore = now - InboxRetention;
        // Unsent outbox rows are never deleted here. Failed inbox rows are also kept, whatever
        // their age.
        await db.SyncOutbox.Where(m => m.SentAtUtc != null && m.SentAtUtc < sentBefore)
            .ExecuteDeleteAsync(ct);
        await db.SyncInbox.Where(m => m.ReceivedAtUtc < inboxBefore
                && (m.Status == SyncInboxStatus.Processed || m.Status == SyncInboxStatus.Skipped))
            .ExecuteDeleteAsync(ct);
        await UpdateStateAsync(s => s.LastCleanupAtUtc = now, ct);
    }

    private void StampFailure(SyncOutboxMessage message, string code)
    {
        message.FailedAtUtc = _time.GetUtcNow();
        message.Error = code;
        _logger.LogWarning("Outbox mesajı relay tərəfindən qəbul edilmir ({Code}): {Id} ({Type}, {Size} bayt).",
            code, message.Id, message.Type, message.Size);
    }

    private async Task TryRefreshMeAsync(CancellationToken ct)
    {
        try
        {
            await _branches.RefreshMeAsync(ct);
        }
        catch (BusinessException)
        {
        }
    }

    private async Task RecordAsync(Exception? error, bool success, CancellationToken ct)
    {
        try
        {
            await UpdateStateAsync(s =>
            {
                if (success)
                {
                    s.LastErrorCode = null;
                    s.LastError = null;
                    s.LastErrorAtUtc = null;
                    return;
                }

                var message = error?.Message ?? string.Empty;
                s.LastErrorCode = error is BusinessException business ? business.Code : "sync_error";
                // The stored error text is cut to its first 500 characters.
                s.LastError = message.Length > 500 ? message[..500] : message;
                s.LastErrorAtUtc = _time.GetUtcNow();
            }, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Sinxronizasiyanın vəziyyəti yazılmadı.");
        }
    }

    private async Task<SyncState?> ReadStateAsync(CancellationToken ct)
    {
        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<NorvalixDbContext>();
        return await db.SyncStates.AsNoTracking().SingleOrDefaultAsync(s => s.Id == 1, ct);
    }

    private async Task UpdateStateAsync(Action<SyncState> change, CancellationToken ct)
    {
        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<NorvalixDbContext>();
        // Sync state is a single row with Id 1, created on first write. Each update uses its own
        // scope and SaveChanges, so separate updates are not atomic together.
        var state = await db.SyncStates.SingleOrDefaultAsync(s => s.Id == 1, ct);
        if (state == null)
        {
            state = new SyncState();
            db.SyncStates.Add(state);
        }

        change(state);
        await db.SaveChangesAsync(ct);
    }
}
