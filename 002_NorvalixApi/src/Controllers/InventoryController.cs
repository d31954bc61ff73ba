/*
 * Serves warehouse stock over HTTP: it reads balances and movement history, adjusts one product to
 * a counted quantity, and moves stock documents from draft to posted to cancelled. ApplyInputAsync
 * builds and checks drafts, and drafts touch only document rows. Post locks the products involved,
 * chooses the posting rule by document type, and passes the resulting moves to StockService and
 * any debt or money entries to Ledger. Cancel reverses the document's movements and writes
 * opposite ledger entries. Adjust, Post and Cancel each save and then commit inside one
 * transaction, and each write returns the document as reloaded by Document.
 */
using System.Linq.Expressions;
using Norvalix.Api.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Norvalix.Api.Branches;
using Norvalix.Api.Business;
using Norvalix.Api.Contracts;
using Norvalix.Core.Business;
using Norvalix.Core.Entities;

namespace Norvalix.Api.Controllers;

/// <summary>
/// Every action needs the warehouse.view policy, and each action that changes data also requires
/// warehouse.manage.
/// </summary>
[ApiController]
[Route("api")]
[Authorize(Policy = "warehouse.view")]
public sealed class InventoryController(NorvalixDbContext db, StockService stock, Ledger ledger, Numbering numbering, CompanySettingsStore company, BranchTransferService transfers, SyncIdentity identity, TimeProvider time) : ControllerBase
{
    // ----- Stock -----------------------------------------------------------

    [HttpGet("stock")]
    public async Task<Paged<StockRow>> Stock([FromQuery] Guid? warehouseId, [FromQuery] string? search, [FromQuery] bool? lowOnly, [FromQuery] int? page, [FromQuery] int? pageSize, CancellationToken ct)
    {
        // The row list is built in full so BelowMin is known before the low-stock filter runs.
        // Total counts rows after that filter. With 45 rows, page 3 and size 20, the page skips 40
        // rows and holds the last 5.
        var rows = await StockRowsAsync(db, warehouseId, search, ct);
        if (lowOnly == true)
        {
            rows = rows.Where(r => r.BelowMin).ToList();
        }
        var (pageNumber, size) = Paging.Normalize(page, pageSize);
        var total = rows.Count;
        var items = rows.Skip((pageNumber - 1) * size).Take(size).ToList();
        return new Paged<StockRow>(items, total, pageNumber, size);
    }

    /// <summary>Cari stok üzrə sətirlər.</summary>
    internal static async Task<List<StockRow>> StockRowsAsync(NorvalixDbContext db, Guid? warehouseId, string? search, CancellationToken ct)
    {
        // Only active products are listed. The name matches case-insensitively anywhere in the
        // text, but SKU and barcode must equal the trimmed term exactly, with its case kept.
        var q = db.Products.AsNoTracking().Where(p => p.IsActive);
        if (!string.IsNullOrWhiteSpace(search))
        {
            var term = search.Trim().ToLower();
            var exact = search.Trim();
            q = q.Where(p => p.Name.ToLower().Contains(term)
                             || p.Sku == exact
                             || p.Barcodes.Any(b => b.Code == exact));
        }

        // Ordering by name here fixes the row order that paging in Stock relies on.
        var products = await q.OrderBy(p => p.Name)
            .Select(p => new
            {
                p.Id,
                p.Name,
                p.Sku,
                p.Unit,
                p.MinStock,
                p.AverageCost,
                p.SalePrice
            })
            .ToListAsync(ct);

        // These ids limit the balance queries to the listed products. A product with no balance
        // row gets zero through GetValueOrDefault.
        var ids = products.Select(p => p.Id).ToList();
        if (warehouseId is { } wid)
        {
            // An unknown warehouse id leaves the name null and matches no balances, so every row
            // still comes back with zero quantity.
            var warehouseName = await db.Warehouses.Where(w => w.Id == wid).Select(w => w.Name).SingleOrDefaultAsync(ct);
            var balances = await db.StockBalances.Where(b => b.WarehouseId == wid && ids.Contains(b.ProductId))
                .ToDictionaryAsync(b => b.ProductId, b => b.Quantity, ct);
            return products.Select(p =>
            {
                var qty = balances.GetValueOrDefault(p.Id);
                // Value is quantity times average cost, rounded to 2 places: 12.5 × 3.2 gives
                // 40.00. Low stock needs a MinStock and a quantity strictly below it, so a
                // quantity equal to the minimum is not flagged.
                return new StockRow(p.Id, p.Name, p.Sku, p.Unit, wid, warehouseName, qty, p.MinStock, p.AverageCost, Money.Round2(qty * p.AverageCost), p.SalePrice, p.MinStock is { } min && qty < min);
            }).ToList();
        }
        // With no warehouse given, each product's quantity is its sum over all warehouses, and the
        // warehouse fields stay null.
        var totals = await db.StockBalances.Where(b => ids.Contains(b.ProductId)).GroupBy(b => b.ProductId).Select(g => new { g.Key, Sum = g.Sum(b => b.Quantity) }).ToDictionaryAsync(x => x.Key, x => x.Sum, ct);
        return products.Select(p =>
        {
            var qty = totals.GetValueOrDefault(p.Id);
            return new StockRow(p.Id, p.Name, p.Sku, p.Unit, null, null, qty, p.MinStock, p.AverageCost, Money.Round2(qty * p.AverageCost), p.SalePrice, p.MinStock is { } min && qty < min);
        }).ToList();
    }

