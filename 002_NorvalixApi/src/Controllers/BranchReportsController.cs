/*
 * Serves head-office reports that merge this installation's own live data with rows synced in from
 * other branches. Every endpoint except Branches first calls RequireHeadOffice, which throws
 * unless the sync identity has an active head office. Period reports resolve their range through
 * Period.Resolve, query the hub's own tables and the Branch* tables separately, then concatenate,
 * sort and cap the results. BranchInfoAsync builds the per-branch sync status that most reports
 * return with their data, and StockRowsAsync supplies the row set behind both stock endpoints.
 */
using Norvalix.Api.Business;
using Norvalix.Api.Branches;
using Norvalix.Api.Contracts;
using Norvalix.Api.Data;
using Norvalix.Api.Options;
using Norvalix.Core.Business;
using Norvalix.Core.Entities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace Norvalix.Api.Controllers;

/// <summary>
/// Read-only head-office reports over the hub's per-branch data: the branch list with sync
/// staleness, stock per branch and consolidated per product, and stock transfers.
/// </summary>
[ApiController]
[Route("api/reports/branches")]
[Authorize(Policy = "reports.view")]
public sealed class BranchReportsController(
    NorvalixDbContext db, SyncIdentity identity, IOptionsMonitor<NorvalixOptions> options, TimeProvider time) : ControllerBase
{
    /// <summary>Soft cap on an operations report's per-transaction rows; totals stay exact.</summary>
    private const int MaxOperationRows = 500;

    /// <summary>
    /// All branches with their last-sync age and staleness.
    /// </summary>
    [HttpGet]
    public async Task<BranchListReport> Branches(CancellationToken ct)
    {
        // There is no head-office guard here, so a non-head-office caller gets an empty list from
        // BranchInfoAsync. The configured StaleAfterHours is returned as is, without the minimum
        // of one hour that BranchInfoAsync applies when it computes staleness.
        return new BranchListReport(
            await BranchInfoAsync(ct), options.CurrentValue.Sync.StaleAfterHours);
    }

    /// <summary>Current stock valued at cost per branch — head office only.</summary>
    [HttpGet("stock")]
    public async Task<BranchStockReport> Stock(
        string? branchId, string? search, int? page, int? pageSize, CancellationToken ct)
    {
        // The returned identity supplies the own branch id, which decides whether live or snapshot
        // stock is read.
        var self = RequireHeadOffice();
        // A missing, zero or negative page becomes 1, so page -2 serves the first page.
        var itemPage = Math.Max(1, page ?? 1);
        // A page size of 0 becomes 1, 10000 becomes 5000, and a missing one becomes 100.
        var itemPageSize = Math.Clamp(pageSize ?? 100, 1, 5000);
        // Every matching row is loaded and then paged in memory, so the count and value total can
        // cover the whole set.
        var (rows, branches) = await StockRowsAsync(self, branchId, search, ct);
        // Page 3 with page size 100 skips 200 rows and takes the next 100; a page past the end
        // yields an empty list.
        var items = rows.Skip((itemPage - 1) * itemPageSize).Take(itemPageSize).ToList();
        // The value total sums all rows, not only the current page, and the snapshot times come
        // from the same branch info.
        return new BranchStockReport(
            items,
            rows.Count,
            itemPage,
            itemPageSize,
            rows.Sum(r => r.Value),
            SnapshotInfos(branches),
            branches);
    }

    /// <summary>
    /// Every branch's stock worth cost consolidated per product into one listing row —
    /// head office only. There is no value cut-off.
    /// </summary>
    [HttpGet("stock/products")]
    public async Task<BranchStockByProductReport> StockByProduct(string? search, int? page, int? pageSize, CancellationToken ct)
    {
        // Same guard and paging rules as Stock, but the branch filter is always null, so the live
        // own rows and every other branch's complete snapshot rows are read.
        var self = RequireHeadOffice();
        var itemPage = Math.Max(1, page ?? 1);
        var itemPageSize = Math.Clamp(pageSize ?? 100, 1, 5000);
        // The keys built below look like "g:" plus 32 hex digits for a global id, "b:123" for
        // barcode 123, or "n:" plus the lowercased name, a bar and the SKU. An empty barcode falls
        // through to the name key.
        var (rows, branches) = await StockRowsAsync(self, null, search, ct);
        // Products merge by Global Id, else by barcode, else by name and SKU.
        var items = rows.GroupBy(r => r.ProductGlobalId is { } gid ? $"g:{gid:N}"
                : r.Barcode is { Length: > 0 } barcode ? $"b:{barcode}"
                : $"n:{r.ProductName.ToLowerInvariant()}|{r.Sku}")
            .Select(g =>
            {
                // Name, SKU, barcode and unit come from the group's first row, which is the first
                // one in StockRowsAsync's ordering by name, global id, branch and warehouse.
                var first = g.First();
                // Quantity and value are summed over every branch and warehouse in the group, and
                // a nested grouping gives each branch's share. So 4 units in two warehouses of one
                // branch plus 3 in another branch yield 7 in total and two branch entries.
                return new BranchStockProductRow(
                    g.Key, first.ProductGlobalId, first.ProductName, first.Sku, first.Barcode, first.Unit,
                    g.Sum(r => r.Quantity),
                    g.Sum(r => r.Value),
                    g.GroupBy(r => r.BranchId).Select(b => new BranchStockByBranch(
                            b.Key, b.Sum(r => r.Quantity), b.Sum(r => r.Value)))
                        .ToList());
            })
            .OrderBy(r => r.ProductName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // Paging happens after grouping, so page sizes count products, not stock rows.
        var pagedItems = items.Skip((itemPage - 1) * itemPageSize).Take(itemPageSize).ToList();
        // The total count and value cover every grouped product, not just this page.
        return new BranchStockByProductReport(
            pagedItems,
            items.Count,
            itemPage,
            itemPageSize,
            items.Sum(r => r.Value),
            SnapshotInfos(branches),
            branches);
    }

    /// <summary>Transfers in a period plus everything still in transit.</summary>
    [HttpGet("transfers")]
    public async Task<BranchTransfersReport> Transfers(
        DateOnly? from, DateOnly? to, string? status, string? branchId, CancellationToken ct)
    {
        // The head office's branch id is passed to the list and detail mappers below.
        var self = RequireHeadOffice();
        var period = Period.Resolve(from, to, time);

        // In transit regardless of age; everything else only within the period.
        var query = db.BranchTransfers.AsNoTracking()
            .Where(t => (t.Date >= period.From && t.Date <= period.To)
                || t.Status == BranchTransferStatus.InTransit);
        // A branch filter matches transfers on either side, sent from or received by that branch.
        if (branchId is not null)
            query = query.Where(t => t.FromBranchId == branchId || t.ToBranchId == branchId);

        // Newest sent first; the counts and totals below are taken from this full list before any
        // status filter or row cap.
        var transfers = await query.OrderByDescending(t => t.SentAtUtc).ToListAsync(ct);
        // In-transit transfers outside the period are included in these counts because the query
        // let them through regardless of date.
        var counts = new BranchTransferCounts(
            transfers.Count(t => t.Status == BranchTransferStatus.InTransit),
            transfers.Count(t => t.Status == BranchTransferStatus.Accepted),
            transfers.Count(t => t.Status == BranchTransferStatus.Accepted && t.HasDifference),
            transfers.Count(t => t.Status == BranchTransferStatus.Rejected));

        // Independent per-section status filter; the counts stay the unfiltered totals.
        IEnumerable<BranchTransfer> filtered = status switch
        {
            "inTransit" => transfers.Where(t => t.Status == BranchTransferStatus.InTransit),
            "accepted" => transfers.Where(t => t.Status == BranchTransferStatus.Accepted),
            "difference" => transfers.Where(t => t.Status == BranchTransferStatus.Accepted && t.HasDifference),
            "rejected" => transfers.Where(t => t.Status == BranchTransferStatus.Rejected),
            _ => transfers
        };
        // The 500-row cap applies after the status filter. An unrecognised or missing status
        // string leaves every fetched transfer in the list.
        IReadOnlyList<BranchTransferListItem> items = filtered.Take(MaxOperationRows)
            .Select(t => BranchTransfersController.ToListItem(t, self.BranchId)).ToList();

        // The in-transit total follows the branch filter but ignores the status filter and the row
        // cap.
        var totalInTransit = transfers
            .Where(t => t.Status == BranchTransferStatus.InTransit)
            .Sum(t => t.Total);
        // The branch list is loaded last and does not affect which transfers are shown.
        var branches = await BranchInfoAsync(ct);
        return new BranchTransfersReport(period.From, period.To, items, counts, totalInTransit, branches);
    }

    /// <summary>
    /// One transfer with its lines. No status guard: in-transit, received, and rejected all open.
    /// </summary>
    [HttpGet("transfers/{id:guid}")]
    public async Task<BranchTransferDto> Transfer(Guid id, CancellationToken ct)
    {
        // A missing id throws TransferNotFound through the null-coalescing throw.
        var self = RequireHeadOffice();
        var transfer = await db.BranchTransfers.AsNoTracking().SingleOrDefaultAsync(t => t.Id == id, ct)
            ?? throw BranchErrors.TransferNotFound();
        // The DTO mapping, including its line loading, is shared with the transfers controller.
        return await BranchTransfersController.ToDtoAsync(db, transfer, self.BranchId, ct);
    }

    /// <summary>
    /// Lists posted documents and money movements in a period for the head office's own data and
    /// for synced branches, newest first. A null branch id reads both sources, the own id reads
    /// only local tables, and any other id reads only that branch's synced rows.
    /// </summary>
    [HttpGet("operations")]
    public async Task<BranchOperationsReport> Operations(
        DateOnly? from, DateOnly? to, string? branchId, CancellationToken ct)
    {
        var self = RequireHeadOffice();
        var period = Period.Resolve(from, to, time);
        // Documents are filtered on the inclusive DateOnly bounds, while money uses the UTC
        // instants with an exclusive end.
        var start = period.StartUtc;
        var end = period.EndUtc;
        // Both lists collect rows from up to two sources before the final merge.
        var documents = new List<BranchDocumentRow>();
        var money = new List<BranchMoneyRow>();

        // Own data lives in the local tables and is read only for no filter or the own branch id.
        if (branchId is null || branchId == self.BranchId)
        {
            // Drafts are excluded. The warehouse, counterparty and line count are read through
            // navigations inside the projection.
            documents.AddRange(await db.StockDocuments.AsNoTracking()
                .Where(d => d.Status != DocumentStatus.Draft && d.Date >= period.From && d.Date <= period.To)
                .OrderByDescending(d => d.Date).ThenByDescending(d => d.CreatedAtUtc)
                .Take(MaxOperationRows)
                .Select(d => new BranchDocumentRow(
                    self.BranchId, d.Id, d.Number, d.Type, d.Status, d.Date,
                    d.Warehouse.Name, d.Counterparty != null ? d.Counterparty.Name : null,
                    d.Total, d.Lines.Count, d.CreatedByName))
                .ToListAsync(ct));
            // Only manual money transactions are listed, with DateUtc in the half-open range from
            // start to end.
            money.AddRange(await db.MoneyTransactions.AsNoTracking()
                .Where(t => t.IsManual && t.DateUtc >= start && t.DateUtc < end)
                .OrderByDescending(t => t.DateUtc)
                .Take(MaxOperationRows)
                .Select(t => new BranchMoneyRow(
                    self.BranchId, t.Id, t.Kind, t.DateUtc, t.Amount,
                    t.Account.Name, t.ExpenseCategory != null ? t.ExpenseCategory.Name : null,
                    t.Counterparty != null ? t.Counterparty.Name : null, t.Note, t.CreatedByName))
                .ToListAsync(ct));
        }

        // This also runs when branchId is null, so an unfiltered report merges both sources.
        if (branchId != self.BranchId)
        {
            // Synced documents carry flattened names and counts, so no navigation is needed.
            var remoteDocs = db.BranchDocuments.AsNoTracking()
                .Where(d => d.Date >= period.From && d.Date <= period.To);
            // Synced money rows flagged Deleted are left out.
            var remoteMoney = db.BranchMoney.AsNoTracking()
                .Where(t => !t.Deleted && t.DateUtc >= start && t.DateUtc < end);
            // A specific branch narrows both synced queries the same way.
            if (branchId is not null)
            {
                // Filtering by an unknown id simply yields no remote rows.
                remoteDocs = remoteDocs.Where(d => d.BranchId == branchId);
                // Both synced queries get the same branch filter, so documents and money always
                // cover the same branch.
                remoteMoney = remoteMoney.Where(t => t.BranchId == branchId);
            }
            // Each source is capped at 500 rows in the database before merging.
            documents.AddRange(await remoteDocs.OrderByDescending(d => d.Date)
                .ThenByDescending(d => d.PostedAtUtc)
                .Take(MaxOperationRows)
                .Select(d => new BranchDocumentRow(
                    d.BranchId, d.Id, d.Number, d.Type, d.Status, d.Date,
                    d.WarehouseName, d.CounterpartyName, d.Total, d.LineCount, d.CreatedByName))
                .ToListAsync(ct));
            // Remote money is ordered by DateUtc only, with no tie-breaker before the cap.
            money.AddRange(await remoteMoney.OrderByDescending(t => t.DateUtc)
                .Take(MaxOperationRows)
                .Select(t => new BranchMoneyRow(
                    t.BranchId, t.Id, t.Kind, t.DateUtc, t.Amount,
                    t.AccountName, t.CategoryName, t.CounterpartyName, t.Note, t.CreatedByName))
                .ToListAsync(ct));
        }

        // With both sources present up to 1000 rows per list are merged, re-sorted and cut back to
        // the newest 500. The re-sort is by date alone and LINQ ordering is stable, so rows with
        // equal dates keep own-before-remote order.
        return new BranchOperationsReport(
            period.From, period.To,
            [.. documents.OrderByDescending(d => d.Date).Take(MaxOperationRows)],
            [.. money.OrderByDescending(m => m.DateUtc).Take(MaxOperationRows)],
            await BranchInfoAsync(ct));
    }

    /// <summary>
    /// A sale keeps its amount and any other type is negated, so a return of 40 contributes -40.
    /// </summary>
    private static decimal Signed(SaleType type, decimal amount) =>
        type == SaleType.Sale ? amount : -amount;

    /// <summary>
    /// Null when either side is missing. Closing 95 against expected 100 gives -5.
    /// </summary>
    private static decimal? Difference(decimal? closing, decimal? expected) =>
        closing is null || expected is null ? null : closing.Value - expected.Value;

    /// <summary>
    /// Builds one branch's sales row from its facts and its expenses figure.
    /// </summary>
    private static BranchSalesRow Summary(
        string branchId, IEnumerable<SaleFact> source, decimal expenses)
    {
        // Materialised once because the facts are filtered and summed several times.
        var rows = source.ToList();
        var sales = rows.Where(f => f.Type == SaleType.Sale).ToList();
        var returns = rows.Where(f => f.Type == SaleType.Return).ToList();
        // Sales totals of 100 and 50 with one return of 30 give sold 150, returned 30 and net 120.
        var sold = sales.Sum(f => f.Total);
        var returned = returns.Sum(f => f.Total);
        var net = sold - returned;
        // The value named gross is sales cost minus return cost, and net minus that value is
        // passed after it.
        var gross = sales.Sum(f => f.Cost) - returns.Sum(f => f.Cost);
        // The average divides sold by the sale count, 150 over 2 giving 75, and is zero when there
        // are no sales so it never divides by zero.
        return new BranchSalesRow(
            branchId, sales.Count, sold, returns.Count, returned,
            sales.Sum(f => f.Discount), net,
            sales.Count == 0 ? 0m : Money.Round2(sold / sales.Count),
            gross, net - gross, expenses);
    }

    /// <summary>
    /// Throws NotHeadOffice when the identity has no active head office.
    /// </summary>
    private SyncActive RequireHeadOffice() => identity.ActiveHeadOffice ?? throw BranchErrors.NotHeadOffice();

    /// <summary>
    /// The org's branches from the cached identity, plus senders missing from it, with the last
    /// message and complete snapshot each one sent. Self counts as seen now and is never stale.
    /// Empty when this installation is not an active head office.
    /// </summary>
    private async Task<IReadOnlyList<BranchSyncInfoDto>> BranchInfoAsync(CancellationToken ct)
    {
        // Unlike RequireHeadOffice this does not throw; it returns an empty list instead.
        var self = identity.ActiveHeadOffice;
        if (self == null) return [];
        // Newest received message per sending branch, keyed by sender id.
        var lastMessages = (await db.SyncInbox.AsNoTracking()
                .GroupBy(m => m.FromBranch)
                .Select(g => new { g.Key, Last = g.Max(m => m.ReceivedAtUtc) })
                .ToListAsync(ct))
            .ToDictionary(x => x.Key, x => x.Last);
        // Only complete snapshots count, so a partly received snapshot never moves a branch's
        // snapshot time.
        var lastSnapshots = (await db.BranchStockSnapshots.AsNoTracking()
                .Where(s => s.Complete)
                .GroupBy(s => s.BranchId)
                .Select(g => new { g.Key, Last = g.Max(s => s.TakenAtUtc) })
                .ToListAsync(ct))
            .ToDictionary(x => x.Key, x => x.Last);
        // One now value is used for every row so all ages are measured against the same instant.
        var now = time.GetUtcNow();
        // A configured value below 1, such as 0, becomes one hour, so staleness always needs at
        // least an hour of silence.
        var staleAfter = TimeSpan.FromHours(Math.Max(1, options.CurrentValue.Sync.StaleAfterHours));
        // Ids already covered by the cached branch list; senders outside it are added after the
        // loop.
        var known = identity.Branches.Select(b => b.BranchId).ToHashSet();
        var rows = identity.Branches.Select(b =>
        {
            // The own branch reports now for last seen and last snapshot because its data is read
            // live.
            var isSelf = b.BranchId == self.BranchId;
            DateTimeOffset? lastMessage = lastMessages.TryGetValue(b.BranchId, out var message) ? message : null;
            DateTimeOffset? lastSnapshot = lastSnapshots.TryGetValue(b.BranchId, out var snapshot) ? snapshot : null;
            // Last seen is the later of the relay's last-seen time and the newest sync message,
            // so either source alone keeps a branch fresh.
            var lastSeen = isSelf ? now : Max(b.LastSeenAtUtc, lastMessage);
            // With a two-hour limit, a branch last seen three hours ago is stale; one never seen
            // at all is stale too.
            var stale = !isSelf && (!lastSeen.HasValue || now - lastSeen.Value > staleAfter);
            return new BranchSyncInfoDto(b.BranchId, b.Code, b.Name, b.IsHeadOffice, isSelf,
                b.Joined, isSelf ? now : b.LastSeenAtUtc, lastMessage, isSelf ? now : lastSnapshot, lastSeen, stale);
        }).ToList();
        // Senders missing from the branch list still get a row, with their id as code and name.
        foreach (var id in lastMessages.Keys.Where(k => !known.Contains(k) && k != self.BranchId))
        {
            // The sender's last message serves as both message time and last-seen time, and the
            // relay time is null because the branch list has no entry for it.
            var last = lastMessages[id];
            // A complete snapshot from an unlisted sender is still reported.
            DateTimeOffset? lastSnapshot = lastSnapshots.TryGetValue(id, out var snapshot) ? snapshot : null;
            rows.Add(new BranchSyncInfoDto(id, id, id, false, false, false, null, last, lastSnapshot, last,
                now - last > staleAfter));
        }
        // Listed branches come first in the identity's order, then unlisted senders in dictionary
        // order.
        return rows;
    }

    /// <summary>
    /// The later of two optional instants, treating null as absent: null and t give t, and both
    /// null give null.
    /// </summary>
    private static DateTimeOffset? Max(DateTimeOffset? a, DateTimeOffset? b) =>
        a is null ? b : b is null || a > b ? a : b;

    /// <summary>
    /// One sale or return flattened from either local or synced sales, so Summary and the daily
    /// rows treat both sources alike.
    /// </summary>
    private sealed record SaleFact(
        string BranchId, SaleType Type, DateTimeOffset CreatedAtUtc,
        decimal Total, decimal Discount, decimal Cost);

    /// <summary>When each branch's stock was last captured; the head office's own stock is live.</summary>
    [HttpGet("snapshots")]
    public async Task<IReadOnlyList<BranchSnapshotInfo>> Snapshots(CancellationToken ct)
    {
        // Called only to reject non-head-office callers; its result is unused.
        RequireHeadOffice();
        return SnapshotInfos(await BranchInfoAsync(ct));
    }

    // GET /api/reports/branches/sales — {from?,to?}.
    [HttpGet("sales")]
    public async Task<BranchSalesReport> Sales(
        [FromQuery] DateOnly? from, [FromQuery] DateOnly? to, CancellationToken ct)
    {
        // Punonjësit e degëve s’duhen të shohin shitjet e njëri-tjetrit.
        var self = RequireHeadOffice();
        // The same period is applied to sales, payments and expenses, all filtered on the
        // half-open UTC range.
        var period = Period.Resolve(from, to, time);
        var start = period.StartUtc;
        var end = period.EndUtc;

        // Shitjet e vetë qendrës.
        var ownSales = await db.Sales.AsNoTracking()
            .Where(s => s.CreatedAtUtc >= start && s.CreatedAtUtc < end)
            .Select(s => new SaleFact(self.BranchId, s.Type, s.CreatedAtUtc, s.Total, s.DiscountTotal, s.CostTotal))
            .ToListAsync(ct);

        // Shitjet e degëve, të sinkronizuara në qendër.
        var branchSales = await db.BranchSales.AsNoTracking()
            .Where(s => s.CreatedAtUtc >= start && s.CreatedAtUtc < end)
            .Select(s => new SaleFact(s.BranchId, s.Type, s.CreatedAtUtc, s.Total, s.DiscountTotal, s.CostTotal))
            .ToListAsync(ct);

        // Own facts come first, each tagged with the head office's branch id.
        var facts = ownSales.Concat(branchSales).ToList();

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

        // The synced figures are negated before summing, so an amount of -20 counts as 20.
        var expensesByBranch = expenses.ToDictionary(x => x.Key, x => x.Sum);

        // Shpenzimet e qendrës janë në bazën e qendrës.
        var own = await db.MoneyTransactions.AsNoTracking()
            .Where(t => t.Kind == MoneyTransactionKind.Expense && t.DateUtc >= start && t.DateUtc < end)
            .SumAsync(t => -t.Amount, ct);

        // The own branch's expense total is read from local money transactions and overwrites any
        // synced entry under the same id. It is set even when zero, so the own branch always has
        // an expenses value.
        expensesByBranch[self.BranchId] = own;

        // Loaded before the branch rows so listed branches are included even without sales.
        var info = await BranchInfoAsync(ct);

        // Listed branch ids come first, then any id that only appears in sales facts. Distinct
        // keeps the first occurrence, and a branch with no sales gets a row of zeros plus its
        // expenses.
        var branches = info.Select(b => b.BranchId).Concat(facts.Select(f => f.BranchId))
            .Distinct().ToList()
            .Select(id => Summary(id, facts.Where(f => f.BranchId == id),
                expensesByBranch.GetValueOrDefault(id)))
            .ToList();

        // Days are keyed by the date Period.LocalDate gives for each fact, per branch. Returns
        // lower both revenue and margin, and only sales are counted.
        var days = facts
            .GroupBy(f => new { Date = Period.LocalDate(f.CreatedAtUtc), f.BranchId })
            .Select(g => new BranchDayRow(g.Key.Date, g.Key.BranchId,
                g.Count(f => f.Type == SaleType.Sale),
                g.Sum(f => Signed(f.Type, f.Total)),
                g.Sum(f => Signed(f.Type, f.Total - f.Cost))))
            .OrderBy(d => d.Date)
            .ThenBy(d => d.BranchId, StringComparer.Ordinal)
            .ToList();

        // The total row uses an empty branch id, all facts, and every expense value in the
        // dictionary, including those of branches without sales.
        return new BranchSalesReport(period.From, period.To, branches,
            Summary(string.Empty, facts, expensesByBranch.Values.Sum()),
            days,
            payments, info);
    }

    /// <summary>
    /// Şubelerin dönem boyunca tamamlanmış (kapatılmış) vardiyaları.
    /// Merkez'in kendi şubeleri + uzaktan gelen `BranchShifts` kayıtları birleşik.
    /// </summary>
    [HttpGet("shifts")]
    public async Task<BranchShiftsReport> Shifts(
        [FromQuery] string? branchId, [FromQuery] DateOnly? from, [FromQuery] DateOnly? to, CancellationToken ct)
    {
        // Its branch id decides whether local shifts, synced shifts or both are read.
        var headOffice = RequireHeadOffice();
        // Only shifts closed inside the period count, whenever they were opened.
        var period = Period.Resolve(from, to, time);

        // Merkez'in kendi şubeleri (doğrudan `Shift` kayıtları).
        var localRows = new List<BranchShiftRow>();
        // Local shifts are read for no filter or the own branch id.
        if (branchId is null || branchId == headOffice.BranchId)
        {
            // Terminal is included because its code and name go into each row; open shifts are
            // excluded by the null check.
            var localShifts = await db.Shifts.AsNoTracking()
                .Include(s => s.Terminal)
                .Where(s => s.ClosedAtUtc != null && s.ClosedAtUtc >= period.StartUtc && s.ClosedAtUtc < period.EndUtc)
                .ToListAsync(ct);

            // The totals are the POS shift summaries: two queries for all shifts at once, refunds
            // subtracted, as in the shift totals a branch sends.
            var summaries = await PosController.SummariesAsync(db, localShifts, ct);
            // Each local shift's totals are looked up by its id in the summaries map.
            foreach (var shift in localShifts)
            {
                // The summaries are keyed by shift id, one entry per loaded shift.
                var s = summaries[shift.Id];
                localRows.Add(new BranchShiftRow(
                    headOffice.BranchId, shift.Id, shift.Number,
                    shift.Terminal?.Code, shift.Terminal?.Name, shift.OpenedAtUtc, shift.ClosedAtUtc!.Value, shift.ClosedByName,
                    s.SalesCount, s.ReturnsCount, s.SalesTotal, s.ReturnsTotal, s.DiscountTotal,
                    s.CashTotal, s.CardTotal, s.CreditTotal,
                    s.NetTotal, shift.ExpectedCash, shift.ClosingCash, Difference(shift.ClosingCash, shift.ExpectedCash)));
            }
        }

        // A new list is started from the local rows so synced rows can be appended.
        var rows = new List<BranchShiftRow>(localRows);

        // Skipped when the filter is the own branch, so its shifts are never read from the synced
        // table.
        if (branchId is null || branchId != headOffice.BranchId)
        {
            // Uzaktan gelen vardiya sonuçları — şube verisinden kesin değerler olarak gelir.
            var remoteBase = db.BranchShifts.AsNoTracking()
                .Where(s => s.ClosedAtUtc >= period.StartUtc && s.ClosedAtUtc < period.EndUtc);

            // Synced rows are narrowed to one branch only when a branch id is given.
            if (branchId is not null)
                remoteBase = remoteBase.Where(s => s.BranchId == branchId);

            // Synced shifts already carry their totals, so no summary query is needed for them.
            var remoteRows = await remoteBase.ToListAsync(ct);
            // The cash difference is recomputed the same way as for local shifts rather than taken
            // from the synced row.
            rows.AddRange(remoteRows.Select(s => new BranchShiftRow(
                s.BranchId, s.Id, s.Number, s.TerminalCode, s.TerminalName,
                s.OpenedAtUtc, s.ClosedAtUtc, s.ClosedByName,
                s.SalesCount, s.ReturnsCount, s.SalesTotal, s.ReturnsTotal, s.DiscountTotal,
                s.CashTotal, s.CardTotal, s.CreditTotal, s.NetTotal,
                s.ExpectedCash, s.ClosingCash, Difference(s.ClosingCash, s.ExpectedCash))));
        }

        // Local and synced shifts are merged and ordered by close time, newest first.
        return new BranchShiftsReport(
            period.From, period.To,
            rows.OrderByDescending(r => r.ClosedAtUtc).ToList(),
            await BranchInfoAsync(ct));
    }

    /// <summary>Every branch's latest complete snapshot time.</summary>
    // BranchInfoAsync already holds each branch's newest complete snapshot (self: now, read live).
    private static IReadOnlyList<BranchSnapshotInfo> SnapshotInfos(IReadOnlyList<BranchSyncInfoDto> branches) =>
        branches.Select(b => new BranchSnapshotInfo(b.BranchId, b.LastSnapshotAtUtc)).ToList();

    /// <summary>Existencia por sucursal: en vivo para la sucursal propia y desde cortes completos para las demás. Sin branchId trae todas.</summary>
    private async Task<(List<BranchStockRowDto> Rows, IReadOnlyList<BranchSyncInfoDto> Branches)> StockRowsAsync(SyncActive self, string? branchId, string? search, CancellationToken ct)
    {
        // The lowercased term drives the name contains-match, while the trimmed original is
        // matched exactly against SKU and barcode.
        string? term = search?.Trim().ToLower();
        string? exact = search?.Trim();
        // A query only; the search filter below may narrow it, and the live join then uses the
        // narrowed form.
        var products = db.Products.AsNoTracking();
        // Snapshot rows count only when their snapshot is marked complete, so a partly received
        // snapshot never appears.
        var snapshotRows = db.BranchStock.AsNoTracking().Where(r =>
            db.BranchStockSnapshots.Any(s => s.BranchId == r.BranchId && s.SnapshotId == r.SnapshotId && s.Complete));

        // A whitespace-only search trims to empty and applies no filter.
        if (!string.IsNullOrEmpty(term))
        {
            // A local product matches by name substring, exact SKU, or any exact barcode.
            products = products.Where(pr => pr.Name.ToLower().Contains(term!) || pr.Sku == exact || pr.Barcodes.Any(c => c.Code == exact));
            // Captures the filtered product query so snapshot rows can also match through it.
            var matching = products;
            // A synced row matches on its own name, SKU or barcode, or when its global id belongs
            // to a matching local product, so a branch using another name is still found.
            snapshotRows = snapshotRows.Where(r => r.ProductName.ToLower().Contains(term!) || r.Sku == exact || r.Barcode == exact
                || (r.ProductGlobalId != null && matching.Any(pr => pr.GlobalId == r.ProductGlobalId)));
        }

        // Filtering on the own id leaves no snapshot rows, since they are excluded again below.
        if (branchId is { } sid)
        {
            snapshotRows = snapshotRows.Where(r => r.BranchId == sid);
        }

        var rows = new List<BranchStockRowDto>();
        // The own branch is read live from stock balances, one row per product and warehouse.
        if (branchId is null || branchId == self.BranchId)
        {
            // Sucursal propia: existencia en vivo.
            var live = await db.StockBalances.AsNoTracking()
                .Join(products, b => b.ProductId, pr => pr.Id, (b, pr) => new { b, pr })
                .Join(db.Warehouses.AsNoTracking(), x => x.b.WarehouseId, w => w.Id, (x, w) => new
                {
                    x.pr.Id, x.pr.Name, x.pr.Sku, Barcode = x.pr.Barcodes.OrderBy(c => c.Code).Select(c => c.Code).FirstOrDefault(),
                    x.pr.Unit, Warehouse = w.Name, x.b.Quantity, x.pr.AverageCost, x.pr.SalePrice, x.pr.GlobalId
                })
                .ToListAsync(ct);
            // The value is passed as zero here and recomputed for every row before sorting.
            rows.AddRange(live.Select(x => new BranchStockRowDto(
                self.BranchId, x.Id, x.Name, x.Sku, x.Barcode, x.Unit, x.Warehouse, x.Quantity, x.AverageCost, 0m, x.SalePrice, x.GlobalId)));
        }

        // Runs for no filter or another branch's id.
        if (branchId != self.BranchId)
        {
            // The own branch is already listed live above, so its snapshot rows are left out.
            var all = await snapshotRows.Where(r => r.BranchId != self.BranchId).ToListAsync(ct);
            // Distinct global ids of the synced rows, used to fetch matching local catalog entries
            // in one query.
            var globalIds = all.Where(r => r.ProductGlobalId.HasValue).Select(r => r.ProductGlobalId!.Value).Distinct().ToList();
            // Local products carrying those global ids, with their lowest-ordered barcode.
            var catalog = await db.Products.AsNoTracking()
                .Where(pr => pr.GlobalId != null && globalIds.Contains(pr.GlobalId!.Value))
                .Select(pr => new { GlobalId = pr.GlobalId!.Value, pr.Name, pr.Sku, Barcode = pr.Barcodes.OrderBy(c => c.Code).Select(c => c.Code).FirstOrDefault() })
                .ToListAsync(ct);
            // This assumes each global id appears on at most one local product, since ToDictionary
            // throws on duplicates.
            var catalogByGlobalId = catalog.ToDictionary(x => x.GlobalId);
            rows.AddRange(all.Select(r =>
            {
                // When a global id has a local match, its name, SKU and barcode replace the synced
                // ones so rows line up with the local catalog.
                var m = r.ProductGlobalId is { } gid && catalogByGlobalId.TryGetValue(gid, out var hit) ? hit : null;
                return new BranchStockRowDto(
                    r.BranchId,
                    r.ProductId,
                    m != null ? m.Name : r.ProductName,
                    m != null ? m.Sku : r.Sku,
                    m != null ? m.Barcode : r.Barcode,
                    r.Unit, r.WarehouseName, r.Quantity, r.AverageCost, 0m, r.SalePrice, r.ProductGlobalId);
            }));
        }

        // The branch order in this list drives the sort and is returned alongside the rows.
        var info = await BranchInfoAsync(ct);
        // Branches missing from info sort last.
        var order = info.Select((b, i) => (b.BranchId, i)).ToDictionary(x => x.BranchId, x => x.i);
        // Value is quantity times average cost through Money.Round2, so 3 units at 2.50 give 7.50.
        // Rows are sorted by product name, then global id, then branch position, then warehouse
        // name.
        rows = [.. rows.Select(r => r with { Value = Money.Round2(r.Quantity * r.AverageCost) })
            .OrderBy(r => r.ProductName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(r => r.ProductGlobalId).ThenBy(r => order.GetValueOrDefault(r.BranchId, int.MaxValue)).ThenBy(r => r.WarehouseName, StringComparer.CurrentCultureIgnoreCase)];
        // Both stock endpoints use the branch info returned here for their snapshot times and
        // branch list.
        return (rows, info);
    }
}
