/*
 * Builds the versioned sync payload records for sales, closed shifts, stock documents and money
 * transactions from loaded entities. IDs on an entity are turned into readable names and codes,
 * such as terminal code, warehouse, counterparty, account and product SKU or barcode. Those
 * lookups check entities tracked by the shared context before untracked database reads, so unsaved
 * edits in the same context reach the payload. Stock documents come back as serialized bytes; the
 * other three come back as records.
 */
using Microsoft.EntityFrameworkCore;
using Norvalix.Api.Controllers;
using Norvalix.Api.Data;
using Norvalix.Core.Entities;

namespace Norvalix.Api.Branches;

/// <summary>
/// Kanonik obyektləri <see cref="SyncPayloads"/> konvertlərinə çevirir.
/// </summary>
internal sealed class SyncPayloadBuilder
{
    private readonly NorvalixDbContext _db;

    public SyncPayloadBuilder(NorvalixDbContext db) => _db = db;

    public async Task<SyncSalePayload> SaleAsync(Sale sale, CancellationToken ct)
    {
        // An unknown terminal ID leaves the code and name null rather than failing.
        var terminal = await _db.PosTerminals.AsNoTracking().Where(t => t.Id == sale.TerminalId)
            .Select(t => new { t.Code, t.Name }).FirstOrDefaultAsync(ct);
        string? warehouse = await WarehouseNameAsync(sale.WarehouseId, ct);
        string? customer = sale.CustomerId is { } custId ? await CounterpartyNameAsync(custId, ct) : null;
        string? origNumber = sale.OriginalSaleId is { } origId
            ? await _db.Sales.AsNoTracking().Where(s => s.Id == origId).Select(s => s.Number).FirstOrDefaultAsync(ct)
            : null;
        // Each distinct product on the sale is resolved in one batch. Sale lines keep their own
        // name, unit and prices, so only SKU, barcode and GlobalId come from the product lookup.
        Dictionary<Guid, ProductCodes> codes = await ProductCodesAsync(sale.Lines.Select(l => l.ProductId), ct);
        return new SyncSalePayload(
            SyncPayloads.Version, sale.Id, sale.Number, sale.Type, sale.CreatedAtUtc,
            sale.ShiftId, terminal?.Code, terminal?.Name,
            warehouse, sale.CashierName, customer,
            sale.Subtotal, sale.DiscountTotal, sale.Total, sale.VatTotal, sale.CostTotal,
            sale.OriginalSaleId, origNumber,
            sale.Lines.OrderBy(l => l.LineNo).Select(l =>
            {
                // A product missing from both the tracker and the database leaves c null, so the
                // line is still sent with null Sku, Barcode and GlobalId.
                codes.TryGetValue(l.ProductId, out var c);
                return new SyncSaleLine(l.LineNo, l.ProductId, l.Name, c?.Sku, c?.Barcode, l.Unit, l.Quantity, l.UnitPrice, l.Discount, l.Total,
                    l.VatRate, l.VatAmount, l.UnitCost, c?.GlobalId);
            }).ToList(),
            sale.Payments.OrderBy(p => p.Method).Select(p => new SyncPayment(p.Method, p.Amount)).ToList());
    }

    public async Task<SyncShiftPayload> ShiftAsync(Shift shift, CancellationToken ct)
    {
        // A loaded Terminal navigation is used directly; the database is queried only when it is
        // not loaded.
        var terminal = shift.Terminal is { } term
            ? new { term.Code, term.Name }
            : await _db.PosTerminals.AsNoTracking().Where(t => t.Id == shift.TerminalId)
                .Select(t => new { t.Code, t.Name }).FirstOrDefaultAsync(ct);
        // The POS shift summary: returns count negatively, so a 100 cash sale and a 30 cash return
        // give a cash total of 70.
        var summary = (await PosController.SummariesAsync(_db, [shift], ct))[shift.Id];
        // The shift must already be closed: ClosedAtUtc is unwrapped with .Value, which throws if
        // it is null.
        return new SyncShiftPayload(
            SyncPayloads.Version, shift.Id, shift.Number,
            terminal?.Code, terminal?.Name,
            shift.OpenedAtUtc, shift.OpenedByName, shift.ClosedAtUtc!.Value, shift.ClosedByName,
            shift.OpeningCash, shift.ClosingCash, shift.ExpectedCash,
            summary.SalesCount, summary.ReturnsCount, summary.SalesTotal, summary.ReturnsTotal, summary.DiscountTotal,
            summary.CashTotal, summary.CardTotal, summary.CreditTotal, summary.NetTotal);
    }