    [HttpGet("stock/movements")]
    public async Task<Paged<StockMovementDto>> Movements([FromQuery] Guid? productId, [FromQuery] Guid? warehouseId, [FromQuery] DateOnly? from, [FromQuery] DateOnly? to, [FromQuery] int? page, [FromQuery] int? pageSize, CancellationToken ct)
    {
        // Movements are filtered on UTC timestamps inside the resolved period, with the start
        // included and the end excluded.
        var period = Period.Resolve(from, to, time);
        IQueryable<StockMovement> q = db.StockMovements.AsNoTracking().Where(m => m.DateUtc >= period.StartUtc && m.DateUtc < period.EndUtc);
        if (productId is { } pid)
        {
            q = q.Where(m => m.ProductId == pid);
        }
        if (warehouseId is { } wid)
        {
            q = q.Where(m => m.WarehouseId == wid);
        }

        // Id breaks ties between movements with the same timestamp, so page boundaries stay
        // stable.
        var ordered = q.OrderByDescending(m => m.DateUtc).ThenByDescending(m => m.Id);
        // These are inner joins, so a movement whose product or warehouse row is missing drops out
        // of the result.
        var joined = from m in ordered
                     join p in db.Products on m.ProductId equals p.Id
                     select new { m, p.Name, p.Unit };
        var withWarehouse = joined.Join(
            db.Warehouses,
            x => x.m.WarehouseId,
            w => w.Id,
            (x, w) => new { x.m, x.Name, x.Unit, Warehouse = w.Name });
        return await withWarehouse.ToPagedAsync(page, pageSize, x => new StockMovementDto(x.m.Id, x.m.DateUtc, x.m.ProductId, x.Name, x.Unit, x.m.WarehouseId, x.Warehouse, x.m.Quantity, x.m.UnitCost, x.m.Source, x.m.DocumentId, x.m.DocumentNumber), ct);
    }

    [HttpPost("stock/adjustments")]
    [Authorize(Policy = "warehouse.manage")]
    public async Task<StockDocumentDto> Adjust(StockAdjustmentInput input, CancellationToken ct)
    {
        // The warehouse must exist. A quantity of zero is accepted, since it is a counted result,
        // but a negative one is refused.
        if (!await db.Warehouses.AnyAsync(w => w.Id == input.WarehouseId, ct))
        {
            throw BusinessException.BadRequest("not_found", "Anbar tapılmadı");
        }
        if (input.Quantity < 0)
        {
            throw BusinessException.BadRequest("validation_failed", "Miqdar mənfi ola bilməz");
        }

        await using var tx = await db.Database.BeginTransactionAsync(ct);
        // The counted quantity is rounded to 3 places before it reaches StockService, together
        // with the cleaned reason, the acting user, the current time and today's date.
        var doc = await stock.AdjustToCountedAsync(input.ProductId, input.WarehouseId, Money.Round3(input.Quantity), SettingsController.Clean(input.Reason), Actor.From(User), time.GetUtcNow(), Period.Today(time), ct);
        // Saving inside the transaction writes whatever StockService changed. The commit then
        // makes all of it visible at once.
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return await Document(doc.Id, ct);
    }

