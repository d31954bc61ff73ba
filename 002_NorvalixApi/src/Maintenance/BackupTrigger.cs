using System.Threading.Channels;

namespace Norvalix.Api.Maintenance;

/// <summary>
/// Hadisələr nəql edilən hadisəni dərhal nüsxə istəyinə çevirən körpü.
/// <para>
/// Kanal məhdud və <c>DropWrite</c> rejimindədir: kanal doludursa gələn yeni istəklər atılır.
/// Qəbz dərhal çıxdığı üçün kassa xətti nüsxənin bitməsini gözləmir. Atılan istəyin
/// əvəzini növbəti gündəlik yoxlama çıxarır.
/// </para>
/// </summary>
public sealed class BackupTrigger
{
    /// <summary>İstəyin gedəcəyi kanalın məhdud uzunluğu.</summary>
    private readonly Channel<BackupReason> _channel = Channel.CreateBounded<BackupReason>(
        new BoundedChannelOptions(capacity: 16)
        {
            FullMode = BoundedChannelFullMode.DropWrite,
            SingleReader = true,
        });

    /// <summary>
    /// The single reader is BackupWorker, which matches SingleReader = true; a second consumer
    /// would break that assumption.
    /// </summary>
    internal ChannelReader<BackupReason> Reader => _channel.Reader;

    /// <summary>Nüsxə istəyi verir və dərhal qayıdır — heç vaxt gözləmir. Kanal dolubsa
    /// istək atılır; növbəti gündəlik yoxlama əvəzini çıxarır.</summary>
    public void Request(BackupReason reason)
    {
        // The TryWrite result is ignored, so the caller never learns that a full channel dropped
        // the request; only the next scheduled check covers it.
        _channel.Writer.TryWrite(reason);
    }

    /// <summary>Çatdırılmış hadisələrdə növbənin bağlanması varsa nüsxə istəyir.</summary>
    public void OnStoreEvents(IReadOnlyList<Api.Telegram.TelegramEvent> events)
    {
        // A batch with several shift closures still queues only one request.
        if (events.Any(e => e is Api.Telegram.ShiftClosedEvent))
        {
            Request(BackupReason.Shift);
        }
    }
}
