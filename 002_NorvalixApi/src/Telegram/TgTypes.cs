namespace Norvalix.Api.Telegram;

// Bot API shapes read and written with TelegramClient.Json (snake_case, nulls left out).

/// <summary>One incoming update: a chat message or a button press.</summary>
public sealed record TgUpdate(long UpdateId, TgMessage? Message, TgCallbackQuery? CallbackQuery);

public sealed record TgMessage(long MessageId, TgChat Chat, TgUser? From, string? Text);

public sealed record TgChat(long Id, string Type, string? Title, string? Username, string? FirstName, string? LastName)
{
    /// <summary>Group title; for a private chat the person's name or user name.</summary>
    public string? DisplayTitle => Title ?? Name(FirstName, LastName) ?? Username;

    internal static string? Name(string? first, string? last) =>
        string.Join(' ', new[] { first, last }.Where(s => !string.IsNullOrWhiteSpace(s))) is { Length: > 0 } n ? n : null;
}

public sealed record TgUser(long Id, bool IsBot, string FirstName, string? LastName, string? Username)
{
    /// <summary>"First Last", or "@username" when there is no name.</summary>
    public string DisplayName => TgChat.Name(FirstName, LastName) ?? "@" + Username;
}

public sealed record TgCallbackQuery(string Id, TgUser From, TgMessage? Message, string? Data);

public sealed record TgLinkPreviewOptions(bool IsDisabled);

public sealed record TgInlineKeyboardButton(string Text, string CallbackData);
