using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Norvalix.Api.Branches;
using Norvalix.Api.Business;
using Norvalix.Api.Contracts;
using Norvalix.Core.Entities;

namespace Norvalix.Api.Controllers;

// Raportim konsoliduar i degëve nga qendra.
// Të dhënat e degëve agregohen këtu në server.
[ApiController]
[Route("api/reports/branches")]
[Authorize(Policy = "reports.view")]
public sealed partial class BranchReportsController(NorvalixDbContext db, IWebHostEnvironment env)
    : ControllerBase
{
    // GET /api/reports/branches — {from?,to?}.
    [HttpGet]
    public async Task<BranchSalesReport> Get(
        [FromQuery] DateOnly? from, [FromQuery] DateOnly? to, CancellationToken ct)
    {
        // Punonjësit e degëve s’duhen të shohin shitjet e njëri-tjetrit.
        var self = RequireHeadOffice();
        // Start is inclusive and end exclusive in every query below, so a record stamped exactly
        // at the end falls outside the period.
        var period = Period.Resolve(from, to, env);
        var start = period.StartUtc;
        var end = period.EndUtc;

        // Shitjet e vetë qendrës.
        var synced = await db.Sales.AsNoTracking()
            .Where(s => s.CreatedAtUtc >= start && s.CreatedAtUtc < end)
            .Select(s => new SaleFact(self.BranchId, s.Type, s.CreatedAtUtc, s.Total, s.DiscountTotal, s.CostTotal))
            .ToListAsync(ct);

        // Shitjet e degëve, të sinkronizuara në qendër.
        var live = await db.BranchSales.AsNoTracking()
            .Where(s => s.CreatedAtUtc >= start && s.CreatedAtUtc < end)
            .Select(s => new SaleFact(s.BranchId, s.Type, s.CreatedAtUtc, s.Total, s.DiscountTotal, s.CostTotal))
            .ToListAsync(ct);

        // Head-office sales are tagged with the caller's branch id, so both lists share one key
        // space for the grouping below.
        var facts = synced.Concat(live).ToList();

        // Pagesat e shitjeve të qendrës, sipas mënyrës së pagesës.
        var receipts = await db.SalePayments.AsNoTracking()
            .Join(db.Sales.Where(s => s.CreatedAtUtc >= start && s.CreatedAtUtc < end),
                p => p.SaleId, s => s.Id, (p, s) => new
            {
                s.Type,
                Method = p.Method,
                p.Amount,
            })
            .ToListAsync(ct);

        // Degët sjellin ndarjen e pagesës në shuma cash / kartë / kredi.
        var splits = await db.BranchSales.AsNoTracking()
            .Where(s => s.CreatedAtUtc >= start && s.CreatedAtUtc < end)
            .Select(s => new { s.BranchId, s.Type, s.CashAmount, s.CardAmount, s.CreditAmount })
            .ToListAsync(ct);

        // Kthimet zbriten nga pagesat; shumat zero nuk shfaqen.
        var payments = receipts
            .Select(p => (BranchId: self.BranchId, p.Method, Amount: Signed(p.Type, p.Amount)))
            .Concat(splits.SelectMany(s => new (string BranchId, PaymentMethod Method, decimal Amount)[]
            {
                (s.BranchId, PaymentMethod.Cash, Signed(s.Type, s.CashAmount)),
                (s.BranchId, PaymentMethod.Card, Signed(s.Type, s.CardAmount)),
                (s.BranchId, PaymentMethod.Credit, Signed(s.Type, s.CreditAmount)),
            }))
            .GroupBy(p => (p.BranchId, p.Method))
            .Select(g => new BranchPaymentRow(g.Key.BranchId, g.Key.Method, g.Sum(p => p.Amount)))
            .Where(p => p.Amount != 0)
            .OrderBy(p => p.BranchId, StringComparer.Ordinal)
            .ThenBy(p => p.Method)
            .ToList();

        // Shpenzimet e degëve, të grupuara sipas degës.
        var expenses = await db.BranchMoney.AsNoTracking()
            .Where(t => !t.Deleted && t.Kind == MoneyTransactionKind.Expense
                && t.DateUtc >= start && t.DateUtc < end)
            .GroupBy(t => t.BranchId)
            .Select(g => new { g.Key, Sum = g.Sum(t => -t.Amount) })
            .ToListAsync(ct);

        // ToDictionary throws on a duplicate key, but the grouping already yields each branch id
        // once, so this cannot collide.
        var expensesByBranch = expenses.ToDictionary(x => x.Key, x => x.Sum);

        // Shpenzimet e qendrës janë në bazën e qendrës.
        var own = await db.MoneyTransactions.AsNoTracking()
            .Where(t => t.Kind == MoneyTransactionKind.Expense && t.DateUtc >= start && t.DateUtc < end)
            .SumAsync(t => -t.Amount, ct);

        // Indexing overwrites any grouped expense total already keyed by the head office's own
        // branch id, so the head office's figure always comes from its own transaction table
        // rather than from synced branch money.
        expensesByBranch[self.BranchId] = own;

        var info = await BranchInfoAsync(ct);

        // Counts take raw sales, while totals and profit pass through Signed, so a refund still
        // counts as one non-retail sale but reduces the money figures.
        static BranchSalesRow Row(string id, IEnumerable<SaleFact> fs, decimal expenses) =>
            new(id,
                fs.Count(f => f.Type == SaleType.Sale),
                fs.Count(f => f.Type != SaleType.Sale),
                fs.Sum(f => Signed(f.Type, f.Total)),
                fs.Sum(f => Signed(f.Type, f.Total - f.Cost)),
                expenses);

        // Branches listed in the branch info appear even with no sales in the period, getting zero
        // counts and sums; ids seen only in sales are added too, and Distinct keeps each branch to
        // one row.
        var branches = info.Select(b => b.BranchId).Concat(facts.Select(f => f.BranchId))
            .Distinct().ToList()
            .Select(id => Row(id, facts.Where(f => f.BranchId == id),
                expensesByBranch.GetValueOrDefault(id)))
            .ToList();

        // Days are grouped by local date, not by UTC date, so a sale near midnight UTC lands on
        // the day the branch sees on its calendar.
        var days = facts
            .GroupBy(f => new { Date = Period.LocalDate(f.CreatedAtUtc), f.BranchId })
            .Select(g => new BranchDayRow(g.Key.Date, g.Key.BranchId,
                g.Count(f => f.Type == SaleType.Sale),
                g.Sum(f => Signed(f.Type, f.Total)),
                g.Sum(f => Signed(f.Type, f.Total - f.Cost))))
            .OrderBy(d => d.Date)
            .ThenBy(d => d.BranchId, StringComparer.Ordinal)
            .ToList();

        // The summary row uses an empty branch id and the sum of all expense values, including the
        // head office entry set above.
        var total = new BranchSalesReport(period.From, period.To, branches,
            Summary(string.Empty, facts, expensesByBranch.Values.Sum()),
            days,
            (IReadOnlyList<BranchPaymentRow>)payments, info);

        return total;
    }
}
