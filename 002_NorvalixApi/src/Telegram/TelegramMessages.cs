/*
 * Builds the HTML text and buttons for Telegram messages. Small formatters for money, quantity,
 * percent and local time feed the approval message, which stacks optional detail lines and then
 * adds one status line. Localised words come from the TelegramTexts argument, and user-supplied
 * strings go through H. Times are converted with the injected TimeProvider's local zone, so the
 * clock and zone can be swapped together.
 */
using System.Globalization;
using Norvalix.Api.Approvals;

namespace Norvalix.Api.Telegram;

/// <summary>Mesaj mətnləri və görünüşü.</summary>
public sealed class TelegramMessages(TimeProvider time)
{
    /// <summary>Düymə verisinin prefiksləri.</summary>
    public const string ApprovePrefix = "approve:";
    /// <summary>
    /// Each button's callback data is one of these prefixes followed by the approval Guid, as built
    /// in ApprovalButtons.
    /// </summary>
    public const string RejectPrefix = "reject:";

    /// <summary>Vaxt — həmişə mağazanın yerli saatı.</summary>
    public string Time(DateTimeOffset utc) =>
        TimeZoneInfo.ConvertTime(utc, time.LocalTimeZone).ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// Hour and minute only; it is appended to the decision line of a message that already shows
    /// the full date.
    /// </summary>
    public string Clock(DateTimeOffset utc) =>
        TimeZoneInfo.ConvertTime(utc, time.LocalTimeZone).ToString("HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// Rounds to two places with halves away from zero, then formats with Numbers. For example,
    /// 1234.565 becomes "1 234,57 ₼" and −5 becomes "−5,00 ₼".
    /// </summary>
    public static string Money(decimal value) =>
        Math.Round(value, 2, MidpointRounding.AwayFromZero).ToString("#,0.00", Numbers) + " ₼";

    /// <summary>
    /// Only positive values get "+"; zero has no sign, and negatives take the minus sign from
    /// Numbers.
    /// </summary>
    public static string SignedMoney(decimal value) => value > 0 ? "+" + Money(value) : Money(value);

    public static string Qty(decimal value)
    {
        // Rounds to three places first, so 2.0004 becomes 2.000 and prints as "2", while 1.25
        // prints as "1,25".
        var v = Math.Round(value, 3, MidpointRounding.AwayFromZero);
        return v == decimal.Truncate(v) ? v.ToString("#,0", Numbers) : v.ToString("#,0.###", Numbers);
    }

    /// <summary>
    /// Uses Math.Round's default midpoint rule (to even), unlike Money, so 12.345 gives "12,34%"
    /// and 10.00 gives "10%".
    /// </summary>
    public static string Percent(decimal value) => Math.Round(value, 2).ToString("0.##", Numbers) + "%";

    /// <summary>HTML-də istifadəçi mətni — yalnız bu üç simvol qadağandır.</summary>
    public static string H(string? text) =>
        (text ?? string.Empty).Replace("&", "&amp;", StringComparison.Ordinal)
            .Replace("<", "&lt;", StringComparison.Ordinal)
            .Replace(">", "&gt;", StringComparison.Ordinal);

    /// <summary>
    /// Only null entries are dropped; an empty string still yields a blank line.
    /// </summary>
    public static string Lines(params string?[] lines) => string.Join('\n', lines.Where(l => l is not null));

    /// <summary>
    /// Returns null for a blank actor, so Lines leaves the line out entirely.
    /// </summary>
    public static string? By(string? actor) => string.IsNullOrWhiteSpace(actor) ? null : $"👤 {H(actor)}";

    /// <summary>
    /// The store name is appended, escaped, only when it is not blank; the timestamp is the current
    /// time.
    /// </summary>
    public string Test(TelegramTexts t, string? storeName) => Lines(
        "🔔 <b>DaldaBex</b>" + (string.IsNullOrWhiteSpace(storeName) ? string.Empty : " · " + H(storeName)),
        t.TestText, $"🕒 {Time(time.GetUtcNow())}");

    /// <summary>
    /// A blank store name is passed on as null rather than as an empty string.
    /// </summary>
    public static string Linked(TelegramTexts t, string? storeName) => t.Linked(string.IsNullOrWhiteSpace(storeName) ? null : H(storeName));

    /// <summary>Təsdiq düymələri.</summary>
    public static TgInlineKeyboardMarkup ApprovalButtons(Guid id, TelegramTexts t) => new([
        [new TgInlineKeyboardButton(t.ApproveButton, ApprovePrefix + id), new TgInlineKeyboardButton(t.RejectButton, RejectPrefix + id)]]);

    public string Approval(ApprovalEntry e, TelegramTexts t)
    {
        var d = e.Details;
        // The quantity line appears only when Quantity is set, and the arrow only when NewQuantity
        // is also set; 5 and 3 give "5 → <b>3</b>".
        var change = d.Quantity is { } q ? $"🔢 {t.Quantity}: {Qty(q)}" + (d.NewQuantity is { } n ? $" → <b>{Qty(n)}</b>" : string.Empty) : null;

        // Every detail that is absent becomes null and is skipped by Lines. Values from the entry
        // are escaped with H; texts from TelegramTexts are inserted as they are.
        var head = Lines(
            "🔐 <b>" + t.ApprovalRequested + "</b>",
            $"❓ {t.Operation}: <b>{t.Kind(e.Kind)}</b>",
            d.ProductName is not null ? $"📦 {t.Product}: <b>{H(d.ProductName)}</b>" : null,
            change,
            d.SaleNumber is not null ? $"🧾 {t.Receipt}: <b>{H(d.SaleNumber)}</b>" : null,
            d.Percent is { } pct ? $"🏷 {t.Discount}: <b>{Percent(pct)}</b>" : null,
            d.Lines is { } lineCount ? "📋 " + t.Lines(lineCount) : null,
            d.Amount is { } amount ? $"💰 {t.Amount}: <b>{Money(amount)}</b>" : null,
            d.Total is { } grand ? "🧾 " + t.Total + ": " + Money(grand) : null,
            e.TerminalLabel is not null ? "🏪 " + t.Terminal + ": " + H(e.TerminalLabel) : null,
            e.RequestedByName is not null ? "👤 " + t.Cashier + ": " + H(e.RequestedByName) : null,
            "🕒 " + Time(e.CreatedAtUtc));

        // The decision time is added only when DecidedAtUtc has a value.
        var decided = e.DecidedAtUtc is { } at ? " · " + Clock(at) : string.Empty;

        // Any status not listed falls to the last arm, which shows the answer window in whole
        // minutes (the cast truncates). Expired shows neither who decided nor when.
        var result = e.Status switch
        {
            ApprovalStatus.Approved => "✅ <b>" + t.Approved + "</b>" + DecidedBy(e, t) + decided,
            ApprovalStatus.Rejected => "❌ <b>" + t.Rejected + "</b>" + DecidedBy(e, t) + decided,
            ApprovalStatus.Expired => "⌛ <b>" + t.Expired + "</b>",
            ApprovalStatus.Cancelled => "🚫 <b>" + t.Cancelled + "</b>" + decided,
            _ => t.AnswerWithin((int)ApprovalService.Timeout.TotalMinutes),
        };
        // A blank line separates the details from the status line.
        return head + "\n\n" + result;
    }

    /// <summary>Nəticə sətri — kim və necə qərar verdi.</summary>
    private static string DecidedBy(ApprovalEntry e, TelegramTexts t)
    {
        // An unrecognised channel gives null, so no parentheses are added.
        var via = e.DecidedVia switch { ApprovalVia.Telegram => t.ViaTelegram, ApprovalVia.Password => t.ViaPassword, _ => null };
        var who = e.DecidedBy is null ? string.Empty : " · " + H(e.DecidedBy);
        return via is null ? who : who + " (" + via + ")";
    }

    /// <summary>
    /// Comma decimal separator, space as group separator, and the U+2212 minus sign instead of a
    /// hyphen.
    /// </summary>
    private static readonly NumberFormatInfo Numbers = new()
    {
        NumberDecimalSeparator = ",",
        NumberGroupSeparator = " ",
        NegativeSign = "−",
    };
}
