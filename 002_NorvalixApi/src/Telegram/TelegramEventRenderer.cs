/*
 * Turns queued Telegram events into notifications, each pairing a notification key with a function
 * that builds the text from the recipient's language texts. The public RenderAsync walks the
 * events in order and sends each one to a type-specific renderer. That renderer reads the rows it
 * needs once, without tracking, and returns a closure over those values, so the text can be built
 * for any number of languages with no further queries. Price changes above PriceChangesPerMessage
 * are held back and sent as one summary at the end. Events whose row is gone, or whose kind has no
 * case, produce nothing.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Norvalix.Api.Controllers;
using Norvalix.Api.Data;
using Norvalix.Core.Entities;

namespace Norvalix.Api.Telegram;

/// <summary>
/// Превращает события очереди в готовые уведомления. Текст собирается функцией от языка
/// получателя, поэтому данные из базы читаются один раз на событие.
/// </summary>
public sealed class TelegramEventRenderer(NorvalixDbContext db, TelegramMessages fmt)
{
    /// <summary>
    /// Сколько изменений цен уходят отдельными уведомлениями. Если их больше, они уходят
    /// одним сводным сообщением.
    /// </summary>
    public const int PriceChangesPerMessage = 3;

    /// <summary>Сколько строк перечислить в списке — дальше «и ещё N».</summary>
    private const int ListLimit = 10;

    /// <summary>
    /// Уведомления идут в том же порядке, что и события; события без уведомления пропускаются.
    /// Отрисовка идёт по очереди: один <see cref="NorvalixDbContext"/> не допускает параллельных запросов.
    /// </summary>
    public async Task<IReadOnlyList<RenderedMessage>> RenderAsync(IReadOnlyList<TelegramEvent> events, CancellationToken ct)
    {
        var result = new List<RenderedMessage>();
        // Price events are collected up front so the count is known before the loop decides
        // whether to skip them. With 4 price events, all four are skipped and one summary is
        // appended after every other message, not where the first price event stood. With exactly
        // 3, each one is rendered on its own.
        var prices = events.OfType<PriceChangedEvent>().ToList();
        foreach (var e in events)
        {
            if (e is PriceChangedEvent && prices.Count > PriceChangesPerMessage) continue;
            // Awaited one at a time on purpose; starting these renders together would run parallel
            // queries on the single context.
            var text = await RenderAsync(e, ct);
            // A null function means this event yields no notification, so nothing is added and
            // later messages keep their relative order.
            if (text is not null) result.Add(new RenderedMessage(e.Notification, text));
        }

        // The summary is filed under the fixed key "products", not under each event's own
        // Notification.
        if (prices.Count > PriceChangesPerMessage)
            result.Add(new("products", t => PricesChanged(t, prices)));

        return result;
    }

    /// <summary>Функция отрисовки под конкретного получателя: <c>null</c> — уведомления нет.</summary>
    private async Task<Func<TelegramTexts, string>?> RenderAsync(TelegramEvent e, CancellationToken ct) => e switch
    {
        ShiftOpenedEvent shift => await ShiftOpenedAsync(shift, ct),
        ShiftClosedEvent shift => await ShiftClosedAsync(shift, ct),
        StockDocumentEvent doc => await DocumentAsync(doc, ct),
        ProductRemovedEvent removed => t => TelegramMessages.Lines(
            removed.Deleted ? $"🗑 <b>{t.ProductDeleted}</b>" : $"⛔ <b>{t.ProductDeactivated}</b>",
            $"📦 <b>{TelegramMessages.H(removed.Name)}</b>"
                + (removed.Sku is null ? "" : " · " + t.Sku + ": " + TelegramMessages.H(removed.Sku)),
            $"🏷 {t.Price}: {TelegramMessages.Money(removed.SalePrice)}",
            TelegramMessages.By(removed.Actor),
            "🕒 " + fmt.Time(removed.AtUtc)),
        PriceChangedEvent price => t => TelegramMessages.Lines(
            "🏷 <b>" + t.PriceChanged + "</b>",
            "📦 <b>" + TelegramMessages.H(price.Name) + "</b>",
            $"💰 {TelegramMessages.Money(price.OldPrice)} → <b>{TelegramMessages.Money(price.NewPrice)}</b>"
                + Change(price.OldPrice, price.NewPrice),
            TelegramMessages.By(price.Actor),
            "🕒 " + fmt.Time(price.AtUtc)),
        SaleReturnEvent ret => await ReturnAsync(ret, ct),
        MoneyOutEvent expense => await MoneyOutAsync(expense, ct),
        _ => null,
    };

    /// <summary>
    /// Called only when there are more than PriceChangesPerMessage prices, so the list is never
    /// empty and prices[0] is present. The actor and time come from the first event only.
    /// </summary>
    private string PricesChanged(TelegramTexts t, IReadOnlyList<PriceChangedEvent> prices)
    {
        // The header counts every change, while the bullet list stops at ListLimit. With 14
        // changes there are 10 bullets and then AndMore(4).
        var lines = new List<string> { "🏷 <b>" + t.PricesChanged(prices.Count) + "</b>" };
        lines.AddRange(prices.Take(ListLimit).Select(p =>
            $"• {TelegramMessages.H(p.Name)}: {TelegramMessages.Money(p.OldPrice)} → <b>{TelegramMessages.Money(p.NewPrice)}</b>"));
        if (prices.Count > ListLimit) lines.Add(t.AndMore(prices.Count - ListLimit));
        lines.Add(TelegramMessages.By(prices[0].Actor));
        lines.Add("🕒 " + fmt.Time(prices[0].AtUtc));
        return TelegramMessages.Lines(lines.ToArray());
    }

    /// <summary>На сколько процентов подорожало/подешевело.</summary>
    private static string Change(decimal oldPrice, decimal newPrice)
    {
        // A zero or negative old price has no meaningful percentage and would divide by zero, so
        // no suffix is shown.
        if (oldPrice <= 0) return "";
        // Worked example: 200 → 250 gives 50 / 200 × 100 = 25.0, shown as "+" and the formatted
        // 25. A drop from 200 to 190 gives −5.0, shown with the "−" sign and the absolute value
        // 5.0.
        var pct = Math.Round((newPrice - oldPrice) / oldPrice * 100, 1);
        // Rounding is to one decimal place, so a change smaller than about 0.05% becomes 0 and no
        // suffix is added.
        if (pct == 0) return "";
        return " (" + (pct > 0 ? "+" : "−") + TelegramMessages.Percent(Math.Abs(pct)) + ")";
    }

    private async Task<Func<TelegramTexts, string>?> ShiftOpenedAsync(ShiftOpenedEvent e, CancellationToken ct)
    {
        var shift = await db.Shifts.AsNoTracking().Include(s => s.Terminal)
            .SingleOrDefaultAsync(s => s.Id == e.ShiftId, ct);
        if (shift is null) return null;                                         // сеанс успел быть удалён

        return t => TelegramMessages.Lines(
            "🟢 <b>" + t.ShiftOpened + "</b>",
            $"🏪 {t.Terminal}: <b>{TelegramMessages.H(TerminalLabel(shift.Terminal))}</b> · {t.ShiftNumber(shift.Number)}",
            $"👤 {t.Cashier}: {TelegramMessages.H(shift.OpenedByName ?? e.Actor ?? "—")}",
            $"💵 {t.OpeningCash}: <b>{TelegramMessages.Money(shift.OpeningCash)}</b>",
            "🕒 " + fmt.Time(shift.OpenedAtUtc));
    }

    private async Task<Func<TelegramTexts, string>?> ShiftClosedAsync(ShiftClosedEvent e, CancellationToken ct)
    {
        var shift = await db.Shifts.AsNoTracking().Include(s => s.Terminal)
            .SingleOrDefaultAsync(s => s.Id == e.ShiftId, ct);
        // Both a missing shift and a shift with no close time give no message. The pattern also
        // binds closedAt for the time range line.
        if (shift?.ClosedAtUtc is not { } closedAt) return null;

        // The same totals as the POS shift report; returns are subtracted from each payment
        // method.
        var summary = (await PosController.SummariesAsync(db, [shift], ct))[shift.Id];

        // A stored expected cash value wins. Otherwise it is opening cash plus cash sales, e.g.
        // 500 + 1200 = 1700. A counted amount of 1650 then shows a difference of −50.
        var expected = shift.ExpectedCash ?? shift.OpeningCash + summary.CashTotal;

        // Rows that do not apply are passed as null: credit when it is zero, discounts when there
        // are none, and counted cash when none was entered.
        return t => TelegramMessages.Lines(
            "🔴 <b>" + t.ShiftClosed + "</b>",
            $"🏪 {t.Terminal}: <b>{TelegramMessages.H(TerminalLabel(shift.Terminal))}</b> · {t.ShiftNumber(shift.Number)}",
            $"👤 {t.Cashier}: {TelegramMessages.H(shift.ClosedByName ?? e.Actor ?? "—")}",
            $"🕒 {fmt.Time(shift.OpenedAtUtc)} – {fmt.Clock(closedAt)}",
            "",
            $"🛒 {t.Sales}: <b>{TelegramMessages.Money(summary.SalesTotal)}</b> · {t.Receipts(summary.SalesCount)}",
            "💵 " + t.Payment(PaymentMethod.Cash) + ": " + TelegramMessages.Money(summary.CashTotal),
            "💳 " + t.Payment(PaymentMethod.Card) + ": " + TelegramMessages.Money(summary.CardTotal),
            summary.CreditTotal != 0 ? "📒 " + t.Payment(PaymentMethod.Credit) + ": " + TelegramMessages.Money(summary.CreditTotal) : null,
            $"↩️ {t.Returns}: {TelegramMessages.Money(summary.ReturnsTotal)} · {t.Receipts(summary.ReturnsCount)}",
            summary.DiscountTotal > 0 ? "🏷 " + t.Discounts + ": " + TelegramMessages.Money(summary.DiscountTotal) : null,
            $"📊 {t.Net}: <b>{TelegramMessages.Money(summary.NetTotal)}</b>",
            "",
            "💼 " + t.ExpectedCash + ": " + TelegramMessages.Money(expected),
            shift.ClosingCash is { } counted
                ? $"🧮 {t.CountedCash}: {TelegramMessages.Money(counted)} · {t.Difference}: "
                  + $"<b>{TelegramMessages.SignedMoney(counted - expected)}</b>"
                : null);
    }

    private async Task<Func<TelegramTexts, string>?> DocumentAsync(StockDocumentEvent e, CancellationToken ct)
    {
        var doc = await db.StockDocuments.AsNoTracking()
            .Include(d => d.Warehouse).Include(d => d.TargetWarehouse).Include(d => d.Counterparty)
            .SingleOrDefaultAsync(d => d.Id == e.DocumentId, ct);
        if (doc is null) return null;

        // Only the number of lines is needed, so it is counted in the database instead of loading
        // the lines.
        var lineCount = await db.StockDocumentLines.CountAsync(l => l.DocumentId == doc.Id, ct);
        // A cancelled document always gets the cancel icon whatever its type. Any type not listed,
        // that is a supplier return, gets the return arrow.
        var icon = e.Cancelled ? "❌" : doc.Type switch
        {
            StockDocumentType.Receipt or StockDocumentType.OpeningBalance => "📦",
            StockDocumentType.WriteOff => "🗑",
            StockDocumentType.Transfer or StockDocumentType.BranchTransferOut or StockDocumentType.BranchTransferIn => "🔁",
            StockDocumentType.Inventory => "📋",
            _ => "↩️",
        };
        // Only a plain Transfer shows source → target. Branch transfers show just the document's
        // own warehouse.
        var warehouse = doc.Type == StockDocumentType.Transfer
            ? TelegramMessages.H(doc.Warehouse?.Name) + " → " + TelegramMessages.H(doc.TargetWarehouse?.Name)
            : TelegramMessages.H(doc.Warehouse?.Name);
        // The supplier row appears only for receipts and supplier returns, and only when a
        // counterparty is loaded.
        var usesSupplier = doc.Type is StockDocumentType.Receipt or StockDocumentType.SupplierReturn;

        // An inventory shows its Total as a signed difference. A receipt adds the paid amount when
        // it is above zero. The event's actor takes precedence over the document's creator.
        return t => TelegramMessages.Lines(
            $"{icon} <b>{(e.Cancelled ? t.DocumentCancelled(doc.Type) : t.DocumentPosted(doc.Type))}</b> · {TelegramMessages.H(doc.Number)}",
            "🏬 " + t.Warehouse + ": " + warehouse,
            usesSupplier && doc.Counterparty is not null
                ? $"🚚 {t.Supplier}: <b>{TelegramMessages.H(doc.Counterparty.Name)}</b>" : null,
            "📋 " + t.Lines(lineCount),
            doc.Type == StockDocumentType.Inventory
                ? $"💰 {t.Difference}: <b>{TelegramMessages.SignedMoney(doc.Total)}</b>"
                : $"💰 {t.Amount}: <b>{TelegramMessages.Money(doc.Total)}</b>"
                    + (doc.Type == StockDocumentType.Receipt && doc.PaidAmount > 0
                        ? " · " + t.Paid + ": " + TelegramMessages.Money(doc.PaidAmount)
                        : ""),
            string.IsNullOrWhiteSpace(doc.Note) ? null : "📝 " + t.Note + ": " + TelegramMessages.H(doc.Note),
            TelegramMessages.By(e.Actor ?? doc.CreatedByName),
            "🕒 " + fmt.Time(e.AtUtc));
    }

    private async Task<Func<TelegramTexts, string>?> ReturnAsync(SaleReturnEvent e, CancellationToken ct)
    {
        // Lines and Payments are both collection includes; AsSplitQuery loads them in separate SQL
        // queries instead of one joined result.
        var sale = await db.Sales.AsNoTracking().AsSplitQuery()
            .Include(s => s.Terminal).Include(s => s.OriginalSale).Include(s => s.Lines).Include(s => s.Payments)
            .SingleOrDefaultAsync(s => s.Id == e.SaleId, ct);
        if (sale is null) return null;

        var lines = sale.Lines.OrderBy(l => l.LineNo).ToList();
        // At most five items are listed, in LineNo order. A sale with 7 lines shows five items
        // followed by ", …".
        var items = string.Join(", ", lines.Take(5).Select(l => TelegramMessages.H(l.Name) + " × " + TelegramMessages.Qty(l.Quantity)))
                    + (lines.Count > 5 ? ", …" : "");
        // Only the first payment's method is shown. Cash is the fallback when the sale has no
        // payments.
        var method = sale.Payments.FirstOrDefault()?.Method ?? PaymentMethod.Cash;

        return t => TelegramMessages.Lines(
            "↩️ <b>" + t.ReturnMade + "</b> · " + TelegramMessages.H(sale.Number),
            sale.OriginalSale is null ? null : "🧾 " + t.OriginalReceipt + ": " + TelegramMessages.H(sale.OriginalSale.Number),
            $"💰 {t.Amount}: <b>{TelegramMessages.Money(sale.Total)}</b> · {t.Payment(method)}",
            $"📦 {t.Items}: {items}",
            $"🏪 {t.Terminal}: {TelegramMessages.H(TerminalLabel(sale.Terminal))}",
            $"👤 {t.Cashier}: {TelegramMessages.H(sale.CashierName ?? e.Actor ?? "—")}",
            "🕒 " + fmt.Time(sale.CreatedAtUtc));
    }

    /// <summary>
    /// Расход, оплата поставщику или перевод между счетами; прочие движения денег
    /// уведомления не дают.
    /// </summary>
    private async Task<Func<TelegramTexts, string>?> MoneyOutAsync(MoneyOutEvent e, CancellationToken ct)
    {
        var tx = await db.MoneyTransactions.AsNoTracking()
            .Include(t => t.Account).Include(t => t.ExpenseCategory).Include(t => t.Counterparty)
            .SingleOrDefaultAsync(t => t.Id == e.TransactionId, ct);
        if (tx is null) return null;

        // The amount is shown without its sign, whatever sign is stored.
        var amount = Math.Abs(tx.Amount);
        // Whitespace-only notes count as no note.
        var note = string.IsNullOrWhiteSpace(tx.Note) ? null : tx.Note!;
        // Here the stored creator takes precedence over the event's actor, the reverse of stock
        // documents.
        var by = TelegramMessages.By(tx.CreatedByName ?? e.Actor);
        var at = "🕒 " + fmt.Time(tx.DateUtc);

        switch (tx.Kind)
        {
            case MoneyTransactionKind.Expense:
                return t => TelegramMessages.Lines(
                    $"💸 <b>{t.Expense}</b>: <b>{TelegramMessages.Money(amount)}</b>",
                    tx.ExpenseCategory is null ? null : "📂 " + t.Category + ": " + TelegramMessages.H(tx.ExpenseCategory.Name),
                    "🏦 " + t.Account + ": " + TelegramMessages.H(tx.Account?.Name),
                    note is null ? null : "📝 " + t.Note + ": " + TelegramMessages.H(note), by, at);

            case MoneyTransactionKind.SupplierPayment:
                return t => TelegramMessages.Lines(
                    $"💸 <b>{t.SupplierPayment}</b>: <b>{TelegramMessages.Money(amount)}</b>",
                    tx.Counterparty is null ? null : $"🚚 {t.Supplier}: <b>{TelegramMessages.H(tx.Counterparty.Name)}</b>",
                    "🏦 " + t.Account + ": " + TelegramMessages.H(tx.Account?.Name),
                    note is null ? null : "📝 " + t.Note + ": " + TelegramMessages.H(note), by, at);

            case MoneyTransactionKind.Transfer:
                // The other leg of a transfer is the row sharing its TransferGroupId, excluding
                // this row. The first match's account name is used, and "—" is shown when there is
                // no group or no other leg.
                var group = tx.TransferGroupId;
                string? target = null;
                if (group is not null)
                    target = await db.MoneyTransactions.AsNoTracking()
                        .Where(t => t.TransferGroupId == group && t.Id != tx.Id)
                        .Select(t => t.Account.Name).FirstOrDefaultAsync(ct);
                // Money leaving a cash account is labelled as a cash withdrawal; any other source
                // is labelled as a transfer.
                var fromCash = tx.Account?.Type == MoneyAccountType.Cash;
                return t => TelegramMessages.Lines(
                    $"{(fromCash ? "🏧" : "🔁")} <b>{(fromCash ? t.CashWithdrawal : t.Transfer)}</b>: <b>{TelegramMessages.Money(amount)}</b>",
                    "🏦 " + TelegramMessages.H(tx.Account?.Name) + " → " + TelegramMessages.H(target ?? "—"),
                    note is null ? null : "📝 " + t.Note + ": " + TelegramMessages.H(note), by, at);

            // Every other transaction kind produces no notification.
            default:
                return null;
        }
    }

    /// <summary>
    /// Renders as "code · name", or "—" when the terminal was not loaded.
    /// </summary>
    private static string TerminalLabel(PosTerminal? terminal) =>
        terminal is null ? "—" : terminal.Code + " · " + terminal.Name;
}
