using Microsoft.Extensions.Options;
using Norvalix.Api.Options;

namespace Norvalix.Api.Telegram;

/// <summary>
/// Sends and edits bot messages, retrying transient failures (Telegram:SendAttempts,
/// RetryDelayMilliseconds). A final failure is logged, not thrown, so one chat never stops the others.
/// </summary>
public sealed class TelegramSender(TelegramClient client, IOptions<NorvalixOptions> options, ILogger<TelegramSender> logger)
{
    /// <summary>The sent message, or null when it could not be sent.</summary>
    public Task<TgMessage?> SendAsync(string token, long chatId, string html, TgInlineKeyboardMarkup? markup, CancellationToken ct) =>
        RetryAsync<TgMessage?>(async () => await client.SendMessageAsync(token, chatId, html, markup, ct), "sendMessage", chatId, ct);

    /// <summary>Replaces the text and removes the buttons; false when it failed.</summary>
    public Task<bool> EditAsync(string token, long chatId, long messageId, string html, CancellationToken ct) =>
        RetryAsync(async () => { await client.EditMessageTextAsync(token, chatId, messageId, html, null, ct); return true; },
            "editMessageText", chatId, ct);

    private async Task<T?> RetryAsync<T>(Func<Task<T>> call, string method, long chatId, CancellationToken ct)
    {
        var o = options.Value.Telegram;
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return await call();
            }
            catch (Exception e) when (TelegramClient.IsTransient(e) && attempt < o.SendAttempts && !ct.IsCancellationRequested)
            {
                await Task.Delay(o.RetryDelayMilliseconds, ct);
            }
            catch (Exception e) when (TelegramClient.IsTelegramError(e))
            {
                logger.LogWarning(e, "Telegram {Method} alınmadı (çat {ChatId})", method, chatId);
                return default;
            }
        }
    }
}
