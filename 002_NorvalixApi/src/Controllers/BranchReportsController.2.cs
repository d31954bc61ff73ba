using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Norvalix.Api.Branches;
using Norvalix.Api.Business;
using Norvalix.Api.Contracts;
using Norvalix.Api.Data;
using Norvalix.Core.Business;
using Norvalix.Core.Entities;

namespace Norvalix.Api.Controllers;

/// <summary>تقارير الفروع مجمّعة في مركز الرئاسة. لا تُكتب إلى الفرع أبدًا.</summary>
public sealed partial class BranchReportsController : ControllerBase
{
    [HttpGet("operations")]
    public async Task<BranchOperationsReport> Operations(
        DateOnly? from, DateOnly? to, string? branchId, CancellationToken ct)
    {
        var self = RequireHeadOffice();
        // The period gives both calendar bounds for documents and a UTC range for money rows.
        var period = Period.Resolve(from, to, bxf);
        var start = period.StartUtc;
        var end = period.EndUtc;
        var documents = new List<BranchDocumentRow>();
        var money = new List<BranchMoneyRow>();

        // Head-office rows are included when no branch is chosen or when the chosen branch is the
        // head office itself.
        if (branchId is null || branchId == self.BranchId)
        {
            // Drafts are left out. Documents filter on their DateOnly date with both ends
            // inclusive, while money filters on UTC instants with an exclusive end.
            documents.AddRange(await bxc.StockDocuments.AsNoTracking()
                .Where(d => d.Status != DocumentStatus.Draft && d.Date >= period.From && d.Date <= period.To)
                .OrderByDescending(d => d.Date).ThenByDescending(d => d.CreatedAtUtc)
                .Take(MaxOperationRows)
                .Select(d => new BranchDocumentRow(
                    self.BranchId, d.Id, d.Number, d.Type, d.Status, d.Date,
                    d.Warehouse.Name, d.Counterparty != null ? d.Counterparty.Name : null,
                    d.Total, d.Lines.Count, d.CreatedByName))
                .ToListAsync(ct));
            money.AddRange(await bxc.MoneyTransactions.AsNoTracking()
                .Where(t => t.IsManual && t.DateUtc >= start && t.DateUtc < end)
                .OrderByDescending(t => t.DateUtc)
                .Take(MaxOperationRows)
                .Select(t => new BranchMoneyRow(
                    self.BranchId, t.Id, t.Kind, t.DateUtc, t.Amount,
                    t.Account.Name, t.ExpenseCategory != null ? t.ExpenseCategory.Name : null,
                    t.Counterparty != null ? t.Counterparty.Name : null, t.Note, t.CreatedByName))
                .ToListAsync(ct));
        }

        // Synced branch rows are read for every branch when branchId is null, or for the single
        // requested branch. They are skipped only when the head office itself is requested.
        if (branchId != self.BranchId)
        {
            var remoteDocs = bxc.BranchDocuments.AsNoTracking()
                .Where(d => d.Date >= period.From && d.Date <= period.To);
            var remoteMoney = bxc.BranchMoney.AsNoTracking()
                .Where(t => !t.Deleted && t.DateUtc >= start && t.DateUtc < end);
            if (branchId is not null)
            {
                remoteDocs = remoteDocs.Where(d => d.BranchId == branchId);
                remoteMoney = remoteMoney.Where(t => t.BranchId == branchId);
            }
            documents.AddRange(await remoteDocs.OrderByDescending(d => d.Date)
                .ThenByDescending(d => d.PostedAtUtc)
                .Take(MaxOperationRows)
                .Select(d => new BranchDocumentRow(
                    d.BranchId, d.Id, d.Number, d.Type, d.Status, d.Date,
                    d.WarehouseName, d.CounterpartyName, d.Total, d.LineCount, d.CreatedByName))
                .ToListAsync(ct));
            money.AddRange(await remoteMoney.OrderByDescending(t => t.DateUtc)
                .Take(MaxOperationRows)
                .Select(t => new BranchMoneyRow(
                    t.BranchId, t.Id, t.Kind, t.DateUtc, t.Amount,
                    t.AccountName, t.CategoryName, t.CounterpartyName, t.Note, t.CreatedByName))
                .ToListAsync(ct));
        }

        // Each source was capped on its own, so the merged lists can hold up to twice
        // MaxOperationRows. They are re-sorted by date and capped again so the newest rows win
        // across all sources.
        return new BranchOperationsReport(
            period.From, period.To,
            [.. documents.OrderByDescending(d => d.Date).Take(MaxOperationRows)],
            [.. money.OrderByDescending(m => m.DateUtc).Take(MaxOperationRows)],
            await BranchInfoAsync(ct));
    }

