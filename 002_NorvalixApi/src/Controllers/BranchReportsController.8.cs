using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Norvalix.Api.Contracts;
using Norvalix.Api.Data;
using Norvalix.Api.Services;
using Norvalix.Core.Business;
using Norvalix.Core.Entities;

namespace Norvalix.Api.Controllers;

public sealed partial class BranchReportsController : ControllerBase
{
    /// <summary>Existencia por sucursal: en vivo para la sucursal propia y desde cortes completos para las demás. Sin branchId trae todas.</summary>
    private async Task<(List<BranchStockRowDto> Rows, IReadOnlyList<BranchSyncInfoDto> Branches)> LoadBranchStockAsync(string? branchId, SyncActive self, string? search, CancellationToken ct)
    {
        // The lowercased term is used for the name substring match, while the trimmed original is
        // used for exact SKU and barcode equality.
        string? term = search?.Trim().ToLower();
        string? exact = search?.Trim();
        var products = db.Products.AsNoTracking();
        var snapshotRows = db.BranchStock.AsNoTracking().Where(r =>
            db.BranchStockSnapshots.Any(s => s.BranchId == r.BranchId && s.SnapshotId == r.SnapshotId && s.Complete));

        if (!string.IsNullOrEmpty(term))
        {
            // This filter also narrows the live join below, so the own branch shows only matching
            // products.
            products = products.Where(pr => pr.Name.ToLower().Contains(term!) || pr.Sku == exact || pr.Barcodes.Any(c => c.Code == exact));
            var matching = products;
            // A snapshot row also matches when its global id points to a local product that
            // matched, even if the text stored in the snapshot differs.
            snapshotRows = snapshotRows.Where(r => r.ProductName.ToLower().Contains(term!) || r.Sku == exact || r.Barcode == exact
                || (r.ProductGlobalId != null && matching.Any(pr => pr.GlobalId == r.ProductGlobalId)));
        }

        if (branchId is { } sid)
        {
            snapshotRows = snapshotRows.Where(r => r.BranchId == sid);
        }

        var rows = new List<BranchStockRowDto>();
        // Without a branchId, both the live block and the snapshot block run.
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
            rows.AddRange(live.Select(x => new BranchStockRowDto(
                self.BranchId, x.Id, x.Name, x.Sku, x.Barcode, x.Unit, x.Warehouse, x.Quantity, x.AverageCost, x.SalePrice, x.GlobalId)));
        }

        // The own branch never reads snapshots when it is requested explicitly.
        if (branchId != self.BranchId)
        {
            var all = await snapshotRows.ToListAsync(ct);
            var globalIds = all.Where(r => r.ProductGlobalId.HasValue).Select(r => r.ProductGlobalId!.Value).Distinct().ToList();
            var catalog = await db.Products.AsNoTracking()
                .Where(pr => pr.GlobalId != null && globalIds.Contains(pr.GlobalId!.Value))
                .Select(pr => new { GlobalId = pr.GlobalId!.Value, pr.Name, pr.Sku, Barcode = pr.Barcodes.OrderBy(c => c.Code).Select(c => c.Code).FirstOrDefault() })
                .ToListAsync(ct);
            // Product GlobalId values must be unique here, or ToDictionary throws.
            var bgId = catalog.ToDictionary(x => x.GlobalId);
            rows.AddRange(all.Select(r =>
            {
                // The current catalog name, SKU and barcode replace the snapshot's copy when the
                // global id is known locally.
                var m = r.ProductGlobalId is { } gid && bgId.TryGetValue(gid, out var hit) ? hit : null;
                return new BranchStockRowDto(
                    r.BranchId,
                    r.ProductGlobalId ?? Guid.Empty,
                    m != null ? m.Name : r.ProductName,
                    m != null ? m.Sku : r.Sku,
                    m != null ? m.Barcode : r.Barcode,
                    r.Unit, r.WarehouseName, r.Quantity, r.AverageCost, r.SalePrice, r.ProductGlobalId);
            }));
        }

        var info = await BranchInfoAsync(ct);
        // Every row's BranchId must appear in info, or the order lookup throws.
        var order = info.Select((b, i) => (b.BranchId, i)).ToDictionary(x => x.BranchId, x => x.i);
        // Value is recomputed from quantity times average cost, for example 3 × 12.5 = 37.5.
        rows = [.. rows.Select(r => r with { Value = Money.Round2(r.Quantity * r.AverageCost) })
            .OrderBy(r => r.ProductName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(r => r.ProductGlobalId).ThenBy(r => order[r.BranchId]).ThenBy(r => r.WarehouseName, StringComparer.CurrentCultureIgnoreCase)];
        return (rows, info);
    }
}
