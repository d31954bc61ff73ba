using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Norvalix.Api.Branches;
using Norvalix.Api.Contracts;
using Norvalix.Api.Data;
using Norvalix.Core.Entities;

namespace Norvalix.Api.Controllers;

/// <summary>
/// Report queries over the branches' snapshot data.
/// Every endpoint here is read-only.
/// </summary>
[ApiController]
[Route("api/reports/branches")]
[Authorize(Policy = "reports.view")]
public sealed partial class BranchReportsController : ControllerBase
{
    /// <summary>Every branch's freshness + its latest snapshot's timestamps.</summary>
    private async Task<IReadOnlyList<BranchSnapshotInfo>> LoadSnapshotsAsync(
        IReadOnlyList<BranchSyncInfoDto> branches,
        CancellationToken ct)
    {
        // Only complete snapshots count, so a snapshot still being written never sets a branch's
        // freshness time.
        var snapshots = await this.db.BranchStockSnapshots.AsNoTracking()
            .Where(s => s.Complete)
            .GroupBy(s => s.BranchId)
            .Select(g => new { g.Key, TakenAt = g.Max(s => s.TakenAtUtc) })
            .ToListAsync(ct);

        // A branch with no complete snapshot gets a null timestamp; snapshot keys are matched
        // against the branch code, so BranchId holds the code.
        return branches.Select(b => new BranchSnapshotInfo(
                b.BranchCode,
                b.LastSeenAt,
                b.CircuitOpenUntilUtc,
                snapshots.FirstOrDefault(s => s.Key == b.BranchCode)?.TakenAt))
            .ToList();
    }

    private async Task<ValueTuple<List<BranchStockRowDto>, IReadOnlyList<BranchSyncInfoDto>>> LoadStockPageAsync(
        string? branchId,
        SyncActive self,
        string? search,
        CancellationToken ct)
    {
        // The item join is a left join over items with query filters ignored and removed items
        // dropped, so a row whose item is missing or removed falls back to the name and unit
        // stored on the row itself.
        var stockQuery =
            from row in this.db.BranchStockRows
            from snap in this.db.BranchStockSnapshots
                .Where(s => s.Id == row.SnapshotId && s.Complete)
            join item in this.db.Items.IgnoreQueryFilters()
                    .Where(i => !i.IsRemoved)
                on row.ItemId equals item.Id into itemGroup
            from item in itemGroup.DefaultIfEmpty()
            select new
            {
                row.ItemId,
                snap.BranchId,
                ItemName = item != null ? item.Name : row.ItemName,
                row.Barcode,
                Unit = item != null ? item.Unit : row.Unit,
                row.OnHandQty,
                row.WarehouseQty,
                row.OnHandValue,
                row.CategoryId,
            };

        // A blank or whitespace branch filter means all branches.
        if (!string.IsNullOrWhiteSpace(branchId))
        {
            stockQuery = stockQuery.Where(r => r.BranchId == branchId);
        }

        if (!string.IsNullOrWhiteSpace(search))
        {
            // Matching is case-insensitive via ILike; any % or _ typed in the search stays a
            // wildcard. A null barcode never matches.
            var needle = $"%{search.Trim().ToLower()}%";
            stockQuery = stockQuery.Where(r =>
                EF.Functions.ILike(r.ItemName, needle)
                || (r.Barcode != null && EF.Functions.ILike(r.Barcode, needle)));
        }

        // Every matching row is loaded; there is no paging limit.
        var projected = await stockQuery
            .OrderBy(r => r.BranchId).ThenBy(r => r.ItemName)
            .ToListAsync(ct);

        // Category names are loaded in a second query, skipped when no row has a category, so the
        // empty case costs no round trip.
        var categoryIds = projected.Where(r => r.CategoryId != null)
            .Select(r => r.CategoryId!.Value).Distinct().ToList();
        var categoryNames = categoryIds.Count > 0
            ? await this.db.Categories.IgnoreQueryFilters().AsNoTracking()
                .Where(c => !c.IsRemoved && categoryIds.Contains(c.Id))
                .Select(c => new { c.Id, c.Name })
                .ToDictionaryAsync(c => c.Id, c => (string?)c.Name, ct)
            : new Dictionary<Guid, string?>();

        var items = projected
            .Select(r => new BranchStockRowDto(
                r.ItemId,
                r.BranchId,
                r.ItemName,
                r.Barcode,
                r.Unit.ToString(),
                r.OnHandQty,
                r.WarehouseQty,
                r.OnHandValue,
                r.CategoryId,
                r.CategoryId != null && categoryNames.TryGetValue(r.CategoryId.Value, out var name)
                    ? name
                    : null))
            .ToList();

        var branches = await this.LoadSyncBranchesAsync(ct);

        return (items, branches);
    }
}
