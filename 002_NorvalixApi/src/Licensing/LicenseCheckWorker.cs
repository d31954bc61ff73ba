/*
 * Runs the online license check as a background loop: after a start-up pause it calls
 * RunOnceAsync, and RunOnceAsync turns each outcome into the next wait. Between checks the loop
 * waits on OnlineLicenseManager's change signal. LicenseService's stored request decides whether
 * the normal wait is the short pending interval or the long regular one, and failures that look
 * temporary shorten the wait to the retry interval.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Norvalix.Api.Business;
using Norvalix.Api.Options;

namespace Norvalix.Api.Licensing;

/// <summary>
/// Lisenziyanı onlayn yoxlayır. İlk yoxlama xidmət açılışından bir az sonra olur, sonra
/// lisenziya altı saatdan bir dəfə, gözləyən sorğu isə iki dəqiqədən bir yoxlanılır.
/// </summary>
public sealed class LicenseCheckWorker : BackgroundService
{
    public static readonly TimeSpan InitialDelay = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan Interval = TimeSpan.FromHours(6);
    public static readonly TimeSpan PendingInterval = TimeSpan.FromMinutes(2);
    public static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(30);

    private readonly OnlineLicenseManager online;
    private readonly LicenseService licenses;
    private readonly IOptionsMonitor<NorvalixOptions> options;
    private readonly ILogger<LicenseCheckWorker> logger;

    public LicenseCheckWorker(
        OnlineLicenseManager online,
        LicenseService licenses,
        IOptionsMonitor<NorvalixOptions> options,
        ILogger<LicenseCheckWorker> logger)
    {
        this.online = online;
        this.licenses = licenses;
        this.options = options;
        this.logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The switch is read once at start, so turning it on later has no effect until the service
        // restarts.
        if (!options.CurrentValue.LicenseCheck.Enabled)
        {
            return;
        }

        try
        {
            await Task.Delay(InitialDelay, stoppingToken);
            var delay = await RunOnceAsync(stoppingToken);
            while (!stoppingToken.IsCancellationRequested)
            {
                // When the wait reports a change, no check runs and only the wait is recomputed,
                // so a stored request that is not rejected moves the loop to 2-minute polling.
                if (await online.WaitForChangeAsync(delay, stoppingToken))
                {
                    delay = NextInterval();
                    continue;
                }

                delay = await RunOnceAsync(stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>Bir dəfə yoxlayır və növbəti gözləmə intervalını qaytarır.</summary>
    public async Task<TimeSpan> RunOnceAsync(CancellationToken ct)
    {
        // With online licensing off or no key there is nothing to check, so the loop sleeps the
        // full 6 hours before trying again.
        if (!online.Enabled || licenses.Key is null)
        {
            return Interval;
        }

        try
        {
            var result = await online.CheckAsync(ct);
            logger.LogInformation("Lisenziya onlayn yoxlandı: {Status}.", result.Status);
            return NextInterval();
        }
        catch (BusinessException exception) when (exception.Code is LicenseErrors.UnreachableCode or "too_many_requests")
        {
            // An unreachable server and rate limiting are treated as temporary, so the next try
            // comes after 30 minutes.
            logger.LogWarning("Lisenziya serveri əlçatmazdır ({Code}), {Minutes} dəqiqədən sonra yenidən cəhd ediləcək.", exception.Code, RetryInterval.TotalMinutes);
            return RetryInterval;
        }
        catch (BusinessException exception)
        {
            // Any other business error keeps the normal schedule rather than retrying early.
            logger.LogWarning("Lisenziya yoxlanmadı: {Code}.", exception.Code);
            return NextInterval();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // The filter leaves cancellation out, so a shutdown reaches ExecuteAsync, where it is
            // swallowed.
            logger.LogError(exception, "Lisenziyanın onlayn yoxlamasında xəta.");
            return RetryInterval;
        }
    }

    private TimeSpan NextInterval()
    {
        var request = licenses.Stored.Request;
        // A stored request that is not rejected gives 2 minutes, and no request or a rejected one
        // gives 6 hours.
        return request is { Rejected: false } ? PendingInterval : Interval;
    }
}