    /// <summary>
    /// Returns count negatively, so summing signed amounts nets sales against returns.
    /// </summary>
    private static decimal Signed(SaleType type, decimal amount) =>
        type == SaleType.Sale ? amount : -amount;

    /// <summary>
    /// The result is null whenever either side is unknown, rather than treating the missing side as
    /// zero.
    /// </summary>
    private static decimal? Difference(decimal? closing, decimal? expected) =>
        closing is null || expected is null ? null : closing.Value - expected.Value;

    /// <summary>
    /// The average ticket is sold divided by the number of sales only, so returns do not lower it.
    /// With no sales it is 0, which avoids a division by zero. For example, 100 sold over 3 sales
    /// gives 33.33.
    /// </summary>
    private static BranchSalesRow Summary(
        string branchId, IEnumerable<SaleFact> source, decimal expenses)
    {
        var rows = source.ToList();
        var sales = rows.Where(f => f.Type == SaleType.Sale).ToList();
        var returns = rows.Where(f => f.Type == SaleType.Return).ToList();
        var sold = sales.Sum(f => f.Total);
        var returned = returns.Sum(f => f.Total);
        var net = sold - returned;
        var gross = sales.Sum(f => f.Cost) - returns.Sum(f => f.Cost);
        return new BranchSalesRow(
            branchId, sales.Count, sold, returns.Count, returned,
            sales.Sum(f => f.Discount), net,
            sales.Count == 0 ? 0m : Money.Round2(sold / sales.Count),
            gross, net - gross, expenses);
    }

    /// <summary>
    /// Throws when there is no active sync setup or when this installation is not the head office.
    /// </summary>
    private SyncActive RequireHeadOffice()
    {
        var self = bxd.Active;
        if (self is null || !self.IsHeadOffice) throw BranchErrors.NotHeadOffice();
        return self;
    }

    private async Task<IReadOnlyList<BranchSyncInfoDto>> BranchInfoAsync(CancellationToken ct) =>
        await bxc.Set<BranchSyncInfo>().AsNoTracking()
            .Select(b => new BranchSyncInfoDto(
                b.BranchId, b.CompanyName, b.LastActivityUtc, b.BackfillComplete))
            .ToListAsync(ct);

    /// <summary>
    /// A null argument counts as absent, so the other value is returned, and the result is null
    /// only when both are null.
    /// </summary>
    private static DateTimeOffset? Max(DateTimeOffset? a, DateTimeOffset? b) =>
        a is null ? b : b is null || a > b ? a : b;

    private static decimal PaymentAmount(
        PaymentMethod method, ref (IReadOnlyList<BranchSalePaymentRow> remote,
            List<(Guid Invoice, SaleType Type, PaymentMethod Method, decimal Amount)> ownPayments) payments) =>
        payments.ownPayments.Where(p => p.Method == method).Sum(p => Signed(p.Type, p.Amount));

    private sealed record SaleFact(
        string BranchId, SaleType Type, DateTimeOffset CreatedAtUtc,
        decimal Total, decimal Discount, decimal Cost);
}
