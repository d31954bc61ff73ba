namespace Norvalix.Api.Telegram;

/// <summary>
/// Hazırlanmış Telegram mesajı: bildiriş növü və mətnləri qəbul edib mesajı quran funksiya.
/// </summary>
public sealed record RenderedMessage(
    string Notification,
    Func<TelegramTexts, string> Text);
