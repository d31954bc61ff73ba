/*
 * Renders one batch of events once and sends each resulting message to every chat whose
 * Notifications contain that message's channel, in the chat's language or the store default.
 */
namespace Norvalix.Api.Telegram;

/// <summary>Sends rendered event notifications to every chat subscribed to their channel.</summary>
public sealed class TelegramEventSender(TelegramSettingsStore store, TelegramEventRenderer renderer, TelegramSender sender)
{
    public async Task SendAsync(IReadOnlyList<TelegramEvent> events, CancellationToken ct)
    {
        var config = await store.GetAsync(ct);
        // With no bot token or no linked chats, nothing is rendered.
        if (!config.Configured || config.Chats.Count == 0) return;

        foreach (var message in await renderer.RenderAsync(events, ct))
            foreach (var chat in config.Chats.Where(c => c.Notifications.Contains(message.Notification)))
                await sender.SendAsync(config.BotToken!, chat.ChatId,
                    message.Text(TelegramTexts.For(chat.Language ?? store.DefaultLanguage)), null, ct);
    }
}
