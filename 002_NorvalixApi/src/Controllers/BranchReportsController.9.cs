using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Norvalix.Api.Contracts;
using Norvalix.Api.Data;
using Norvalix.Api.Branches;
using Norvalix.Core.Business;
using Norvalix.Core.Entities;

namespace Norvalix.Api.Controllers;

/// <summary>
/// Raporlar, merkezde <b>anlık</b> hesaplanır; şubelerin yayımladığı özetler üzerine bindirilir. Envanter
/// bilinen her şubede, satış bilinenlerde bildirilir (bkz. <see cref="ReportScope"/>).
/// </summary>
[ApiController]
[Route("api/reports/branches")]
[Authorize(Policy = "reports.view")]
public sealed partial class BranchReportsController : ControllerBase
{
    /// <summary>
    /// Returns inventory for one branch when subeId is given. Otherwise it merges the published
    /// rows of every other known branch with the active site's own live stock, labelled with its
    /// branch details.
    /// </summary>
    private async Task<(List<BranchStockRowDto> Rows, IReadOnlyList<BranchSyncInfoDto> Synced)> LoadInventoryAsync(
        int? subeId,
        int? warehouseId,
        CancellationToken ct)
    {
        var branches = await _identity.ResolveKnownBranchesAsync(ct);
        var synced = IdentityDtoMapper.BranchSyncInfos(branches);
        if (subeId.HasValue)
            return ([.. await Norvalix.Api.Branches.InventoryReport.RowsAsync(_db, ReportScope.Branch(subeId.Value), warehouseId, ct)], synced);

        var result = new List<BranchStockRowDto>();
        // The active branch is skipped here because its stock is read from the local store below.
        // Including it would count the same stock twice.
        foreach (var b in branches.Where(b => !b.BranchId.EqualsFold(_identity.Active?.BranchId)))
            result.AddRange(await Norvalix.Api.Branches.InventoryReport.RowsAsync(_db, ReportScope.Branch(b.BranchId), warehouseId, ct));

        if (_identity.Active is { } self)
        {
            var own = await Norvalix.Api.Warehouse.StockStore.Of(_db).BalancesAsync(
                warehouseId: warehouseId, productIds: null, onlyKnown: false, ct: ct);

            // With no local balances, nothing is looked up and only the other branches' rows are
            // returned.
            if (own.Count > 0)
            {
                var ids = own.Select(b => b.ProductId).ToArray();
                var products = await _db.Products.AsNoTracking().Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id, ct);
                var costs = await _db.ProductCosts.AsNoTracking().Where(c => ids.Contains(c.ProductId)).ToDictionaryAsync(c => c.ProductId, ct);
                // All warehouse names are loaded. A balance whose warehouse id is missing here
                // gets a null warehouse name.
                var warehouses = await _db.Warehouses.AsNoTracking().Select(w => new { w.Id, w.Name }).ToDictionaryAsync(w => w.Id, w => w.Name, ct);

                // Balances whose product is not in the catalogue are dropped. A product with no
                // cost record has a unit cost of 0, so its value is 0. For example, 4 units at
                // 12.50 gives a value of 50.00.
                result.AddRange(own.Where(b => products.ContainsKey(b.ProductId)).Select(b =>
                {
                    var product = products[b.ProductId];
                    var unitCost = costs.TryGetValue(b.ProductId, out var cost) ? cost.AverageCost : 0m;
                    return new BranchStockRowDto(
                        self.BranchId, self.Code, self.Name, false,
                        product.GlobalId, product.Id, product.Name, product.Sku, product.Barcode, product.Category, product.Brand, product.Unit,
                        warehouses.GetValueOrDefault(b.WarehouseId), b.Quantity, unitCost, Money.Round2(b.Quantity * unitCost));
                }));
            }
        }