    // ----- Documents: read -------------------------------------------------

    [HttpGet("stock-documents")]
    public async Task<Paged<StockDocumentListItem>> Documents([FromQuery] StockDocumentType? type, [FromQuery] DocumentStatus? status, [FromQuery] DateOnly? from, [FromQuery] DateOnly? to, [FromQuery] int? page, [FromQuery] int? pageSize, CancellationToken ct)
    {
        var period = Period.Resolve(from, to, time);
        // Documents filter on their business Date, including both ends of the period, unlike
        // movements, which use UTC timestamps.
        IQueryable<StockDocument> q = db.StockDocuments.AsNoTracking().Where(d => d.Date >= period.From && d.Date <= period.To);
        if (type is { } t)
        {
            q = q.Where(d => d.Type == t);
        }
        if (status is { } s)
        {
            q = q.Where(d => d.Status == s);
        }

        // Creation time orders documents that share a date. The line count is computed in the
        // query, not by loading the lines.
        return await q.OrderByDescending(d => d.Date).ThenByDescending(d => d.CreatedAtUtc)
            .Select(d => new StockDocumentListItem(d.Id, d.Number, d.Type, d.Status, d.Date, d.WarehouseId, d.Warehouse.Name, d.TargetWarehouseId, d.TargetWarehouse != null ? d.TargetWarehouse.Name : null, d.CounterpartyId, d.Counterparty != null ? d.Counterparty.Name : null, d.Total, d.Lines.Count, d.CreatedByName, d.PeerBranchId, d.PeerBranchName))
            .ToPagedAsync(page, pageSize, x => x, ct);
    }

    [HttpGet("stock-documents/{id:guid}")]
    public async Task<StockDocumentDto> Document(Guid id, CancellationToken ct)
    {
        // A split query keeps the four includes from multiplying rows into one wide join. An
        // unknown id ends in the not-found error.
        var document = await db.StockDocuments.AsNoTracking()
            .Include(d => d.Warehouse)
            .Include(d => d.TargetWarehouse)
            .Include(d => d.Counterparty)
            .Include(d => d.Lines).ThenInclude(l => l.Product)
            .AsSplitQuery()
            .SingleOrDefaultAsync(d => d.Id == id, ct) ?? throw SettingsController.NotFoundError();
        return ToDto(document);
    }

    // ----- Documents: write ------------------------------------------------

    /// <summary>Sənədi <b>qaralama</b> kimi yadda saxlayır — stoka toxunmur.</summary>
    [HttpPost("stock-documents")]
    [Authorize(Policy = "warehouse.manage")]
    public async Task<StockDocumentDto> Create(StockDocumentInput input, CancellationToken ct)
    {
        var now = time.GetUtcNow();
        var actor = Actor.From(User);
        // Number stays empty until ApplyInputAsync has accepted the input, so refused input never
        // asks Numbering for a number.
        var doc = new StockDocument
        {
            Number = string.Empty,
            Type = input.Type,
            Status = DocumentStatus.Draft,
            CreatedAtUtc = now,
            CreatedById = actor.Id,
            CreatedByName = actor.Name
        };
        await ApplyInputAsync(doc, input, ct);
        doc.Number = await numbering.StockDocumentNumberAsync(input.Type, ct);

        // The lines built by ApplyInputAsync sit in the document's Lines collection and are saved
        // with it.
        db.StockDocuments.Add(doc);
        await db.SaveChangesAsync(ct);
        return await Document(doc.Id, ct);
    }

    [HttpPut("stock-documents/{id:guid}")]
    [Authorize(Policy = "warehouse.manage")]
    public async Task<StockDocumentDto> Update(Guid id, StockDocumentInput input, CancellationToken ct)
    {
        // Lines are loaded so the old ones can be removed. The type is fixed because the number
        // was drawn for that type and the checks in ApplyInputAsync depend on it.
        var doc = await db.StockDocuments.Include(d => d.Lines).SingleOrDefaultAsync(d => d.Id == id, ct) ?? throw SettingsController.NotFoundError();
        EnsureDraft(doc);
        if (input.Type != doc.Type)
        {
            throw BusinessException.BadRequest("validation_failed", "Sənədin növünü dəyişmək olmaz");
        }

        // All old lines are replaced. The fresh list lets ApplyInputAsync number the new lines
        // from 1 again.
        db.StockDocumentLines.RemoveRange(doc.Lines);
        doc.Lines = new List<StockDocumentLine>();
        await ApplyInputAsync(doc, input, ct);
        db.StockDocumentLines.AddRange(doc.Lines);
        await db.SaveChangesAsync(ct);
        return await Document(doc.Id, ct);
    }

