/*
 * Hosted loop that decides when to call the runner. After a 20-second start delay, it reloads the
 * agent file on each pass, runs one check when one is due, and then sleeps for a time that depends
 * on the result. The file is the shared state: the runner writes the token and the last check time
 * that this loop reads.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Norvalix.Api.Maintenance;

/// <summary>
/// Nüsxə agentinin xidməti: vaxtaşırı <see cref="BackupAgentRunner"/> ilə serverdən son
/// nüsxəni alır.
/// </summary>
public sealed class BackupAgentWorker(
    BackupAgentRunner runner,
    BackupAgentConfigFile file,
    IHttpClientFactory clients,
    TimeProvider time,
    ILogger<BackupAgentWorker> logger)
    : BackgroundService
{
    /// <summary>Uğurlu yoxlamalar arasındakı müddət.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromHours(24);

    /// <summary>Dövrün adi gözləməsi; təsdiq gözlənilərkən və ya icazə ləğv ediləndə də bu qədər gözlənilir.</summary>
    public static readonly TimeSpan PendingRetry = TimeSpan.FromMinutes(5);

    /// <summary>Xəta və ya natamam konfiqurasiyadan sonra növbəti cəhdə qədər gözləmə.</summary>
    public static readonly TimeSpan ErrorRetry = TimeSpan.FromMinutes(30);

    /// <inheritdoc />
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        logger.LogInformation("DaldaBex nüsxə agenti işə düşdü: {File}", file.Path);

        try
        {
            await Task.Delay(TimeSpan.FromSeconds(20), stoppingToken);

            while (!stoppingToken.IsCancellationRequested)
            {
                // Reloaded on each pass, so tokens and times saved by the runner are seen without
                // a restart.
                var config = file.Load();
                bool due;
                // With no token, or no recorded check, a run is due on every pass. The runner
                // leaves LastCheckAtUtc unchanged on Pending and Failed, so those outcomes are
                // retried on a later pass, not after 24 hours.
                if (string.IsNullOrEmpty(config.Token)
                    || config.LastCheckAtUtc is not { } last)
                {
                    due = true;
                }
                else
                {
                    // Example: last check at 08:00 and now 07:58 the next day gives 23h58m, so no
                    // run is due. The loop sleeps 5 minutes and runs at about 08:03.
                    due = time.GetUtcNow() - last >= Interval;
                }

                var wait = PendingRetry;
                if (due)
                {
                    var result = await runner.RunOnceAsync(clients.CreateClient(BackupAgentRunner.HttpClientName), stoppingToken);
                    // NotConfigured and Failed wait 30 minutes. Every other result, including a
                    // download, waits 5 minutes; after that, the 24-hour test above holds back the
                    // next run.
                    wait = result switch
                    {
                        AgentRunResult.Pending or AgentRunResult.Unauthorized => PendingRetry,
                        AgentRunResult.NotConfigured or AgentRunResult.Failed => ErrorRetry,
                        _ => PendingRetry,
                    };
                }

                await Task.Delay(wait, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Dayanma.
        }
    }
}
