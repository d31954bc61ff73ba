using System.Collections.Generic;

namespace Norvalix.Api.Telegram;

/// <summary>Teleqramın inline klaviaturası.</summary>
public sealed record TgInlineKeyboardMarkup(
    IReadOnlyList<IReadOnlyList<TgInlineKeyboardButton>> InlineKeyboard);