    public async Task<byte[]> DocumentAsync(StockDocument doc, CancellationToken ct)
    {
        // An empty Lines collection is treated as not loaded, so the lines are read from the
        // database. A document that truly has no lines costs one extra query that returns nothing.
        var lines = doc.Lines.Count > 0
            ? doc.Lines.ToList()
            : await _db.StockDocumentLines.AsNoTracking().Where(l => l.DocumentId == doc.Id).ToListAsync(ct);
        // Document lines carry only product ID, quantities and cost, so the name and unit also
        // come from the product lookup.
        var codes = await ProductCodesAsync(lines.Select(l => l.ProductId), ct);
        string? warehouse = await WarehouseNameAsync(doc.WarehouseId, ct);
        string? target = doc.TargetWarehouseId is { } tw ? await WarehouseNameAsync(tw, ct) : null;
        string? counterparty = doc.CounterpartyId is { } cp ? await CounterpartyNameAsync(cp, ct) : null;
        var payload = new SyncStockDocumentPayload(
            SyncPayloads.Version, doc.Id, doc.Number, doc.Type, doc.Status, doc.Date,
            warehouse, target, counterparty,
            doc.Total, doc.PaidAmount, doc.Note, doc.CreatedByName, doc.PostedAtUtc, doc.CancelledAtUtc,
            lines.Count, false,
            lines.OrderBy(l => l.LineNo).Select(l =>
            {
                codes.TryGetValue(l.ProductId, out var c);
                // If a product cannot be found, the line falls back to an empty name and
                // Unit.Piece instead of being dropped.
                return new SyncDocumentLine(l.LineNo, l.ProductId, c?.Name ?? string.Empty, c?.Sku, c?.Barcode,
                    c?.Unit ?? Unit.Piece, l.Quantity, l.UnitCost, l.ExpectedQuantity, c?.GlobalId);
            }).ToList());
        var bytes = SyncPayloads.Serialize(payload);
        // Stock documents serialized above MaxDocumentBytes (900 KiB) are re-sent with an empty line list and
        // LinesOmitted set; LineCount still carries the real number of lines, so the receiver can
        // tell the lines were dropped rather than absent.
        return bytes.Length <= SyncPayloads.MaxDocumentBytes ? bytes
            : SyncPayloads.Serialize(payload with { Lines = Array.Empty<SyncDocumentLine>(), LinesOmitted = true });
    }

    public async Task<SyncMoneyPayload> MoneyAsync(MoneyTransaction t, bool deleted, CancellationToken ct)
    {
        var account = await AccountAsync(t.AccountId, ct);
        // The category is resolved in two steps, tracker first and then database. If neither finds
        // it, the category is null.
        string? category = t.ExpenseCategoryId is { } categoryId
            ? Tracked<ExpenseCategory>(c => c.Id == categoryId)?.Name
              ?? await _db.ExpenseCategories.AsNoTracking().Where(c => c.Id == categoryId).Select(c => c.Name).FirstOrDefaultAsync(ct)
            : null;
        string? counterparty = t.CounterpartyId is { } cp ? await CounterpartyNameAsync(cp, ct) : null;
        // The deleted flag is passed in by the caller and copied into the payload unchanged.
        return new SyncMoneyPayload(SyncPayloads.Version, t.Id, t.Kind, t.DateUtc, t.Amount,
            account?.Name, account?.Type, category, counterparty,
            t.Note, t.DocumentNumber, t.CreatedByName, t.TransferGroupId, deleted);
    }

