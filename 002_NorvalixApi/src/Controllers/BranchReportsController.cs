using Norvalix.Api.Business;
using Norvalix.Api.Branches;
using Norvalix.Api.Contracts;
using Norvalix.Api.Data;
using Norvalix.Api.Options;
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
public sealed partial class BranchReportsController(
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
        return new BranchListReport(
            await BranchInfoAsync(ct), options.CurrentValue.Sync.StaleAfterHours);
    }

    /// <summary>Current stock valued at cost per branch — head office only.</summary>
    [HttpGet("stock")]
    public async Task<BranchStockReport> Stock(
        string? branchId, string? search, int? page, int? pageSize, CancellationToken ct)
    {
        // This must run first so a non-head-office caller is rejected before any stock is loaded.
        var self = RequireHeadOffice();
        // Missing, zero or negative page numbers all become page 1.
        var itemPage = Math.Max(1, page ?? 1);
        // With no page size the default is 100, and anything outside 1 to 5000 is clamped. For
        // example, 0 becomes 1 and 9000 becomes 5000.
        var itemPageSize = Math.Clamp(pageSize ?? 100, 1, 5000);
        var (rows, branches) = await StockRowsAsync(self, branchId, search, ct);
        // Paging runs in memory over the full row list so that rows.Count and the value total
        // cover every matching row, not just this page. A page past the end returns no items but
        // keeps the totals.
        var items = rows.Skip((itemPage - 1) * itemPageSize).Take(itemPageSize).ToList();
        return new BranchStockReport(
            items,
            rows.Count,
            itemPage,
            itemPageSize,
            rows.Sum(r => r.Value),
            await SnapshotInfosAsync(branches, ct),
            branches);
    }

    /// <summary>
    /// Every branch's stock worth cost consolidated per product into one listing row —
    /// head office only. There is no value cut-off.
    /// </summary>
    [HttpGet("stock/products")]
    public async Task<BranchStockByProductReport> StockByProduct(string? search, int? page, int? pageSize, CancellationToken ct)
    {
        var self = RequireHeadOffice();
        var itemPage = Math.Max(1, page ?? 1);
        var itemPageSize = Math.Clamp(pageSize ?? 100, 1, 5000);
        // A null branch filter loads every branch, because this listing merges stock across all of
        // them.
        var (rows, branches) = await StockRowsAsync(self, null, search, ct);
        // Products merge by Global Id, else by barcode, else by name and SKU.
        var items = rows.GroupBy(r => r.ProductGlobalId is { } gid ? $"g:{gid:N}"
                : r.Barcode is { Length: > 0 } barcode ? $"b:{barcode}"
                : $"n:{r.ProductName.ToLowerInvariant()}|{r.Sku}")
            .Select(g =>
            {
                // Descriptive fields come from whichever branch row happens to be first in the
                // group; rows merged by barcode or name can differ in Global Id or SKU, and only
                // the first one shows.
                var first = g.First();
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
        // Paging happens after grouping, so page numbers count merged product rows, not per-branch
        // rows, and the total value spans every product rather than just this page.
        var pagedItems = items.Skip((itemPage - 1) * itemPageSize).Take(itemPageSize).ToList();
        return new BranchStockByProductReport(
            pagedItems,
            items.Count,
            itemPage,
            itemPageSize,
            items.Sum(r => r.Value),
            await SnapshotInfosAsync(branches, ct),
            branches);
    }

    /// <summary>Transfers in a period plus everything still in transit.</summary>
    [HttpGet("transfers")]
    public async Task<BranchTransfersReport> Transfers(
        DateOnly? from, DateOnly? to, string? status, string? branchId, CancellationToken ct)
    {
        var self = RequireHeadOffice();
        // The period comes from the injected TimeProvider, so tests can fix what the default range
        // is when from or to is omitted.
        var period = Period.Resolve(from, to, time);

        // In transit regardless of age; everything else only within the period.
        var query = db.BranchTransfers.AsNoTracking()
            .Where(t => (t.Date >= period.From && t.Date <= period.To)
                || t.Status == BranchTransferStatus.InTransit);
        // Matches transfers where the branch is either the sender or the receiver.
        if (branchId is not null)
            query = query.Where(t => t.FromBranchId == branchId || t.ToBranchId == branchId);

        // The status counts and in-transit total are computed from this full list before the
        // status filter below, so they ignore the status parameter.
        var transfers = await query.OrderByDescending(t => t.SentAtUtc).ToListAsync(ct);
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
        // The row cap applies after the status filter and keeps the newest transfers first. The
        // counts and the in-transit value still cover every loaded transfer.
        IReadOnlyList<BranchTransferListItem> items = filtered.Take(MaxOperationRows)
            .Select(t => BranchTransfersController.ToListItem(t, self.BranchId)).ToList();

        // This sums in-transit transfers of any age, because the query always includes them
        // whatever the period.
        var totalInTransit = transfers
            .Where(t => t.Status == BranchTransferStatus.InTransit)
            .Sum(t => t.Total);
        var branches = await BranchInfoAsync(ct);
        return new BranchTransfersReport(period.From, period.To, items, counts, totalInTransit, branches);
    }

    /// <summary>
    /// One transfer with its lines. No status guard: in-transit, received, and rejected all open.
    /// </summary>
    [HttpGet("transfers/{id:guid}")]
    public async Task<BranchTransferDto> Transfer(Guid id, CancellationToken ct)
    {
        var self = RequireHeadOffice();
        // Missing ids end in the not-found branch error instead of a null result.
        var transfer = await db.BranchTransfers.AsNoTracking().SingleOrDefaultAsync(t => t.Id == id, ct)
            ?? throw BranchErrors.TransferNotFound();
        return await BranchTransfersController.ToDtoAsync(db, transfer, self.BranchId, ct);
    }
}
