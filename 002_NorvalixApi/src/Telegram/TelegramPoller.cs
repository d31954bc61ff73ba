/*
 * A background loop that, when polling is enabled, reads the bot config each round, long-polls
 * getUpdates from the stored offset and hands each update to its own scoped handler. The local
 * session token records which token has had its webhook removed, so DeleteWebhook runs on the
 * first poll after start, after a token change and after any failed round. Failures mark the
 * status as errored and back off before the next round.
 */
using System.Globalization;
using Microsoft.Extensions.Options;
using Norvalix.Api.Options;

namespace Norvalix.Api.Telegram;

/// <summary>
/// Long-polls getUpdates for the configured bot and hands each update to
/// <see cref="TelegramUpdateHandler"/> in its own scope. The cursor (update_id + 1) is kept in
/// setting <c>telegram:offset</c>.
/// </summary>
public sealed class TelegramPoller(
    TelegramSettingsStore store,
    TelegramPollStatus status,
    IServiceScopeFactory scopes,
    IOptions<NorvalixOptions> options,
    TimeProvider time,
    ILogger<TelegramPoller> logger) : BackgroundService
{
    /// <summary>Long-poll wait; below the HttpClient's 60 s timeout.</summary>
    private const int PollSeconds = 25;

    private static readonly TimeSpan Idle = TimeSpan.FromSeconds(2);
    /// <summary>
    /// After a failed round the loop waits 5 s when TelegramClient.IsTransient accepts the error,
    /// and 30 s otherwise.
    /// </summary>
    private static readonly TimeSpan TransientDelay = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan FatalDelay = TimeSpan.FromSeconds(30);

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // With polling disabled the service ends at once and never reads the config.
        if (!options.Value.Telegram.PollingEnabled) return;

        // The token whose webhook was already removed in this polling session.
        string? session = null;
        while (!ct.IsCancellationRequested)
        {
            // A successful poll leaves the delay at zero, so the long-poll wait itself paces the
            // loop.
            var delay = TimeSpan.Zero;
            try
            {
                var config = await store.GetAsync(ct);
                if (!config.Configured)
                {
                    session = null;
                    delay = Idle;
                }
                else
                {
                    // session is updated only after PollAsync returns, so a round that throws
                    // repeats the webhook removal on the next try.
                    await PollAsync(config.BotToken!, session != config.BotToken, ct);
                    session = config.BotToken;
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation from shutdown ends the loop here; any other cancellation is
                // handled as an ordinary error.
                break;
            }
            catch (Exception e)
            {
                status.Error(time.GetUtcNow());
                logger.LogWarning(e, "Telegram yeniləmələri alınmadı");
                session = null;
                delay = TelegramClient.IsTransient(e) ? TransientDelay : FatalDelay;
            }

            if (delay > TimeSpan.Zero)
            {
                try { await Task.Delay(delay, time, ct); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    private async Task PollAsync(string token, bool newSession, CancellationToken ct)
    {
        using var clientScope = scopes.CreateScope();
        var client = clientScope.ServiceProvider.GetRequiredService<TelegramClient>();
        if (newSession) await client.DeleteWebhookAsync(token, ct);

        // A missing or unparsable offset becomes null, so getUpdates is called without one.
        long? offset = long.TryParse(await store.GetOffsetAsync(ct), CultureInfo.InvariantCulture, out var o) ? o : null;
        var updates = await client.GetUpdatesAsync(token, offset, PollSeconds, ct);
        // Status is marked ok once getUpdates succeeds, before any update is handled.
        status.Ok(time.GetUtcNow());

        foreach (var update in updates)
        {
            // Cancellation from shutdown is not caught, so it leaves before the offset moves and
            // that update is fetched again.
            try
            {
                using var scope = scopes.CreateScope();
                await scope.ServiceProvider.GetRequiredService<TelegramUpdateHandler>().HandleAsync(update, ct);
            }
            catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // A bad update must not block the queue: the cursor still moves past it.
                logger.LogError(e, "Telegram yeniləməsi {UpdateId} emal olunmadı", update.UpdateId);
            }
            // The offset is saved after each update, so a restart in the middle of a batch resumes
            // at the next update. For example, update 100 stores "101".
            await store.SetOffsetAsync((update.UpdateId + 1).ToString(CultureInfo.InvariantCulture), ct);
        }
    }
}
