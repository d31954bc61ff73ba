namespace Norvalix.Api.Telegram;

/// <summary>Bot configuration, stored as JSON in setting <c>telegram</c>.</summary>
public sealed record TelegramConfig(
    string? BotToken,
    long? BotId,
    string? BotUserName,
    string? BotName,
    IReadOnlyList<TelegramChatSettings> Chats)
{
    public static readonly TelegramConfig Empty = new(null, null, null, null, []);

    public bool Configured => !string.IsNullOrEmpty(BotToken);

    public TelegramChatSettings? Chat(long chatId) => Chats.FirstOrDefault(c => c.ChatId == chatId);
}

/// <summary>One linked chat. Language null means the store default.</summary>
public sealed record TelegramChatSettings(
    long ChatId,
    string? Title,
    string? Type,
    string? Language,
    IReadOnlyList<string> Notifications,
    bool CanApprove,
    DateTimeOffset LinkedAtUtc);

/// <summary>Notification channels a chat can subscribe to, in display order.</summary>
public static class TelegramNotifications
{
    public static readonly IReadOnlyList<string> All =
        ["shiftOpened", "shiftClosed", "stockDocuments", "products", "returns", "money"];
}
