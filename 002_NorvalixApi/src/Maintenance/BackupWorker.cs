using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Norvalix.Api.Maintenance;

/// <summary>
/// Avtomatik ehtiyat nüsxə xidməti.
/// <para>
/// İki iş görür. Birincisi: gündəlik planlı nüsxənin vaxtının çatıb-çatmadığını vaxtaşırı
/// yoxlayır. İkincisi: <see cref="BackupTrigger"/>-dən gələn istəklə (məs. növbə
/// bağlananda) nüsxəni dərhal çıxarır.
/// </para>
/// </summary>
public sealed class BackupWorker : BackgroundService
{
    /// <summary>Başlanğıcdan nə qədər sonra ilk planlı yoxlamanın keçirilməsi. Gözləyərkən
    /// gələn istəyə xidmət dərhal cavab verir.</summary>
    public static readonly TimeSpan InitialDelay = TimeSpan.FromMinutes(2);

    /// <summary>Planlı nüsxənin vaxtının yoxlanma intervalı.</summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(1);

    private readonly BackupService _backups;
    private readonly BackupTrigger _trigger;
    private readonly BackupPaths _paths;
    private readonly ILogger<BackupWorker> _logger;

    public BackupWorker(
        BackupService backups,
        BackupTrigger trigger,
        BackupPaths paths,
        ILogger<BackupWorker> logger)
    {
        _backups = backups;
        _trigger = trigger;
        _paths = paths;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Gözləmə və növbəti yoxlama birləşib: istək onu dərhal kəsir, yoxdursa növbəti
        // yoxlama vaxtı gələndə planlı yoxlama keçirilir.
        var nextCheck = DateTime.UtcNow + InitialDelay;
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // Remembering nextCheck across loops means a requested backup does not push the
                // scheduled check later; the remaining wait shrinks each time round.
                var wait = nextCheck - DateTime.UtcNow;
                BackupReason? requested = null;
                // If nextCheck has already passed, the channel is not read and the scheduled check
                // runs straight away.
                if (wait > TimeSpan.Zero)
                {
                    // Gözləyəndə istəyi də dinləyirik.
                    using var timer = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                    // The linked token fires either on shutdown or when the wait runs out; the
                    // catch below tells the two apart through stoppingToken.
                    timer.CancelAfter(wait);
                    try
                    {
                        // A request read here also ends the wait early, for example a shift close
                        // 10 minutes into a 60-minute wait.
                        requested = await _trigger.Reader.ReadAsync(timer.Token);
                    }
                    catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested)
                    {
                        // Vaxt gəldi, istək yoxdur — planlı yoxlamaya keç.
                    }
                }

                if (requested is { } reason)
                {
                    await RunRequestedAsync(reason, stoppingToken);
                    // nextCheck is left alone, so the scheduled check still happens at its
                    // original time after a requested backup.
                    continue;
                }

                await RunOnceAsync(stoppingToken);
                // The interval counts from the end of the check, so a slow backup moves later
                // checks by its own length.
                nextCheck = DateTime.UtcNow + CheckInterval;
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Dayanma.
        }
    }

    /// <summary>Planlı nüsxənin vaxtının çatıb-çatmadığını bir dəfə yoxlayır; çatıbsa
    /// ehtiyat nüsxəni çıxarır. Nüsxə çıxarılıbsa <c>true</c> qaytarır.</summary>
    public async Task<bool> RunOnceAsync(CancellationToken ct)
    {
        if (!_backups.Enabled)
        {
            return false;
        }

        try
        {
            // The service decides whether the daily backup is due; this loop only asks once an
            // hour, so a due backup can start up to CheckInterval late.
            if (!await _backups.IsDueAsync(ct))
            {
                return false;
            }

            await _backups.RunAsync(BackupReason.Daily, ct);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Bir saatlıq yoxlamanı bir səhv səbəbi ilə öldürmək olmaz — növbəti dəfə yenə
            // yoxlanılacaq.
            _logger.LogError(ex, "Avtomatik ehtiyat nüsxədə xəta.");
            return false;
        }
    }

    private async Task RunRequestedAsync(BackupReason reason, CancellationToken ct)
    {
        if (!_backups.Enabled)
        {
            return;
        }

        // Növbə bağlananda qısa gözləyirik ki, ardınca gələn istəklər də eyni nüsxəyə düşsün.
        if (reason == BackupReason.Shift && _paths.ShiftDebounce > TimeSpan.Zero)
        {
            // Cancelling during this delay throws OperationCanceledException, which is not caught
            // here and ends ExecuteAsync as a shutdown.
            await Task.Delay(_paths.ShiftDebounce, ct);
        }

        // Ard-arda gələn istəklər bir nüsxə doğurur: hələ gözləyən istəkləri kənara qoyuruq.
        while (_trigger.Reader.TryRead(out _))
        {
        }

        // Requests queued during the debounce were just drained, so one backup covers them all,
        // whatever their reasons.
        try
        {
            await _backups.RunAsync(reason, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Nüsxənin xətası xidməti dayandırmamalıdır — planlı yoxlama növbəti dəfə yenə
            // işləyəcək.
            _logger.LogError(ex, "Ehtiyat nüsxədə xəta ({Reason}).", reason);
        }
    }
}
