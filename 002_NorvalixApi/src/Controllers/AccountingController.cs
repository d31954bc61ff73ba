/*
 * Serves the accounting API: it lists, creates and deletes money transactions, and builds profit
 * and cashflow reports for a date period. Each query resolves from/to through Period.Resolve and
 * filters with a half-open range, where the start is included and the end is not. Create signs
 * each amount by direction before passing it to Ledger: money leaving an account is negative and
 * money arriving is positive. It then commits everything with one SaveChangesAsync. The two
 * reports sum those signed amounts, so they depend on that sign convention.
 */
using Norvalix.Api.Business;
using Norvalix.Api.Contracts;
using Norvalix.Api.Data;
using Norvalix.Core.Business;
using Norvalix.Core.Entities;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Norvalix.Api.Auth;

namespace Norvalix.Api.Controllers;

/// <summary>
/// Every action needs an authenticated user, and each one adds its own policy on top.
/// </summary>
[ApiController]
[Route("api")]
[Authorize]
public sealed class AccountingController(NorvalixDbContext db, Ledger ledger, TimeProvider time) : ControllerBase
{
    [HttpGet("money-transactions")]
    [Authorize(Policy = "accounting.view")]
    public async Task<Paged<MoneyTransactionDto>> Transactions(Guid? accountId, MoneyTransactionKind? kind,
        DateOnly? from, DateOnly? to, int? page, int? pageSize, CancellationToken ct)
    {
        // The start bound is inclusive and the end bound is exclusive, so an entry exactly at
        // EndUtc belongs to the next period.
        var period = Period.Resolve(from, to, time);
        var q = db.MoneyTransactions.AsNoTracking()
            .Where(t => t.DateUtc >= period.StartUtc && t.DateUtc < period.EndUtc);
        if (accountId is { } aid) q = q.Where(t => t.AccountId == aid);
        if (kind is { } k) q = q.Where(t => t.Kind == k);
        // Ordering by Id after the date gives entries with the same timestamp a fixed order, so
        // paging does not skip or repeat them.
        return await q.OrderByDescending(t => t.DateUtc).ThenBy(t => t.Id)
            .Select(t => new MoneyTransactionDto(t.Id, t.DateUtc, t.AccountId, t.Account.Name, t.Kind, t.Amount,
                t.CounterpartyId, t.Counterparty != null ? t.Counterparty.Name : null,
                t.ExpenseCategoryId, t.ExpenseCategory != null ? t.ExpenseCategory.Name : null,
                t.Note, t.DocumentNumber, t.CreatedByName, t.IsManual))
            .ToPagedAsync(page, pageSize, x => x, ct);
    }

    [HttpPost("money-transactions")]
    [Authorize(Policy = "accounting.manage")]
    public async Task<MoneyTransactionDto> Create(MoneyTransactionInput input, CancellationToken ct)
    {
        // The source account must exist for every kind, so this check runs before the switch.
        if (!await db.MoneyAccounts.AnyAsync(a => a.Id == input.AccountId, ct))
            throw BusinessException.BadRequest("account_required", "Hesabı seçin");

        var actor = Actor.From(User);
        // The amount is rounded to two decimals once, and each case below applies a sign to it.
        // For example, an input of 12.345 becomes 12.35, which an expense stores as -12.35.
        var amount = Money.Round2(input.Amount);
        var date = DateFor(input.Date);
        var note = SettingsController.Clean(input.Note);
        MoneyTransaction transaction;

        switch (input.Kind)
        {
            case ManualTransactionKind.Expense:
                if (input.ExpenseCategoryId is not { } categoryId || !await db.ExpenseCategories.AnyAsync(c => c.Id == categoryId, ct))
                    throw BusinessException.BadRequest("category_required", "Xərc kateqoriyasını seçin");
                // Expenses are stored as negative money. The category is set on the returned
                // entity before the single save below.
                transaction = ledger.AddMoney(input.AccountId, -amount, MoneyTransactionKind.Expense, date, actor, null, null, null, note, true);
                transaction.ExpenseCategoryId = categoryId;
                break;
            case ManualTransactionKind.Income:
                transaction = ledger.AddMoney(input.AccountId, amount, MoneyTransactionKind.Income, date, actor, null, null, null, note, true);
                break;
            // A supplier payment takes money out (-amount) and adds +amount to the debt ledger. A
            // customer payment does the opposite. The debt entry uses the money transaction's Id
            // as its source, and Delete relies on that link to find it.
            case ManualTransactionKind.SupplierPayment or ManualTransactionKind.CustomerPayment:
                if (input.CounterpartyId is not { } counterpartyId || !await db.Counterparties.AnyAsync(c => c.Id == counterpartyId, ct))
                    throw BusinessException.BadRequest("counterparty_required", "Kontragenti seçin");
                var payingSupplier = input.Kind == ManualTransactionKind.SupplierPayment;
                transaction = ledger.AddMoney(input.AccountId, payingSupplier ? -amount : amount,
                    payingSupplier ? MoneyTransactionKind.SupplierPayment : MoneyTransactionKind.CustomerPayment,
                    date, actor, null, null, counterpartyId, note, true);
                ledger.AddDebt(counterpartyId, payingSupplier ? amount : -amount,
                    payingSupplier ? DebtSource.SupplierPayment : DebtSource.CustomerPayment,
                    transaction.Id, date, null, note);
                break;
            case ManualTransactionKind.Transfer:
                if (input.TargetAccountId is not { } targetId || !await db.MoneyAccounts.AnyAsync(a => a.Id == targetId, ct))
                    throw BusinessException.BadRequest("account_required", "Hesabı seçin");
                if (targetId == input.AccountId)
                    throw BusinessException.BadRequest("same_account", "Köçürmə eyni hesaba edilə bilməz");
                // Both legs of a transfer share this group id. Delete uses it to remove the legs
                // together, so one account cannot keep an unbalanced half.
                var group = Guid.NewGuid();
                transaction = ledger.AddMoney(input.AccountId, -amount, MoneyTransactionKind.Transfer, date, actor, null, null, null, note, true);
                transaction.TransferGroupId = group;
                var mirror = ledger.AddMoney(targetId, amount, MoneyTransactionKind.Transfer, date, actor, null, null, null, note, true);
                mirror.TransferGroupId = group;
                break;
            // Any kind not handled above is rejected before anything is written.
            default:
                throw BusinessException.BadRequest("validation_failed", "Əməliyyatın növü düzgün deyil");
        }

        // One save commits the money entries, the mirror leg and the debt entry together.
        await db.SaveChangesAsync(ct);
        // The new row is read back through the same projection as the list, so account,
        // counterparty and category names are filled in.
        return await db.MoneyTransactions.AsNoTracking().Where(t => t.Id == transaction.Id)
            .Select(t => new MoneyTransactionDto(t.Id, t.DateUtc, t.AccountId, t.Account.Name, t.Kind, t.Amount,
                t.CounterpartyId, t.Counterparty != null ? t.Counterparty.Name : null,
                t.ExpenseCategoryId, t.ExpenseCategory != null ? t.ExpenseCategory.Name : null,
                t.Note, t.DocumentNumber, t.CreatedByName, t.IsManual))
            .SingleAsync(ct);
    }