    [HttpDelete("stock-documents/{id:guid}")]
    [Authorize(Policy = "warehouse.manage")]
    public async Task<IActionResult> Delete(Guid id, CancellationToken ct)
    {
        // Only drafts can be deleted. A posted document has to go through Cancel, which reverses
        // its stock.
        var doc = await db.StockDocuments.SingleOrDefaultAsync(d => d.Id == id, ct) ?? throw SettingsController.NotFoundError();
        EnsureDraft(doc);
        db.StockDocuments.Remove(doc);
        await db.SaveChangesAsync(ct);
        return NoContent();
    }

    // ----- Posting engine --------------------------------------------------

    /// <summary>Qaralamanı <b>təsdiqləyib</b> stoka yazır — mövcud formalarla eyni motoru istifadə edir.</summary>
    [HttpPost("stock-documents/{id:guid}/post")]
    [Authorize(Policy = "warehouse.manage")]
    public async Task<StockDocumentDto> Post(Guid id, CancellationToken ct)
    {
        // The transaction opens before the document is read, so product locks, stock moves, ledger
        // entries and the status change commit together.
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        var doc = await db.StockDocuments.Include(d => d.Lines).SingleOrDefaultAsync(d => d.Id == id, ct) ?? throw SettingsController.NotFoundError();
        EnsureDraft(doc);
        // A draft with no lines cannot be posted.
        if (doc.Lines.Count == 0)
        {
            throw BusinessException.BadRequest("empty_document", "Sənəddə məhsul yoxdur");
        }

        var settings = await company.GetAsync(ct);
        var now = time.GetUtcNow();
        // Products come back locked, keyed by id. Every case below reads them for cost and price.
        var products = await stock.LockProductsAsync(doc.Lines.Select(l => l.ProductId), ct);
        // Lines are processed in LineNo order, the order the user entered them.
        var lines = doc.Lines.OrderBy(l => l.LineNo).ToList();
        // The movement source is looked up by the document type's name. A type posted here needs a
        // MovementSource member with the same name, or Enum.Parse throws.
        var source = Enum.Parse<MovementSource>(doc.Type.ToString());

        // A type with no case below still reaches the status change after the switch, without
        // moves or ledger entries from this method.
        switch (doc.Type)
        {
            case StockDocumentType.BranchTransferOut:
                // The branch shipment is posted by BranchTransferService and follows the company's
                // negative-stock setting.
                await transfers.PostOutAsync(doc, lines, products, settings.AllowNegativeStock, now, ct);
                break;
            case StockDocumentType.Receipt:
                // The head office's catalogue must not be altered from a branch —
                // <c>Product</c> is shared, and a price typed in passing would
                // silently differ from the centre's. Refused before anything is
                // costed or written.
                if (identity.CatalogLocked && lines.Any(l => l.NewSalePrice.HasValue && products[l.ProductId].ManagedByHeadOffice))
                {
                    throw BranchErrors.ProductManaged(["salePrice"]);
                }

                // Receipt moves add stock, so negative stock is always allowed here. A line
                // without a unit cost is booked at 0.
                await stock.ApplyAsync(lines.Select(l => new StockMove(l.ProductId, doc.WarehouseId, l.Quantity, l.UnitCost ?? 0, true)).ToList(), products, source, doc.Id, doc.Number, now, true, ct);
                // The purchase price becomes the line's cost, even when that is null, and the sale
                // price changes only when a new one was entered. If a product appears on several
                // lines, the last line wins.
                foreach (var l in lines)
                {
                    var product = products[l.ProductId];
                    product.PurchasePrice = l.UnitCost;
                    if (l.NewSalePrice is { } sale)
                    {
                        product.SalePrice = sale;
                    }
                    product.UpdatedAtUtc = now;
                }
                // The total is the sum of rounded line amounts. For example, 3 × 1.2345 rounds to
                // 3.70.
                doc.Total = lines.Sum(l => Money.Round2(l.Quantity * (l.UnitCost ?? 0)));
                if (doc.CounterpartyId is { } supplier)
                {
                    // A receipt records a negative debt against the supplier for the full total. A
                    // paid part is then added back as a positive entry, so a 500 receipt with 200
                    // paid nets to −300.
                    ledger.AddDebt(supplier, -doc.Total, DebtSource.Receipt, doc.Id, now, doc.Number, null);
                }
                // Part of the receipt may have been paid at once, out of the
                // account the document names.
                if (doc.PaidAmount > 0 && doc.PaymentAccountId is { } paidFrom)
                {
                    // The paid amount leaves the named account as a negative supplier payment.
                    ledger.AddMoney(paidFrom, -doc.PaidAmount, MoneyTransactionKind.SupplierPayment, now, Actor.From(User), doc.Number, doc.Id, doc.CounterpartyId, null, false);
                    if (doc.CounterpartyId is { } paidSupplier)
                    {
                        ledger.AddDebt(paidSupplier, doc.PaidAmount, DebtSource.SupplierPayment, doc.Id, now, doc.Number, null);
                    }
                }
                break;
            case StockDocumentType.WriteOff:
                // Write-offs are costed at the average cost read before the move. The cost is
                // stamped on each line so the posted document shows it.
                doc.Total = lines.Sum(l => Money.Round2(l.Quantity * products[l.ProductId].AverageCost));
                foreach (var l in lines)
                {
                    l.UnitCost = products[l.ProductId].AverageCost;
                }
                await stock.ApplyAsync(lines.Select(l => new StockMove(l.ProductId, doc.WarehouseId, -l.Quantity, null, false)).ToList(), products, source, doc.Id, doc.Number, now, settings.AllowNegativeStock, ct);
                break;
            case StockDocumentType.Transfer:
                // Transfer moves stock out of the source and into the target at the same
                // quantities, so the total across warehouses stays the same. ApplyInputAsync has
                // already checked that the target is present.
                doc.Total = lines.Sum(l => Money.Round2(l.Quantity * products[l.ProductId].AverageCost));
                foreach (var l in lines)
                {
                    l.UnitCost = products[l.ProductId].AverageCost;
                }
                var moves = lines.Select(l => new StockMove(l.ProductId, doc.WarehouseId, -l.Quantity, null, false))
                    .Concat(lines.Select(l => new StockMove(l.ProductId, doc.TargetWarehouseId!.Value, l.Quantity, null, false))).ToList();
                await stock.ApplyAsync(moves, products, source, doc.Id, doc.Number, now, settings.AllowNegativeStock, ct);
                break;
            case StockDocumentType.Inventory:
                // The expected quantity is the balance when the document is posted, not when it
                // was drafted. A product with no balance row is expected at 0.
                var balances = await db.StockBalances.Where(b => b.WarehouseId == doc.WarehouseId && lines.Select(l => l.ProductId).Contains(b.ProductId)).ToDictionaryAsync(b => b.ProductId, b => b.Quantity, ct);
                foreach (var l in lines)
                {
                    l.ExpectedQuantity = balances.GetValueOrDefault(l.ProductId);
                    l.UnitCost = products[l.ProductId].AverageCost;
                }
                // Each line moves stock by the difference. For example, counted 8 against expected
                // 10 gives −2, and its amount is −2 times the average cost. Negative stock is
                // allowed because the result equals the count, which was checked to be at least
                // zero.
                doc.Total = lines.Sum(l => Money.Round2((l.Quantity - l.ExpectedQuantity!.Value) * l.UnitCost!.Value));
                await stock.ApplyAsync(lines.Select(l => new StockMove(l.ProductId, doc.WarehouseId, l.Quantity - l.ExpectedQuantity!.Value, null, false)).ToList(), products, source, doc.Id, doc.Number, now, true, ct);
                break;
            case StockDocumentType.SupplierReturn:
                foreach (var l in lines)
                {
                    // A cost typed on the return is kept. Otherwise the line takes the product's
                    // average cost.
                    l.UnitCost ??= products[l.ProductId].AverageCost;
                }
                doc.Total = lines.Sum(l => Money.Round2(l.Quantity * l.UnitCost!.Value));
                await stock.ApplyAsync(lines.Select(l => new StockMove(l.ProductId, doc.WarehouseId, -l.Quantity, l.UnitCost, false)).ToList(), products, source, doc.Id, doc.Number, now, settings.AllowNegativeStock, ct);
                if (doc.CounterpartyId is { } owner)
                {
                    // The accounting total is added to the counterparty as a positive debt under
                    // SupplierReturn, with the sign opposite to a receipt's.
                    ledger.AddDebt(owner, doc.Total, DebtSource.SupplierReturn, doc.Id, now, doc.Number, null);
                }
                break;
        }

        // The status and posting time are set only after the type's posting has finished without
        // error.
        doc.Status = DocumentStatus.Posted;
        doc.PostedAtUtc = now;
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return await Document(doc.Id, ct);
    }

