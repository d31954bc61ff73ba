/*
 * Queues Telegram work in memory for a background dispatcher. Event batches go into a bounded
 * channel of 1000 that drops its oldest item when full, and approval work goes into an unbounded
 * channel. A pending counter goes up in Begin and down in Done: on a refused write, on a dropped
 * item, or when the dispatcher finishes an item. WaitIdleAsync completes when the count reaches
 * zero. TelegramDispatcher reads both queues at once and handles each item in its own DI scope,
 * logging failures and moving on.
 */
using System.Threading.Channels;
using Microsoft.Extensions.DependencyInjection;
using Norvalix.Api.Approvals;

namespace Norvalix.Api.Telegram;

public sealed record ApprovalWork(ApprovalEntry Entry, bool Decided);

public sealed class TelegramNotifier
{
    /// <summary>Hadisələr — növbə dolanda ən köhnəsi atılır.</summary>
    private readonly Channel<IReadOnlyList<TelegramEvent>> _events;

    /// <summary>Təsdiqlər atılmır — növbə sərhədsizdir.</summary>
    private readonly Channel<ApprovalWork> _approvals = Channel.CreateUnbounded<ApprovalWork>(new UnboundedChannelOptions { SingleReader = true });

    private readonly Lock _lock = new();
    /// <summary>
    /// Starts out completed, so WaitIdleAsync returns at once before anything has been queued.
    /// </summary>
    private TaskCompletionSource _idle = CompletedSource();
    private int _pending;

    public TelegramNotifier()
    {
        // The drop callback calls Done, so an overflowed batch still counts down; otherwise the
        // pending count would never reach zero after an overflow.
        _events = Channel.CreateBounded<IReadOnlyList<TelegramEvent>>(
            new BoundedChannelOptions(1000) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true },
            _ => Done());
    }

    internal ChannelReader<IReadOnlyList<TelegramEvent>> Events => _events.Reader;
    internal ChannelReader<ApprovalWork> Approvals => _approvals.Reader;

    public void Publish(IReadOnlyList<TelegramEvent> events)
    {
        // Empty batches are neither counted nor queued.
        if (events.Count == 0) return;
        // The count goes up before the write, so the dispatcher's Done for this item cannot run
        // first, be ignored by the zero guard and leave the count stuck at one.
        Begin();
        // If the write is refused, the count is undone right away.
        if (!_events.Writer.TryWrite(events)) Done();
    }

    public void Enqueue(ApprovalWork work)
    {
        Begin();
        if (!_approvals.Writer.TryWrite(work)) Done();
    }

    public Task WaitIdleAsync(CancellationToken ct = default)
    {
        Task task;
        // Read under the lock because Begin replaces _idle.
        lock (_lock) task = _idle.Task;
        // Cancelling only stops this wait; the queues are not affected.
        return task.WaitAsync(ct);
    }

    internal void Done()
    {
        // The zero guard keeps the count from going negative.
        lock (_lock)
            if (_pending > 0 && --_pending == 0)
                _idle.TrySetResult();
    }

    private void Begin()
    {
        // Only the first item after an idle period creates a new, uncompleted source; later items
        // reuse it.
        lock (_lock)
            if (_pending++ == 0)
                _idle = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private static TaskCompletionSource CompletedSource()
    {
        // Continuations run asynchronously, so waiters are not resumed inline inside Done while
        // the lock is held.
        var source = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        source.SetResult();
        return source;
    }
}

/// <summary>Hadisələri və təsdiqləri ayrı-ayrı işlədir — bir işin xətası digərini dayandırmır.</summary>
public sealed class TelegramDispatcher(
    TelegramNotifier notifier,
    IServiceScopeFactory scopes,
    ILogger<TelegramDispatcher> logger) : BackgroundService
{
    /// <summary>
    /// Both loops run concurrently, and the service ends only when both have ended.
    /// </summary>
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.WhenAll(
        RunAsync(notifier.Events, (sp, events, ct) => sp.GetRequiredService<TelegramEventSender>().SendAsync(events, ct), stoppingToken),
        RunAsync(notifier.Approvals, (sp, work, ct) => sp.GetRequiredService<ApprovalTelegram>().HandleAsync(work, ct), stoppingToken));

    private async Task RunAsync<T>(ChannelReader<T> reader, Func<IServiceProvider, T, CancellationToken, Task> handle, CancellationToken ct)
    {
        // Yielding returns control at once, so the second loop starts and host startup is not held
        // up.
        await Task.Yield();
        try
        {
            await foreach (var item in reader.ReadAllAsync(ct))
            {
                try
                {
                    // A fresh scope per item means scoped services last only for that one item.
                    using var scope = scopes.CreateScope();
                    await handle(scope.ServiceProvider, item, ct);
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
                {
                    // Any failure other than shutdown cancellation is logged, and the loop goes on
                    // to the next item.
                    logger.LogError(ex, "Telegram işi icra olunmadı");
                }
                finally
                {
                    // In finally, so every item read counts down, including failed ones.
                    notifier.Done();
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }
}
