/*
 * Serves the point-of-sale HTTP endpoints: opening, reading, listing and closing cashier shifts
 * per terminal, recording sales and returns as receipts, and fetching receipts. CreateSale and
 * CreateReturn each run inside one database transaction. They lock product rows through the stock
 * service, build a Sale entity with its lines and payments, move stock, post money or debt entries
 * to the ledger, and then save and commit together in SaveReceiptAsync. Both are keyed by the
 * client-supplied Id, so a repeated request whose Id is already stored gets the stored receipt
 * back instead of a new one. Shift figures come from stored sales and payments through
 * SummariesAsync, which other code can call because it is internal static.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Norvalix.Api.Business;
using Norvalix.Api.Contracts;
using Norvalix.Api.Data;
using Norvalix.Core.Business;
using Norvalix.Core.Entities;
using Norvalix.Api.Auth;
using Norvalix.Core.Security;

namespace Norvalix.Api.Controllers;

/// <summary>
/// Every action needs an authenticated user and adds its own policy on top. The helpers below all
/// use the injected db, so entities added or changed in one step are written by the next
/// SaveChangesAsync on that context.
/// </summary>
[ApiController]
[Route("api/pos")]
[Authorize]
public sealed class PosController(NorvalixDbContext db, StockService stock, Ledger ledger, Numbering numbering,
    CompanySettingsStore company, TimeProvider time) : ControllerBase
{
    /// <summary>
    /// Returns 204 No Content when the terminal has no open shift, so a client can treat "no shift"
    /// as a normal state. SingleOrDefault expects at most one open shift per terminal, which
    /// OpenShift enforces.
    /// </summary>
    [HttpGet("shifts/current")]
    [Authorize(Policy = Permissions.PosSell)]
    public async Task<IActionResult> CurrentShift(Guid terminalId, CancellationToken ct)
    {
        var shift = await db.Shifts.AsNoTracking()
            .Include(s => s.Terminal)
            .SingleOrDefaultAsync(s => s.TerminalId == terminalId && s.ClosedAtUtc == null, ct);
        return shift is null ? NoContent() : Ok(await ShiftDtoAsync(shift, ct));
    }

    [HttpPost("shifts/open")]
    [Authorize(Policy = Permissions.PosSell)]
    public async Task<ShiftDto> OpenShift(OpenShiftRequest request, CancellationToken ct)
    {
        // Unknown and inactive terminals give the same not-found error, so shifts can only be
        // opened on active terminals.
        var terminal = await db.PosTerminals.SingleOrDefaultAsync(
            t => t.Id == request.TerminalId && t.IsActive, ct)
            ?? throw SettingsController.NotFoundError();

        // This pre-check gives the usual conflict answer. Two requests that race past it are
        // caught by the save below.
        if (await db.Shifts.AnyAsync(s => s.TerminalId == terminal.Id && s.ClosedAtUtc == null, ct))
        {
            throw BusinessException.Conflict("shift_already_open", "Bu kassada açıq növbə var");
        }

        var actor = Actor.From(User);
        // The counter key embeds the terminal id in "N" format (32 hex digits, no hyphens), so
        // shift numbers run separately for each terminal. Opening cash is rounded to two decimals
        // before it is stored.
        var shift = new Shift
        {
            TerminalId = terminal.Id,
            Number = (int)await numbering.NextAsync($"shift:{terminal.Id:N}", ct),
            OpenedAtUtc = time.GetUtcNow(),
            OpenedById = actor.Id,
            OpenedByName = actor.Name,
            OpeningCash = Money.Round2(request.OpeningCash),
        };
        db.Shifts.Add(shift);

        // Partial unique index sayəsində eyni anda iki açılan növbə yalnız
        // birinə düşür; ikincisi DbUpdateException.
        try
        {
            await db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException)
        {
            throw BusinessException.Conflict(
                "shift_already_open", "Bu kassada açıq növbə var");
        }

        // The terminal is attached by hand so the DTO can show its code and name without another
        // query.
        shift.Terminal = terminal;
        // A newly opened shift has no sales yet, so its summary shows expected cash equal to the
        // opening cash.
        return await ShiftDtoAsync(shift, ct);
    }

    [HttpGet("shifts/{id:guid}")]
    [Authorize(Policy = Policies.ShiftsRead)]
    public async Task<ShiftDto> GetShift(Guid id, CancellationToken ct)
    {
        var shift = await db.Shifts.AsNoTracking()
            .Include(s => s.Terminal)
            .SingleOrDefaultAsync(s => s.Id == id, ct)
            ?? throw SettingsController.NotFoundError();
        return await ShiftDtoAsync(shift, ct);
    }

    [HttpPost("shifts/{id:guid}/close")]
    [Authorize(Policy = Permissions.PosSell)]
    public async Task<ShiftDto> CloseShift(Guid id, CloseShiftRequest request, CancellationToken ct)
    {
        // Loaded with tracking because the closing fields are set and saved below. A closed shift
        // cannot be closed a second time.
        var shift = await db.Shifts.Include(s => s.Terminal)
            .SingleOrDefaultAsync(s => s.Id == id, ct)
            ?? throw SettingsController.NotFoundError();
        if (shift.ClosedAtUtc is not null)
        {
            throw BusinessException.Conflict("shift_closed", "Növbə artıq bağlanıb");
        }

        // The summary is computed before the closing fields are set. Expected cash is opening cash
        // plus net cash taken in the shift: for example, opening 100, cash sales 250 and cash
        // refunds 30 give 320.
        var summary = (await SummariesAsync(db, [shift], ct))[shift.Id];
        var actor = Actor.From(User);
        shift.ClosedAtUtc = time.GetUtcNow();
        shift.ClosedById = actor.Id;
        shift.ClosedByName = actor.Name;
        shift.ClosingCash = Money.Round2(request.ClosingCash);
        // Storing the expected cash freezes it at close, and ToShiftDto prefers this stored value
        // over a recomputed one. Counted cash of 315 against 320 shows a variance of -5.
        shift.ExpectedCash = summary.ExpectedCash;
        await db.SaveChangesAsync(ct);

        // Reuses the summary computed above instead of querying again.
        return ToShiftDto(shift, summary);
    }

    [HttpGet("shifts")]
    [Authorize(Policy = Policies.ShiftsRead)]
    public async Task<Paged<ShiftDto>> Shifts(Guid? terminalId, DateOnly? from, DateOnly? to,
        int? page, int? pageSize, CancellationToken ct)
    {
        // Shifts are filtered by opening time on the half-open range [StartUtc, EndUtc), so a
        // shift opened exactly at EndUtc falls into the next period.
        var period = Period.Resolve(from, to, time);
        var query = db.Shifts.AsNoTracking()
            .Include(s => s.Terminal)
            .Where(s => s.OpenedAtUtc >= period.StartUtc && s.OpenedAtUtc < period.EndUtc);
        if (terminalId.HasValue)
        {
            var tid = terminalId.Value;
            query = query.Where(s => s.TerminalId == tid);
        }

        // The page values are normalized first. Page 3 with size 20 skips 40 rows.
        var (p, size) = Paging.Normalize(page, pageSize);
        // The total counts every matching shift before paging, so the client can compute the
        // number of pages.
        var total = await query.CountAsync(ct);
        var shifts = await query.OrderByDescending(s => s.OpenedAtUtc).Skip((p - 1) * size)
            .Take(size).ToListAsync(ct);
        // One summaries call covers the whole page with two queries in total, not two queries per
        // shift.
        var summaries = await SummariesAsync(db, shifts, ct);
        return new Paged<ShiftDto>([.. shifts.Select(s => ToShiftDto(s, summaries[s.Id]))], total, p, size);
    }

    [HttpPost("sales")]
    [Authorize(Policy = Permissions.PosSell)]
    public async Task<SaleDto> CreateSale(SaleRequest request, CancellationToken ct)
    {
        // Eyni Id ilə retry idempotent cavab qaytarır — offline queue üçün.
        if (await db.Sales.AnyAsync(s => s.Id == request.Id, ct))
        {
            return await SaleDtoAsync(request.Id, ct);
        }
        // The empty Guid is rejected because the Id is the idempotency key that retries are
        // matched on.
        if (request.Id == Guid.Empty)
        {
            throw BusinessException.BadRequest("validation_failed", "Çekin identifikatoru yoxdur");
        }

        // Checks that the terminal is active and that the shift is open and belongs to that
        // terminal, before any write.
        var (terminal, shift) = await OpenShiftForAsync(request.TerminalId, request.ShiftId, ct);
        var settings = await company.GetAsync(ct);
        var now = time.GetUtcNow();
        var actor = Actor.From(User);

        var customerId = request.CustomerId;
        // The customer is only checked for existence here, outside the transaction. Whether a
        // customer is required depends on the payment methods checked below.
        if (customerId.HasValue && !await db.Counterparties.AnyAsync(c => c.Id == customerId.Value, ct))
        {
            throw BusinessException.BadRequest("customer_required", "Müştəri tapılmadı");
        }

        // Bir transaksiya: sıra, qalıq, çek, anbar, kassa, növbə, borc.
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        // Products are locked inside the transaction, so concurrent receipts for the same products
        // wait for each other. The result is looked up by product id, and repeated ids in the
        // lines still produce separate receipt lines.
        var products = await stock.LockProductsAsync([.. request.Lines.Select(l => l.ProductId)], ct);
        // One unknown product rejects the whole sale. The transaction is disposed without a
        // commit, which rolls it back.
        if (request.Lines.Any(l => !products.ContainsKey(l.ProductId)))
        {
            throw BusinessException.BadRequest("product_not_found", "Məhsul tapılmadı");
        }

        SaleCalculation calculation;
        try
        {
            // Unit price and VAT rate come from the product rows. Only quantity (rounded to three
            // decimals) and the discounts come from the client.
            calculation = SaleCalculator.Calculate(
                [.. request.Lines.Select(l => new SaleLineInput(
                    Money.Round3(l.Quantity), products[l.ProductId].SalePrice, l.Discount,
                    products[l.ProductId].VatRate))],
                request.Discount);
        }
        catch (ArgumentException)
        {
            // Any ArgumentException from the calculator becomes one bad-request code covering both
            // discount and quantity.
            throw BusinessException.BadRequest("invalid_discount", "Endirim və ya miqdar düzgün deyil");
        }

        // For example, Cash 10.00 plus Cash 5.50 becomes a single Cash 15.50 entry before
        // validation and storage.
        var payments = MergePayments(request.Payments);
        // The merged amounts must add up to the calculated total exactly. A total of 15.50 paid as
        // cash 10 and card 5.50 passes, while card 5.49 fails. An empty payment list passes only
        // when the total is zero.
        if (payments.Any(p => p.Amount <= 0) ||
            payments.Sum(p => p.Amount) != calculation.Total)
        {
            throw BusinessException.BadRequest("payment_mismatch", "Ödəniş çekin cəminə bərabər deyil");
        }
        // Credit needs a customer, because PostPaymentsAsync records the debt against CustomerId.
        if (payments.Any(p => p.Method == PaymentMethod.Credit))
        {
            if (customerId is null)
            {
                throw BusinessException.BadRequest("customer_required", "Nisyə üçün müştəri seçin");
            }
        }

        // Only the cash part can produce change. Card and credit amounts must match exactly.
        var cashTotal = payments.Where(p => p.Method == PaymentMethod.Cash).Sum(p => p.Amount);
        decimal? cashReceived = null;
        decimal? change = null;
        if (cashTotal > 0)
        {
            // When the client omits CashReceived, the cash total is used and the change is zero.
            // If the cash portion is 17.30 and 20 is received, the change is 2.70. Without a cash
            // portion, both fields stay null even if the client sent CashReceived.
            cashReceived = Money.Round2(request.CashReceived ?? cashTotal);
            if (cashReceived < cashTotal)
            {
                throw BusinessException.BadRequest("payment_mismatch", "Verilən nağd pul azdır");
            }
            change = cashReceived - cashTotal;
        }

        // The receipt number is drawn from the terminal's numbering while the transaction is open.
        // Totals are copied from the calculation, not from the request.
        var sale = new Sale
        {
            Id = request.Id,
            Number = await NextReceiptNumberAsync(terminal, ct),
            Type = SaleType.Sale,
            TerminalId = terminal.Id,
            ShiftId = shift.Id,
            WarehouseId = terminal.WarehouseId,
            CashierId = actor.Id,
            CashierName = actor.Name,
            CustomerId = request.CustomerId,
            CreatedAtUtc = now,
            Subtotal = calculation.Subtotal,
            DiscountTotal = calculation.DiscountTotal,
            Total = calculation.Total,
            VatTotal = calculation.VatTotal,
            CashReceived = cashReceived,
            Change = change,
        };

        // Request line i is paired with calculation line i, which relies on the calculator
        // returning its lines in input order.
        for (var i = 0; i < request.Lines.Count; i++)
        {
            var product = products[request.Lines[i].ProductId];
            var line = calculation.Lines[i];
            sale.Lines.Add(new SaleLine
            {
                SaleId = sale.Id,
                LineNo = i + 1,
                ProductId = product.Id,
                Name = product.Name,
                Unit = product.Unit,
                Quantity = Money.Round3(request.Lines[i].Quantity),
                UnitPrice = product.SalePrice,
                Discount = line.Discount,
                Total = line.Total,
                VatRate = product.VatRate,
                VatAmount = line.Vat,
                UnitCost = product.AverageCost,
            });
        }
        // Cost uses each product's average cost at sale time, and each line is rounded before
        // summing. A quantity of 1.5 at a cost of 2.333 gives 3.4995 before Round2.
        sale.CostTotal = sale.Lines.Sum(l => Money.Round2(l.Quantity * l.UnitCost));

        // Payments are stored in their merged form, one row per method.
        sale.Payments.AddRange(payments.Select(p => new SalePayment
        {
            SaleId = sale.Id, Method = p.Method, Amount = p.Amount,
        }));
        db.Sales.Add(sale);

        // Negative quantities take stock out of the terminal's warehouse. Whether stock may go
        // below zero comes from the company settings.
        await stock.ApplyAsync(
            [.. sale.Lines.Select(l => new StockMove(
                l.ProductId, terminal.WarehouseId, -l.Quantity, l.UnitCost))],
            products, MovementSource.Sale, sale.Id, sale.Number, now, allowNegative: settings.AllowNegativeStock, ct);
        // A sign of 1 records money coming in and customer debt increasing.
        await PostPaymentsAsync(sale, terminal, settings, actor, sign: 1, ct);
        await SaveReceiptAsync(tx, request.Id, ct);
        // The receipt is read back with all its includes, the same way an idempotent retry reads
        // it.
        return await SaleDtoAsync(sale.Id, ct);
    }

    [HttpPost("returns")]
    [Authorize(Policy = "pos.return")]
    public async Task<SaleDto> CreateReturn(ReturnRequest request, CancellationToken ct)
    {
        // Same idempotency rule as for sales: a stored Id returns the existing receipt.
        if (await db.Sales.AnyAsync(s => s.Id == request.Id, ct))
        {
            return await SaleDtoAsync(request.Id, ct);
        }

        var (terminal, shift) = await OpenShiftForAsync(request.TerminalId, request.ShiftId, ct);
        var settings = await company.GetAsync(ct);
        var now = time.GetUtcNow();
        var actor = Actor.From(User);

        // Eyni nisyə çekin ikinci paralel qaytarması nisyə sayını və qalanı
        // əks etdirən anlıq görüntüni korlayır — bir tranzaksiya.
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        // The original receipt's row is locked first, so a concurrent return of the same receipt
        // waits here and then reads the lines' ReturnedQuantity as the other one committed it.
        await db.Database.ExecuteSqlAsync($"SELECT 1 FROM sales WHERE id = {request.OriginalSaleId} FOR UPDATE", ct);
        // Only receipts of type Sale can be returned. Asking to return a return gives not found.
        var original = await db.Sales.Include(s => s.Lines)
            .SingleOrDefaultAsync(s => s.Id == request.OriginalSaleId && s.Type == SaleType.Sale, ct)
            ?? throw BusinessException.NotFound("sale_not_found", "Çek tapılmadı");

        // A credit refund reduces the original customer's debt, so the original receipt must have
        // a customer.
        if (request.RefundMethod == PaymentMethod.Credit && original.CustomerId is null)
        {
            throw BusinessException.BadRequest(
                "customer_required", "Nisyə qaytarma üçün çekdə müştəri olmalıdır");
        }

        // Locks every product on the original receipt, including lines that are not being
        // returned.
        var products = await stock.LockProductsAsync(
            [.. original.Lines.Select(l => l.ProductId)], ct);

        // The refund inherits the customer of the original receipt, not one from the request.
        var refund = new Sale
        {
            Id = request.Id,
            Number = await NextReceiptNumberAsync(terminal, ct),
            Type = SaleType.Return,
            TerminalId = terminal.Id,
            ShiftId = shift.Id,
            WarehouseId = terminal.WarehouseId,
            CashierId = actor.Id,
            CashierName = actor.Name,
            CustomerId = original.CustomerId,
            CreatedAtUtc = now,
            OriginalSaleId = original.Id,
        };

        var lineNo = 0;
        // Lines with zero or negative quantity are skipped rather than rejected.
        foreach (var requested in request.Lines.Where(l => l.Quantity > 0))
        {
            // The line must belong to the original receipt. If the same line appears twice, the
            // second pass sees the ReturnedQuantity already raised by the first.
            var source = original.Lines.SingleOrDefault(l => l.Id == requested.SaleLineId)
                ?? throw BusinessException.BadRequest("validation_failed", "Çek sətri tapılmadı");
            var quantity = Money.Round3(requested.Quantity);
            // The remaining returnable amount is the sold quantity minus what was already
            // returned. With 5 sold and 2 returned, a request for 4 fails and a request for 3
            // passes.
            if (quantity > source.Quantity - source.ReturnedQuantity)
            {
                throw BusinessException.BadRequest(
                    "return_quantity_exceeded", "Qaytarılan miqdar satılandan çoxdur");
            }

            // Total and discount are prorated by the share of the quantity returned. Returning 1
            // of 3 from a line totalling 30.00 gives 10.00. VAT is then taken out of that
            // VAT-inclusive total.
            var ratio = quantity / source.Quantity;
            var total = Money.Round2(source.Total * ratio);
            refund.Lines.Add(new SaleLine
            {
                SaleId = refund.Id,
                LineNo = ++lineNo,
                ProductId = source.ProductId,
                Name = source.Name,
                Unit = source.Unit,
                Quantity = quantity,
                UnitPrice = source.UnitPrice,
                Discount = Money.Round2(source.Discount * ratio),
                Total = total,
                VatRate = source.VatRate,
                VatAmount = Money.VatIncluded(total, source.VatRate),
                UnitCost = source.UnitCost,
                OriginalLineId = source.Id,
            });
            // This changes the tracked original line, so it is saved in the same transaction and
            // later returns see the smaller remainder.
            source.ReturnedQuantity += quantity;
        }

        // A request whose lines all have zero quantity has nothing to return and is rejected.
        if (refund.Lines.Count == 0)
        {
            throw BusinessException.BadRequest("validation_failed", "Qaytarılacaq məhsul seçilməyib");
        }

        // The subtotal is recomputed as quantity times unit price per line, while the total is the
        // sum of the prorated line totals.
        refund.Subtotal = refund.Lines.Sum(l => Money.Round2(l.Quantity * l.UnitPrice));
        refund.DiscountTotal = refund.Lines.Sum(l => l.Discount);
        refund.Total = refund.Lines.Sum(l => l.Total);
        refund.VatTotal = refund.Lines.Sum(l => l.VatAmount);
        refund.CostTotal = refund.Lines.Sum(l => Money.Round2(l.Quantity * l.UnitCost));
        // The whole refund is paid by the single method the client chose, however the original
        // sale was paid.
        refund.Payments.Add(new SalePayment
        {
            SaleId = refund.Id, Method = request.RefundMethod, Amount = refund.Total,
        });
        db.Sales.Add(refund);

        // Positive quantities put stock back at this terminal's warehouse, which may differ from
        // the original sale's. Negative stock is always allowed here.
        await stock.ApplyAsync(
            [.. refund.Lines.Select(l => new StockMove(
                l.ProductId, terminal.WarehouseId, l.Quantity, l.UnitCost))],
            products, MovementSource.SaleReturn, refund.Id, refund.Number, now, true, ct);
        // A sign of -1 reverses the entries: cash and card amounts leave the accounts, and credit
        // reduces the customer's debt.
        await PostPaymentsAsync(refund, terminal, settings, actor, sign: -1, ct);
        // As for a sale, a parallel retry that already stored this Id gets that refund back.
        await SaveReceiptAsync(tx, request.Id, ct);
        return await SaleDtoAsync(refund.Id, ct);
    }

    [HttpGet("sales")]
    [Authorize(Policy = Policies.ShiftsRead)]
    public async Task<Paged<SaleListItem>> Sales(string? search, Guid? shiftId, Guid? terminalId, SaleType? type,
        DateOnly? from, DateOnly? to, int? page, int? pageSize, CancellationToken ct)
    {
        // A shift filter replaces the date period; without one, receipts are limited to the
        // resolved period on CreatedAtUtc.
        var query = db.Sales.AsNoTracking();
        if (shiftId is { } sid)
        {
            query = query.Where(s => s.ShiftId == sid);
        }
        else
        {
            var period = Period.Resolve(from, to, time);
            query = query.Where(s => s.CreatedAtUtc >= period.StartUtc && s.CreatedAtUtc < period.EndUtc);
        }
        if (terminalId.HasValue)
        {
            var tid = terminalId.Value;
            query = query.Where(s => s.TerminalId == tid);
        }
        if (type.HasValue)
        {
            var saleType = type.Value;
            query = query.Where(s => s.Type == saleType);
        }
        if (!string.IsNullOrWhiteSpace(search))
        {
            // Receipt numbers are matched in upper case, so the search term is uppercased to match
            // them, with the invariant culture as in the lookup by number.
            var term = search.Trim().ToUpperInvariant();
            // This is a substring match, so "12" finds every receipt number that contains 12.
            query = query.Where(s => s.Number.Contains(term));
        }

        // Projects straight to list items in the query, including the terminal code, customer name
        // and payment methods, newest receipts first.
        return await query.OrderByDescending(s => s.CreatedAtUtc).Select(s => new SaleListItem(
            s.Id, s.Number, s.Type, s.CreatedAtUtc, s.CashierName, s.Terminal.Code,
            s.Customer != null ? s.Customer.Name : null, s.Total,
            s.Payments.Select(p => p.Method).ToList())).ToPagedAsync(page, pageSize, x => x, ct);
    }

    [HttpGet("sales/{id:guid}")]
    [Authorize(Policy = Policies.ShiftsRead)]
    public Task<SaleDto> Sale(Guid id, CancellationToken ct) => SaleDtoAsync(id, ct);

    [HttpGet("sales/by-number/{number}")]
    [Authorize(Policy = Permissions.PosSell)]
    public async Task<SaleDto> SaleByNumber(string number, CancellationToken ct)
    {
        // Needs an exact number match after trimming and uppercasing. SingleOrDefault throws if
        // two receipts share a number.
        var normalized = number.Trim().ToUpperInvariant();
        var id = await db.Sales.Where(s => s.Number == normalized).Select(s => (Guid?)s.Id)
            .SingleOrDefaultAsync(ct) ?? throw BusinessException.NotFound("sale_not_found", "Çek tapılmadı");
        return await SaleDtoAsync(id, ct);
    }

    /// <summary>
    /// A shift from another terminal is reported as "not open" rather than as not found.
    /// </summary>
    private async Task<(PosTerminal Terminal, Shift Shift)> OpenShiftForAsync(
        Guid terminalId, Guid shiftId, CancellationToken ct)
    {
        var terminal = await db.PosTerminals.SingleOrDefaultAsync(
            t => t.Id == terminalId && t.IsActive, ct)
            ?? throw SettingsController.NotFoundError();
        var shift = await db.Shifts.SingleOrDefaultAsync(s => s.Id == shiftId && s.TerminalId == terminalId, ct);
        if (shift is null || shift.ClosedAtUtc is not null)
        {
            throw BusinessException.Conflict("shift_not_open", "Növbə açıq deyil");
        }
        return (terminal, shift);
    }

    private Task<string> NextReceiptNumberAsync(PosTerminal terminal, CancellationToken ct) =>
        numbering.ReceiptNumberAsync(terminal, ct);

    // Eyni ödəniş növünün təkrar sətirləri tək sətrə yığılır.
    private static List<PaymentDto> MergePayments(IReadOnlyList<PaymentDto> payments) =>
        payments.GroupBy(p => p.Method)
            .Select(g => new PaymentDto(g.Key, Money.Round2(g.Sum(p => p.Amount)))).ToList();

    /// <summary>
    /// Posts one ledger entry per stored payment, with the method deciding where it goes: the
    /// terminal's cash account, a card account, or the customer's debt.
    /// </summary>
    private async Task PostPaymentsAsync(Sale sale, PosTerminal terminal, CompanySettingsDto settings,
        Actor actor, int sign, CancellationToken ct)
    {
        var kind = sign > 0 ? MoneyTransactionKind.Sale : MoneyTransactionKind.SaleReturn;
        foreach (var payment in sale.Payments)
        {
            switch (payment.Method)
            {
                case PaymentMethod.Cash:
                    ledger.AddMoney(terminal.CashAccountId, sign * payment.Amount, kind, sale.CreatedAtUtc,
                        actor, sale.Number, sale.Id, sale.CustomerId);
                    break;
                case PaymentMethod.Card:
                    ledger.AddMoney(await CardAccountAsync(settings, terminal, ct),
                        sign * payment.Amount, kind, sale.CreatedAtUtc,
                        actor, sale.Number, sale.Id, sale.CustomerId);
                    break;
                case PaymentMethod.Credit:
                    // CustomerId is non-null here because both CreateSale and CreateReturn reject
                    // credit payments without a customer.
                    ledger.AddDebt(
                        sale.CustomerId!.Value, sign * payment.Amount,
                        sign > 0 ? DebtSource.Sale : DebtSource.SaleReturn,
                        sale.Id, sale.CreatedAtUtc, sale.Number);
                    break;
            }
        }
    }

    /// <summary>
    /// Picks the configured card account if there is one, otherwise the first active bank account
    /// by name, otherwise the terminal's cash account.
    /// </summary>
    private async Task<Guid> CardAccountAsync(CompanySettingsDto settings,
        PosTerminal terminal, CancellationToken ct) =>
        settings.CardAccountId
        ?? await db.MoneyAccounts.Where(a => a.IsActive && a.Type == MoneyAccountType.Bank)
            .OrderBy(a => a.Name).Select(a => (Guid?)a.Id).FirstOrDefaultAsync(ct)
        ?? terminal.CashAccountId;

    /// <summary>Saves and commits a sale or a refund with the given Id.</summary>
    private async Task SaveReceiptAsync(IDbContextTransaction tx, Guid id, CancellationToken ct)
    {
        try
        {
            await db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
        }
        catch (DbUpdateException)
        {
            // Eyni Id ilə paralel retry çeki artıq yaratmışsa, onu qaytar.
            await tx.RollbackAsync(ct);
            // The change tracker is cleared before the existence check, so the failed entities are
            // not sent again. If another request has already committed a receipt with this Id,
            // the caller returns that receipt. Otherwise the original error is rethrown.
            if (!await SaleExistsAsync(id))
            {
                // A bare throw rethrows the original DbUpdateException with its stack trace.
                throw;
            }
        }
    }

    private async Task<bool> SaleExistsAsync(Guid id)
    {
        // SaveChanges xətasından sonra izləyici təmizlənir.
        db.ChangeTracker.Clear();
        return await db.Sales.AnyAsync(s => s.Id == id);
    }

    private async Task<SaleDto> SaleDtoAsync(Guid id, CancellationToken ct)
    {
        // AsSplitQuery loads the Lines and Payments collections in separate queries instead of one
        // join that multiplies rows.
        var sale = await db.Sales.AsNoTracking()
            .Include(s => s.Terminal).Include(s => s.Customer)
            .Include(s => s.OriginalSale).Include(s => s.Lines).Include(s => s.Payments)
            .AsSplitQuery()
            .SingleOrDefaultAsync(s => s.Id == id, ct)
            ?? throw BusinessException.NotFound("sale_not_found", "Çek tapılmadı");
        // Lines are ordered by LineNo and payments by the numeric order of the method enum, so
        // responses have a stable order.
        return new SaleDto(sale.Id, sale.Number, sale.Type, sale.TerminalId, sale.Terminal?.Code ?? string.Empty,
            sale.ShiftId, sale.CashierName, sale.CustomerId, sale.Customer?.Name, sale.CreatedAtUtc,
            sale.Subtotal, sale.DiscountTotal, sale.Total, sale.VatTotal, sale.CashReceived, sale.Change,
            sale.OriginalSaleId, sale.OriginalSale?.Number,
            [.. sale.Lines.OrderBy(l => l.LineNo).Select(l => new SaleLineDto(
                l.Id, l.ProductId, l.Name, l.Unit, l.Quantity, l.UnitPrice, l.Discount, l.Total,
                l.VatRate, l.VatAmount, l.ReturnedQuantity))],
            [.. sale.Payments.OrderBy(p => p.Method).Select(p => new PaymentDto(p.Method, p.Amount))]);
    }

    private async Task<ShiftDto> ShiftDtoAsync(Shift shift, CancellationToken ct)
    {
        var summary = (await SummariesAsync(db, [shift], ct))[shift.Id];
        return ToShiftDto(shift, summary);
    }

    /// <summary>
    /// The variance is closing cash minus expected cash, and it is null while the shift has no
    /// closing cash. The expected cash stored at close wins over the live summary.
    /// </summary>
    private static ShiftDto ToShiftDto(Shift s, ShiftSummary summary) => new(
        s.Id, s.Number, s.TerminalId, s.Terminal?.Code ?? string.Empty,
        s.Terminal?.Name ?? string.Empty, s.OpenedAtUtc, s.OpenedByName, s.OpeningCash,
        s.ClosedAtUtc, s.ClosedByName, s.ClosingCash, s.ClosingCash is { } actual
            ? actual - (s.ExpectedCash ?? summary.ExpectedCash) : null, summary);

    /// <summary>
    /// Uses two queries for any number of shifts and groups the results in memory. Duplicate shift
    /// ids make ToDictionary throw. Shifts with no sales get zero counts and totals.
    /// </summary>
    internal static async Task<Dictionary<Guid, ShiftSummary>> SummariesAsync(
        NorvalixDbContext db, IReadOnlyList<Shift> shifts, CancellationToken ct)
    {
        var ids = shifts.Select(s => s.Id).ToList();
        var sales = await db.Sales.AsNoTracking().Where(s => ids.Contains(s.ShiftId))
            .Select(s => new { s.ShiftId, s.Type, s.Total, s.DiscountTotal }).ToListAsync(ct);
        var payments = await db.SalePayments.AsNoTracking()
            .Join(db.Sales.Where(s => ids.Contains(s.ShiftId)), p => p.SaleId, s => s.Id, (p, s) => new
            {
                s.ShiftId, s.Type, p.Method, p.Amount,
            }).ToListAsync(ct);
        return shifts.ToDictionary(s => s.Id, s =>
        {
            var ownSales = sales.Where(x => x.ShiftId == s.Id).ToList();
            var ownPayments = payments.Where(x => x.ShiftId == s.Id).ToList();
            // Sale payments count as positive and return payments as negative. Cash sales of 250
            // and cash refunds of 30 give a net of 220.
            decimal NetPaid(PaymentMethod method) => ownPayments.Where(p => p.Method == method)
                .Sum(p => p.Type == SaleType.Sale ? p.Amount : -p.Amount);

            // Net total is sales minus refunds. The discount total counts sales only.
            var saleTotal = ownSales.Where(x => x.Type == SaleType.Sale).Sum(x => x.Total);
            var refundTotal = ownSales.Where(x => x.Type == SaleType.Return).Sum(x => x.Total);
            var cashNet = NetPaid(PaymentMethod.Cash);
            return new ShiftSummary(
                ownSales.Count(x => x.Type == SaleType.Sale), ownSales.Count(x => x.Type == SaleType.Return),
                saleTotal, refundTotal,
                ownSales.Where(x => x.Type == SaleType.Sale).Sum(x => x.DiscountTotal),
                cashNet, NetPaid(PaymentMethod.Card), NetPaid(PaymentMethod.Credit),
                saleTotal - refundTotal, s.OpeningCash + cashNet);
        });
    }
}
