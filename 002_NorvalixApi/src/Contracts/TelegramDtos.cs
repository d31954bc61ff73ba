/*
 * Immutable records carrying Telegram bot status, each linked chat's language, notification and
 * approval settings, the bot token submission and chat-link codes.
 */
namespace Norvalix.Api.Contracts;

public sealed record TelegramStatusDto(
    bool Configured,
    string? BotUserName,
    string? BotName,
    IReadOnlyList<TelegramChatDto> Chats,
    bool PollingEnabled,
    DateTimeOffset? LastOkAtUtc,
    DateTimeOffset? LastErrorAtUtc,
    bool Failing,
    string? DefaultLanguage,
    IReadOnlyList<string> NotificationTypes);

public sealed record TelegramChatDto(
    long ChatId,
    string? Title,
    string? Type,
    string? Language,
    IReadOnlyList<string> Notifications,
    bool CanApprove,
    DateTimeOffset LinkedAtUtc);

public sealed record TelegramTokenRequest(string BotToken);
/// <summary>
/// A link code comes with its URL and a UTC expiry instant.
/// </summary>
public sealed record TelegramLinkResponse(string Code, string Url, DateTimeOffset ExpiresAtUtc);