    /// <summary>EF-in tracker-də saxlanılan entity — bazadan qabaq baxılır.</summary>
    private T? Tracked<T>(Func<T, bool> match) where T : class =>
        _db.ChangeTracker.Entries<T>().Select(e => e.Entity).FirstOrDefault(match);

    /// <summary>
    /// Looks for a tracked warehouse first and falls back to a no-tracking name query. Returns null
    /// if neither finds it.
    /// </summary>
    private async Task<string?> WarehouseNameAsync(Guid id, CancellationToken ct) =>
        Tracked<Warehouse>(w => w.Id == id)?.Name
        ?? await _db.Warehouses.AsNoTracking().Where(w => w.Id == id).Select(w => w.Name).FirstOrDefaultAsync(ct);

    private async Task<string?> CounterpartyNameAsync(Guid id, CancellationToken ct) =>
        Tracked<Counterparty>(c => c.Id == id)?.Name
        ?? await _db.Counterparties.AsNoTracking().Where(c => c.Id == id).Select(c => c.Name).FirstOrDefaultAsync(ct);

    private async Task<(string Name, MoneyAccountType Type)?> AccountAsync(Guid id, CancellationToken ct)
    {
        // A tracked account wins over the stored row, so a rename that has not been saved yet is
        // what gets sent.
        if (Tracked<MoneyAccount>(a => a.Id == id) is { } a) return (a.Name, a.Type);
        var stored = await _db.MoneyAccounts.AsNoTracking().Where(a => a.Id == id)
            .Select(a => new { a.Name, a.Type }).FirstOrDefaultAsync(ct);
        return stored is null ? null : (stored.Name, stored.Type);
    }

    /// <summary>Məhsullardan SKU/Barkod/Ad — payload-da yalnız ProductId olur.
    /// Tracker-də saxlanılanlar bazadan ÖNCƏ üstünlük alır — əks halda payload
    /// DB-dəki KÖHNƏ dəyəri göndərib owner-in də köhnə overwrite etməsinə səbəb olardı.</summary>
    private async Task<Dictionary<Guid, ProductCodes>> ProductCodesAsync(IEnumerable<Guid> productIds, CancellationToken ct)
    {
        // Duplicate product IDs are collapsed, so two sale lines for the same product share one
        // dictionary entry.
        var ids = productIds.Distinct().ToList();
        // The database picks the lowest barcode code under its own ordering. For barcodes "B2" and
        // "A1" it returns "A1".
        var result = await _db.Products.AsNoTracking().Where(p => ids.Contains(p.Id))
            .Select(p => new
            {
                p.Id, p.Name, p.Sku, p.Unit, p.GlobalId,
                Barcode = p.Barcodes.OrderBy(b => b.Code).Select(b => b.Code).FirstOrDefault()
            })
            .ToListAsync(ct);
        var dict = result.ToDictionary(p => p.Id, p => new ProductCodes(p.Name, p.Sku, p.Barcode, p.Unit, p.GlobalId));
        // Tracked products then replace the database values for the same ID, including products
        // that exist only in the tracker.
        foreach (var tracked in _db.ChangeTracker.Entries<Product>().Where(e => ids.Contains(e.Entity.Id)))
        {
            var p = tracked.Entity;
            // The in-memory choice uses ordinal ordering. If the tracked product's Barcodes
            // collection is empty, for example because it was never loaded, the barcode found by
            // the database query is kept. For example, a tracked product renamed to "Tea" with no
            // loaded barcodes gets name "Tea" and barcode "A1".
            var barcode = p.Barcodes.OrderBy(b => b.Code, StringComparer.Ordinal).Select(b => b.Code).FirstOrDefault()
                          ?? dict.GetValueOrDefault(p.Id)?.Barcode;
            dict[p.Id] = new ProductCodes(p.Name, p.Sku, barcode, p.Unit, p.GlobalId);
        }
        return dict;
    }

    /// <summary>
    /// Holds the product fields that sale and document lines copy into the payload. Name and Unit
    /// are used only by document lines.
    /// </summary>
    private sealed record ProductCodes(string Name, string? Sku, string? Barcode, Unit Unit, Guid? GlobalId);
}