    [HttpDelete("money-transactions/{id:guid}")]
    [Authorize(Policy = "accounting.manage")]
    public async Task<IActionResult> Delete(Guid id, CancellationToken ct)
    {
        var transaction = await db.MoneyTransactions.SingleOrDefaultAsync(t => t.Id == id, ct)
                          ?? throw SettingsController.NotFoundError();
        // Only manually entered transactions can be deleted. Rows created from sales or documents
        // are refused with a conflict.
        if (!transaction.IsManual)
            throw BusinessException.Conflict("transaction_locked", "Satış və sənəddən yaranan əməliyyat silinmir");
        // Köçürmə iki bacaq kimi daxil edilib — birini silmək balansı pozur.
        var group = transaction.TransferGroupId;
        // A transfer removes every row in its group, including the leg that was not requested. Any
        // other transaction removes only itself.
        var removed = group is { } g
            ? await db.MoneyTransactions.Where(t => t.TransferGroupId == g).ToListAsync(ct)
            : [transaction];
        db.MoneyTransactions.RemoveRange(removed);
        // This removes debt entries whose source is this id, which undoes the debt entry that a
        // counterparty payment created.
        var debt = await db.DebtEntries.Where(d => d.SourceId == id).ToListAsync(ct);
        db.DebtEntries.RemoveRange(debt);
        await db.SaveChangesAsync(ct);
        return NoContent();
    }