    /// <summary>Təsdiqlənmiş sənədi <b>ləğv edir</b> — stoku geri qaytarır, faydalı iz saxlanılır.</summary>
    [HttpPost("stock-documents/{id:guid}/cancel")]
    [Authorize(Policy = "warehouse.manage")]
    public async Task<StockDocumentDto> Cancel(Guid id, CancellationToken ct)
    {
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        var doc = await db.StockDocuments.Include(d => d.Lines).SingleOrDefaultAsync(d => d.Id == id, ct) ?? throw SettingsController.NotFoundError();
        // Only posted documents can be cancelled. Branch transfers are refused here whatever their
        // status.
        if (doc.Status != DocumentStatus.Posted)
        {
            throw BusinessException.Conflict("document_not_posted", "Yalnız təsdiqlənmiş sənəd ləğv oluna bilər");
        }
        if (doc.Type is StockDocumentType.BranchTransferOut or StockDocumentType.BranchTransferIn)
        {
            throw BranchErrors.TransferCannotCancel();
        }

        var settings = await company.GetAsync(ct);
        var now = time.GetUtcNow();
        // The same locks as in Post are taken before StockService reverses every movement recorded
        // for this document. The negative-stock setting applies to the reversal.
        var products = await stock.LockProductsAsync(doc.Lines.Select(l => l.ProductId), ct);
        await stock.ReverseAsync(doc.Id, products, now, settings.AllowNegativeStock, ct);

        // Each debt entry saved for this document gets an entry of opposite sign marked as a
        // cancellation. A receipt's −500 and +200 are met by +500 and −200, so the net is zero.
        foreach (var entry in await db.DebtEntries.AsNoTracking().Where(d => d.SourceId == doc.Id).ToListAsync(ct))
        {
            ledger.AddDebt(entry.CounterpartyId, -entry.Amount, entry.Source, doc.Id, now, doc.Number, "Ləğv");
        }
        // Money paid out on this document is refunded back into the account it
        // left from, under the same kind.
        foreach (var money in await db.MoneyTransactions.AsNoTracking().Where(t => t.SourceId == doc.Id).ToListAsync(ct))
        {
            ledger.AddMoney(money.AccountId, -money.Amount, money.Kind, now, Actor.From(User), doc.Number, doc.Id, money.CounterpartyId, "Ləğv", false);
        }

        // The document is kept as cancelled rather than deleted, so its entries and their
        // reversals both stay on record.
        doc.Status = DocumentStatus.Cancelled;
        doc.CancelledAtUtc = now;
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return await Document(doc.Id, ct);
    }

