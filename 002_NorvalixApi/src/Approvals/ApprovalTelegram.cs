using Norvalix.Api.Telegram;

namespace Norvalix.Api.Approvals;

/// <summary>
/// Sends a new request with approve/reject buttons to every chat that may approve, and after the
/// decision edits those messages to show the result without buttons.
/// </summary>
public sealed class ApprovalTelegram(TelegramSettingsStore store, TelegramMessages messages, TelegramSender sender)
{
    public async Task HandleAsync(ApprovalWork work, CancellationToken ct)
    {
        var config = await store.GetAsync(ct);
        // With no bot configured nothing is sent, and TelegramFailed is left unset.
        if (!config.Configured) return;
        var entry = work.Entry;

        if (!work.Decided)
        {
            var sent = false;
            foreach (var chat in config.Chats.Where(c => c.CanApprove))
            {
                // Each chat gets texts in its own language, or the store default when it has none.
                var language = chat.Language ?? store.DefaultLanguage;
                var texts = TelegramTexts.For(language);
                var message = await sender.SendAsync(config.BotToken!, chat.ChatId, messages.Approval(entry, texts),
                    TelegramMessages.ApprovalButtons(entry.Id, texts), ct);
                // A null result means this chat did not get the message; it is skipped and nothing
                // is recorded for it.
                if (message is null) continue;
                sent = true;
                // Messages is guarded by Gate because the decision step reads the same list.
                lock (entry.Gate) entry.Messages.Add(new SentMessage(chat.ChatId, message.MessageId, language));
            }
            // Also set when no chat can approve, since then nothing is sent.
            if (!sent) entry.TelegramFailed = true;
            return;
        }

        List<SentMessage> targets;
        // Copy under the lock, then edit outside it; an await cannot appear inside a lock block.
        lock (entry.Gate) targets = [.. entry.Messages];
        foreach (var m in targets)
            await sender.EditAsync(config.BotToken!, m.ChatId, m.MessageId, messages.Approval(entry, TelegramTexts.For(m.Language)), ct);
    }
}