    // Mənfəət = (xalis satış − maya dəyəri − itki) − xərclər + digər gəlirlər.
    [HttpGet("accounting/profit")]
    [Authorize(Policy = Policies.ProfitRead)]
    public async Task<ProfitReport> Profit(DateOnly? from, DateOnly? to, CancellationToken ct)
    {
        var period = Period.Resolve(from, to, time);
        var sales = await db.Sales.AsNoTracking()
            .Where(s => s.CreatedAtUtc >= period.StartUtc && s.CreatedAtUtc < period.EndUtc)
            .GroupBy(s => s.Type)
            .Select(g => new { Type = g.Key, Total = g.Sum(s => s.Total), Cost = g.Sum(s => s.CostTotal), Vat = g.Sum(s => s.VatTotal) })
            .ToListAsync(ct);
        // Sales are grouped by type, so each type yields at most one row. A type with no rows in
        // the period gives null, and the code below reads that as 0.
        var receipts = sales.SingleOrDefault(s => s.Type == SaleType.Sale);
        var refunds = sales.SingleOrDefault(s => s.Type == SaleType.Return);

        // Only write-offs and inventory adjustments count. Outgoing quantities are negative, so
        // negating them makes the loss positive: -3 units at 2.50 gives 7.50. An inventory surplus
        // with positive quantity reduces the loss.
        var loss = await db.StockMovements.AsNoTracking()
            .Where(m => m.DateUtc >= period.StartUtc && m.DateUtc < period.EndUtc
                        && (m.Source == MovementSource.WriteOff || m.Source == MovementSource.Inventory))
            .SumAsync(m => -m.Quantity * m.UnitCost, ct);

        var expenses = await db.MoneyTransactions.AsNoTracking()
            .Where(t => t.DateUtc >= period.StartUtc && t.DateUtc < period.EndUtc
                        && (t.Kind == MoneyTransactionKind.Expense || t.Kind == MoneyTransactionKind.Income))
            .GroupBy(t => new { t.Kind, t.ExpenseCategoryId, Name = t.ExpenseCategory != null ? t.ExpenseCategory.Name : null })
            .Select(g => new { g.Key.Kind, g.Key.ExpenseCategoryId, g.Key.Name, Sum = g.Sum(t => t.Amount) })
            .ToListAsync(ct);

        // Return totals are subtracted, so they are treated as positive amounts.
        var saleTotal = receipts?.Total ?? 0m;
        var refundTotal = refunds?.Total ?? 0m;
        var net = saleTotal - refundTotal;
        // Example: sale cost 600, returned cost 60 and loss 7.50 give cogs 547.50. With sales 1000
        // and returns 100, net is 900 and gross is 352.50.
        var cogs = (receipts?.Cost ?? 0m) - (refunds?.Cost ?? 0m) + Money.Round2(loss);
        var gross = net - cogs;

        // Expenses are stored as negative values and are negated here into positive amounts,
        // largest first. A transaction with no category is grouped under a null id with an empty
        // name.
        var byCategory = expenses.Where(m => m.Kind == MoneyTransactionKind.Expense)
            .Select(m => new ExpenseByCategory(m.ExpenseCategoryId, m.Name ?? string.Empty, -m.Sum))
            .OrderByDescending(e => e.Amount).ToList();
        var expenseTotal = byCategory.Sum(e => e.Amount);
        var income = expenses.Where(m => m.Kind == MoneyTransactionKind.Income).Sum(m => m.Sum);

        // Net profit is gross minus expenses plus other income. Continuing the example, expenses
        // 200 and income 50 give 202.50. VAT is sale VAT minus return VAT.
        return new ProfitReport(period.From, period.To, saleTotal, refundTotal, net, cogs, gross,
            expenseTotal, income, gross - expenseTotal + income,
            (receipts?.Vat ?? 0m) - (refunds?.Vat ?? 0m), byCategory);
    }

    [HttpGet("accounting/cashflow")]
    [Authorize(Policy = "accounting.view")]
    public async Task<CashflowReport> Cashflow(DateOnly? from, DateOnly? to, CancellationToken ct)
    {
        var period = Period.Resolve(from, to, time);
        // Every account gets a row, including accounts with no transactions, in order of type and
        // then name.
        var accounts = await db.MoneyAccounts.AsNoTracking().OrderBy(a => a.Type).ThenBy(a => a.Name).ToListAsync(ct);

        // The opening balance is the sum of all signed amounts dated before the period starts.
        var opening = await db.MoneyTransactions.AsNoTracking()
            .Where(t => t.DateUtc < period.StartUtc)
            .GroupBy(t => t.AccountId)
            .Select(g => new { Key = g.Key, Sum = g.Sum(t => t.Amount) })
            .ToDictionaryAsync(x => x.Key, x => x.Sum, ct);

        // Inside the period, positive amounts are summed as inflow and negative amounts as
        // outflow, with outflow turned positive.
        var movement = await db.MoneyTransactions.AsNoTracking()
            .Where(t => t.DateUtc >= period.StartUtc && t.DateUtc < period.EndUtc)
            .GroupBy(t => t.AccountId)
            .Select(g => new
            {
                Key = g.Key,
                In = g.Where(t => t.Amount > 0).Sum(t => t.Amount),
                Out = g.Where(t => t.Amount < 0).Sum(t => -t.Amount),
            })
            .ToDictionaryAsync(x => x.Key, x => (x.In, x.Out), ct);

        var rows = accounts.Select(a =>
        {
            // A missing account falls back to 0 and to (0, 0). Example: opening 100, inflow 50 and
            // outflow 30 give a closing balance of 120.
            var open = opening.GetValueOrDefault(a.Id);
            var (inflow, outflow) = movement.GetValueOrDefault(a.Id);
            return new CashflowRow(a.Id, a.Name, a.Type, open, inflow, outflow, open + inflow - outflow);
        }).ToList();
        return new CashflowReport(period.From, period.To, rows);
    }

    /// <summary>
    /// An entry dated today gets the current instant. Any other date is placed at noon of that day,
    /// rather than at a day boundary.
    /// </summary>
    private DateTimeOffset DateFor(DateOnly date)
        => date == Period.Today(time) ? time.GetUtcNow() : Period.ToUtc(date).AddHours(12);
}