    // ----- Helpers ---------------------------------------------------------

    private static void EnsureDraft(StockDocument doc)
    {
        // This is shared by Update, Delete and Post. Any status other than Draft ends in a
        // conflict.
        if (doc.Status != DocumentStatus.Draft)
        {
            throw BusinessException.Conflict("document_not_draft", "Təsdiqlənmiş sənədi dəyişmək olmaz");
        }
    }

    private async Task ApplyInputAsync(StockDocument doc, StockDocumentInput input, CancellationToken ct)
    {
        // The opening balance is entered by the install wizard; a form created
        // one used to arrive as a <c>Draft</c> indistinguishable from any other,
        // and one confirmation later it had the count folded into stock.
        if (input.Type == StockDocumentType.OpeningBalance)
        {
            throw BusinessException.BadRequest("validation_failed", "İlkin qalıq sənədi əl ilə yaradılmır");
        }
        // The same, from the branch's side: this document is the head office's
        // to create, confirmed when its shipment arrives. Accepting one here
        // would count the goods before they are anywhere.
        if (input.Type == StockDocumentType.BranchTransferIn)
        {
            throw BusinessException.BadRequest("validation_failed", "Filialdan qəbul sənədi əl ilə yaradılmır");
        }
        // The source warehouse is checked for every type, before any type-specific rule runs.
        if (!await db.Warehouses.AnyAsync(w => w.Id == input.WarehouseId, ct))
        {
            throw BusinessException.BadRequest("not_found", "Anbar tapılmadı");
        }
        // A shipment to a branch rather than to another warehouse of this one.
        // Decided before anything else about it is checked: the two are not
        // interchangeable, and validating the target as though it were a
        // warehouse would refuse a transfer that is perfectly sound.
        if (input.Type == StockDocumentType.BranchTransferOut)
        {
            // TargetBranchId is assumed present for BranchTransferOut; how a missing value is handled
            // depends on ResolveTargetAsync.
            var peer = await transfers.ResolveTargetAsync(input.TargetBranchId!, ct);
            // The peer branch's id and label are kept on the document. SyncIdentity.Label builds
            // the label from the code and name.
            doc.PeerBranchId = peer.BranchId;
            doc.PeerBranchName = SyncIdentity.Label(peer.Code, peer.Name);
            // Each product is passed once, however many lines name it.
            await transfers.EnsureCentralAsync(input.Lines.Select(l => l.ProductId).Distinct().ToList(), ct);
        }
        else
        {
            doc.PeerBranchId = null;
            doc.PeerBranchName = null;
        }

        // At a branch a price is the head office's to set, so the entry form
        // carries none for a product of the catalogue's — and one slipped past
        // it must be refused before anything is written. The check loads the
        // products it needs; only the branch pays for that extra round-trip.
        if (input.Type == StockDocumentType.Receipt && identity.CatalogLocked)
        {
            // Only lines that carry a new sale price cause the catalogue lookup. A receipt with no
            // such line skips the query.
            var priced = input.Lines.Where(l => l.NewSalePrice is not null).Select(l => l.ProductId).Distinct().ToList();
            if (priced.Count > 0
                && await db.Products.AnyAsync(p => priced.Contains(p.Id) && p.ManagedByHeadOffice, ct))
            {
                throw BranchErrors.ProductManaged(["salePrice"]);
            }
        }

        if (input.Type == StockDocumentType.Transfer)
        {
            // A missing target and an unknown target give the same error. A target equal to the
            // source is refused separately.
            if (input.TargetWarehouseId is not { } target)
            {
                throw BusinessException.BadRequest("not_found", "Qəbul edən anbar tapılmadı");
            }
            if (!await db.Warehouses.AnyAsync(w => w.Id == target, ct))
            {
                throw BusinessException.BadRequest("not_found", "Qəbul edən anbar tapılmadı");
            }
            if (target == input.WarehouseId)
            {
                throw BusinessException.BadRequest("same_warehouse", "Transfer eyni anbara edilə bilməz");
            }
        }

        // Only receipts and supplier returns keep a counterparty. A missing id is accepted, but an
        // unknown one is refused.
        var hasCounterparty = input.Type is StockDocumentType.Receipt or StockDocumentType.SupplierReturn;
        if (hasCounterparty && input.CounterpartyId is { } cp
            && !await db.Counterparties.AnyAsync(c => c.Id == cp, ct))
        {
            throw BusinessException.BadRequest("counterparty_required", "Kontragent tapılmadı");
        }

        // A receipt may be settled at the moment the goods arrive — out of the
        // account the note names. Nothing moves on a draft either way, and that
        // holds for this amount just as it holds for the rest of the document.
        var paid = input.Type is StockDocumentType.Receipt ? Money.Round2(Math.Max(0, input.PaidAmount)) : 0m;
        // A paid amount needs an existing account. A zero or negative input has already become 0
        // and needs none.
        if (paid > 0)
        {
            if (input.PaymentAccountId is not { } account
                || !await db.MoneyAccounts.AnyAsync(a => a.Id == account, ct))
            {
                throw BusinessException.BadRequest("account_required", "Ödəniş hesabını seçin");
            }
        }

        // Ids are counted once each, so repeated lines for one product pass. For A, A, B, two
        // distinct ids must match two found products.
        var productIds = input.Lines.Select(l => l.ProductId).Distinct().ToList();
        if (await db.Products.Where(p => productIds.Contains(p.Id)).CountAsync(ct) != productIds.Count)
        {
            throw BusinessException.BadRequest("product_not_found", "Məhsul tapılmadı");
        }

        var hasUnitCost = input.Type is StockDocumentType.Receipt or StockDocumentType.SupplierReturn;
        var lineNo = 0;
        foreach (var line in input.Lines)
        {
            var quantityOk = input.Type is StockDocumentType.Inventory
                ? line.Quantity >= 0 // a count of zero is a legitimate finding
                : line.Quantity > 0;
            // A line is refused for a bad quantity, a negative cost, or a receipt sale price below
            // 0 or above 100,000,000.
            if (!quantityOk
                || (line.UnitCost is { } cost && cost < 0)
                || (input.Type is StockDocumentType.Receipt
                    && (line.NewSalePrice is { } sale && (sale < 0 || sale > 100_000_000))))
            {
                throw BusinessException.BadRequest("validation_failed", "Miqdar və ya qiymət düzgün deyil");
            }
            // Lines are numbered from 1 in input order. Quantity is rounded to 3 places, cost to 4
            // and sale price to 2. Cost is kept only for receipts and returns, and sale price only
            // for receipts.
            doc.Lines.Add(new StockDocumentLine
            {
                DocumentId = doc.Id,
                LineNo = ++lineNo,
                ProductId = line.ProductId,
                Quantity = Money.Round3(line.Quantity),
                UnitCost = hasUnitCost && line.UnitCost is { } uc ? Money.Round4(uc) : null,
                NewSalePrice = input.Type is StockDocumentType.Receipt && line.NewSalePrice is { } ns ? Money.Round2(ns) : null
            });
        }

        // Header fields are written only after every line has passed, so a refused input leaves
        // the tracked document's header unchanged.
        doc.Date = input.Date;
        doc.WarehouseId = input.WarehouseId;
        doc.TargetWarehouseId = input.Type is StockDocumentType.Transfer ? input.TargetWarehouseId : null;
        doc.CounterpartyId = hasCounterparty ? input.CounterpartyId : null;
        doc.Note = SettingsController.Clean(input.Note);
        doc.PaidAmount = paid;
        doc.PaymentAccountId = paid > 0 ? input.PaymentAccountId : null;
        doc.Total = doc.Type is StockDocumentType.Receipt or StockDocumentType.SupplierReturn
            ? doc.Lines.Sum(l => Money.Round2(l.Quantity * (l.UnitCost ?? 0)))
            : 0m;
    }

    /// <summary>
    /// Missing navigations fall back to an empty name and Unit.Piece. A line amount is its quantity
    /// times cost rounded to 2 places, and it is null when the line has no cost.
    /// </summary>
    private static StockDocumentDto ToDto(StockDocument d) => new StockDocumentDto(d.Id, d.Number, d.Type, d.Status, d.Date, d.WarehouseId, d.Warehouse?.Name ?? string.Empty, d.TargetWarehouseId, d.TargetWarehouse?.Name, d.CounterpartyId, d.Counterparty?.Name, d.Total, d.Lines.Count, d.CreatedByName, d.Note, d.PaidAmount, d.PaymentAccountId, d.CreatedAtUtc, d.PostedAtUtc, d.Lines.OrderBy(l => l.LineNo).Select(l => new StockDocumentLineDto(l.Id, l.ProductId, l.Product?.Name ?? string.Empty, l.Product?.Unit ?? Unit.Piece, l.Quantity, l.UnitCost, l.UnitCost is { } c ? Money.Round2(l.Quantity * c) : null, l.ExpectedQuantity, l.NewSalePrice, l.Product?.SalePrice)).ToList(), d.PeerBranchId, d.PeerBranchName, d.TransferId, d.CancelledAtUtc);
}
