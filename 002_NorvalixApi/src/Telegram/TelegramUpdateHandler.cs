using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Norvalix.Api.Approvals;
using Norvalix.Api.Auditing;
using Norvalix.Api.Business;
using Norvalix.Api.Data;
using Norvalix.Core.Entities;

namespace Norvalix.Api.Telegram;

/// <summary>
/// Gələn Telegram yeniləmələrini emal edir: <c>/start KOD</c> çatı əlaqələndirir, inline
/// düymələr isə sorğuya cavab verir.
/// </summary>
public sealed class TelegramUpdateHandler(
    TelegramSettingsStore store,
    TelegramClient client,
    TelegramLinkCodes linkCodes,
    ApprovalService approvals,
    CompanySettingsStore company,
    AuditLogger audit,
    NorvalixDbContext db,
    TimeProvider time,
    ILogger<TelegramUpdateHandler> logger)
{
    /// <summary>
    /// Entry point for one update. A callback query takes precedence over a message, and an
    /// unconfigured bot ignores every update.
    /// </summary>
    public async Task HandleAsync(TgUpdate update, CancellationToken ct)
    {
        var config = await store.GetAsync(ct);
        if (!config.Configured)
        {
            return;
        }

        if (update.CallbackQuery is { } callback)
        {
            await HandleCallbackAsync(config, callback, ct);
            return;
        }

        if (update.Message is { } message)
        {
            await HandleMessageAsync(config, message, ct);
        }
    }

    private async Task HandleMessageAsync(TelegramConfig config, TgMessage message, CancellationToken ct)
    {
        // Splits into at most three parts, so parts[1] is the code and any further text stays in
        // parts[2]. Empty or null text yields no parts.
        var parts = (message.Text ?? string.Empty).Split(' ', 3,
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Accepts both "/start" and the bot-addressed form "/start@name" used in groups. Any other
        // text is ignored without a reply.
        if (parts.Length == 0 || parts[0] != "/start" && !parts[0].StartsWith("/start@", StringComparison.Ordinal))
        {
            return;
        }

        var existing = config.Chat(message.Chat.Id);
        // The reply language is read before linking, so a newly linked chat gets the store
        // default.
        var texts = TelegramTexts.For(existing?.Language ?? store.DefaultLanguage);

        if (parts.Length < 2)
        {
            // Kodsuz /start: əlaqəsiz çata kömək mətni, əlaqəli çata isə artıq əlaqəli olduğu bildirilir.
            await ReplyAsync(config, message.Chat.Id, existing is null ? texts.StartHelp : texts.AlreadyLinked, ct);
            return;
        }

        // The code is consumed before the chat is stored. An invalid or already used code leaves
        // the settings untouched.
        if (!linkCodes.TryConsume(parts[1]))
        {
            await ReplyAsync(config, message.Chat.Id, texts.LinkCodeInvalid, ct);
            return;
        }

        // Titles are cut to 128 characters. A title of 200 characters keeps its first 128.
        var title = message.Chat.DisplayTitle is { Length: > 128 } longTitle
            ? longTitle[..128]
            : message.Chat.DisplayTitle;
        var now = time.GetUtcNow();
        // The chat list is copied and the config is replaced through a with-expression instead of
        // being mutated in place.
        await store.UpdateAsync(c =>
        {
            var chats = c.Chats.ToList();
            var position = chats.FindIndex(x => x.ChatId == message.Chat.Id);
            if (position >= 0)
            {
                // Çat artıq əlaqəlidirsə onun sazlamaları saxlanılır, yalnız başlıq və tip yenilənir.
                chats[position] = chats[position] with { Title = title, Type = message.Chat.Type };
            }
            else
            {
                // A new chat gets every notification enabled but approval turned off (false) until
                // that is changed.
                chats.Add(new TelegramChatSettings(
                    message.Chat.Id, title, message.Chat.Type, store.DefaultLanguage,
                    TelegramNotifications.All, false, now));
            }

            return c with { Chats = chats };
        }, ct);

        // Relinking an existing chat with a valid code still spends the code and refreshes its
        // title, but writes no audit entry.
        if (existing is not null)
        {
            await ReplyAsync(config, message.Chat.Id, texts.AlreadyLinked, ct);
            return;
        }

        audit.Add(AuditActions.TelegramChatLinked, null, "telegram:" + (message.From?.DisplayName ?? title),
            "TelegramChat", message.Chat.Id.ToString(CultureInfo.InvariantCulture),
            new { title, type = message.Chat.Type });
        // Audit entries are only staged by Add, and this save persists them.
        await db.SaveChangesAsync(ct);

        var storeName = (await company.GetAsync(ct)).Name;
        await ReplyAsync(config, message.Chat.Id, TelegramMessages.Linked(texts, storeName), ct);
    }

    private async Task HandleCallbackAsync(TelegramConfig config, TgCallbackQuery callback, CancellationToken ct)
    {
        var token = config.BotToken;
        // A callback with no message has no chat to check, so it falls through to the NotAllowed
        // reply.
        var chat = callback.Message?.Chat is { } c ? config.Chat(c.Id) : null;
        var texts = TelegramTexts.For(chat?.Language ?? store.DefaultLanguage);

        // Only linked chats with CanApprove may decide. Every other press is logged with chat and
        // user ids and gets a refusal.
        if (chat is null || !chat.CanApprove)
        {
            logger.LogWarning("Telegram: icazə hüququ olmayan çatdan düymə basıldı (çat {ChatId}, istifadəçi {UserId})",
                callback.Message?.Chat.Id, callback.From.Id);
            await AnswerAsync(token, callback, texts.NotAllowed, ct);
            return;
        }

        var data = callback.Data ?? string.Empty;
        bool approve;
        string idText;
        // Callback data is "approve:<guid>" or "reject:<guid>", matched case-sensitively.
        if (data.StartsWith(TelegramMessages.ApprovePrefix, StringComparison.Ordinal))
        {
            approve = true;
            idText = data[TelegramMessages.ApprovePrefix.Length..];
        }
        else if (data.StartsWith(TelegramMessages.RejectPrefix, StringComparison.Ordinal))
        {
            approve = false;
            idText = data[TelegramMessages.RejectPrefix.Length..];
        }
        else
        {
            await AnswerAsync(token, callback, texts.UnknownCommand, ct);
            return;
        }

        // An id that does not parse gets the same reply as a request that does not exist.
        if (!Guid.TryParse(idText, out var requestId))
        {
            await AnswerAsync(token, callback, texts.RequestNotFound, ct);
            return;
        }

        var decision = await approvals.DecideAsync(requestId, approve, ApprovalVia.Telegram,
            callback.From.DisplayName, null, null, ct, new { chat.ChatId, chat.Title });
        var answer = decision.Outcome switch
        {
            DecisionOutcome.Decided => approve ? texts.AnswerApproved : texts.AnswerRejected,
            DecisionOutcome.NotPending => decision.Entry?.Status == ApprovalStatus.Expired
                ? texts.RequestExpired
                : texts.AlreadyDecided,
            _ => texts.RequestNotFound,
        };
        await AnswerAsync(token, callback, answer, ct);
    }

    private Task ReplyAsync(TelegramConfig config, long chatId, string html, CancellationToken ct) =>
        SafeAsync(() => client.SendMessageAsync(config.BotToken, chatId, html, null, ct), "sendMessage");

    private Task AnswerAsync(string token, TgCallbackQuery callback, string text, CancellationToken ct) =>
        SafeAsync(() => client.AnswerCallbackQueryAsync(token, callback.Id, text, ct), "answerCallbackQuery");

    /// <summary>
    /// Telegram xətası yeniləmə emalını çökdürməməlidir: xəta yalnız log-a yazılır.
    /// </summary>
    private async Task SafeAsync(Func<Task> call, string method)
    {
        // Only errors that IsTelegramError recognises are swallowed. Anything else, including
        // cancellation if it is not classed that way, still propagates.
        try
        {
            await call();
        }
        catch (Exception ex) when (TelegramClient.IsTelegramError(ex))
        {
            logger.LogWarning(ex, "Telegram {Method} alınmadı", method);
        }
    }
}