        // Rows are ordered by branch, then warehouse, then product name, so published and local
        // rows interleave in one table.
        return ([.. result.OrderBy(r => r.Branch).ThenBy(r => r.Warehouse).ThenBy(r => r.Name)], synced);
    }

    private async Task<(List<BranchSaleRowDto> Rows, IReadOnlyList<BranchSyncInfoDto> Synced)> LoadSalesAsync(
        DateTimeOffset? from,
        DateTimeOffset? to,
        int? subeId,
        CancellationToken ct)
    {
        var branches = await _identity.ResolveKnownBranchesAsync(ct);
        // The sync info is narrowed to the requested branch so it matches the rows returned.
        // Branch ids are compared as text against subeId.
        var synced = IdentityDtoMapper.BranchSyncInfos(
            subeId.HasValue ? branches.Where(b => b.BranchId.EqualsFold(subeId.Value.ToString())) : branches);

        var result = new List<BranchSaleRowDto>();
        foreach (var b in branches)
        {
            // If subeId matches no known branch, the result is an empty row list and an empty sync
            // list.
            if (subeId.HasValue && !b.BranchId.EqualsFold(subeId.Value.ToString())) continue;
            result.AddRange(await Norvalix.Api.Branches.SalesReport.RowsAsync(_db, ReportScope.Branch(b.BranchId), from, to, ct));
        }
        return ([.. result.OrderByDescending(r => r.At)], synced);
    }

    /// <summary>
    /// Satışlar (iade dâhil) üzerinden hesaplanan şube performans özeti. Merkez şubelere sormaz, yayımlanmış
    /// doğrulanmış satır özetlerini kullanır; şube SQLite doğrudan okunmaz.
    /// </summary>
    [HttpGet("performance")]
    public async Task<BranchPerformanceDto> Performance([FromQuery] DateTimeOffset? from, [FromQuery] DateTimeOffset? to, CancellationToken ct)
        => Norvalix.Api.Branches.PerformanceReport.Build(await LoadSalesAsync(from, to, null, ct));

    /// <summary>
    /// Şubelerin envanterini tek tabloda: ürün × (şube, depo). Bilinen şubelerin <b>yayımlanmış</b> stoğu ile
    /// merkezin kendi stoğu birleştirilerek <i>şube adıyla</i> döner.
    /// </summary>
    [HttpGet("inventory")]
    public async Task<BranchInventoryReportDto> Inventory([FromQuery] int? subeId, [FromQuery] int? warehouseId, CancellationToken ct)
    {
        var (rows, synced) = await LoadInventoryAsync(subeId, warehouseId, ct);
        return new(rows, synced);
    }

    /// <summary>Şubelerin satışları (Peraki ile gelenler dâhil), şube adıyla.</summary>
    [HttpGet("sales")]
    public async Task<BranchSalesReportDto> Sales(
        [FromQuery] DateTimeOffset? from,
        [FromQuery] DateTimeOffset? to,
        [FromQuery] int? subeId,
        CancellationToken ct)
    {
        var (rows, synced) = await LoadSalesAsync(from, to, subeId, ct);
        return new(rows, synced);
    }

    /// <summary>
    /// Departmana göre şube satışları; şubeler + reversler, son 12 ay.
    /// </summary>
    [HttpGet("by-branch-category")]
    public async Task<BranchCategoryReportDto> ByBranchCategory(
        [FromQuery] DateTimeOffset? from,
        [FromQuery] DateTimeOffset? to,
        [FromQuery] bool compare,
        CancellationToken ct)
    {
        var (rows, synced) = await LoadSalesAsync(from, to, null, ct);
        // A comparison period exists only when compare is true and from is given. It is the 12
        // months ending at from, and to is not used. Otherwise previous stays null.
        var compareTo = from is { } start && compare
            ? (from: start.AddMonths(-12), to: start)
            : ((DateTimeOffset? from, DateTimeOffset? to)?)null;
        var previous = compareTo is not null
            ? (await LoadSalesAsync(compareTo.Value.from, compareTo.Value.to, null, ct)).Rows
            : (IReadOnlyList<BranchSaleRowDto>?)null;
        return Norvalix.Api.Branches.BranchCategoryReport.Build(rows, synced, previous);
    }
}
