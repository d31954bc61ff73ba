/*
 * Positional records for product list rows and per-warehouse quantities, reusing the Unit type
 * from the core entities namespace.
 */
using Norvalix.Core.Entities;

namespace Norvalix.Api.Contracts;

/// <summary>
/// Purchase price, average cost and minimum stock are nullable. The trailing parameters default to
/// null or false, so callers may omit them.
/// </summary>
public record ProductListItem(Guid Id, string Name, string Sku, Guid? CategoryId, string? CategoryName,
                              Unit Unit, decimal SalePrice, decimal? PurchasePrice, decimal? AverageCost,
                              decimal VatRate, decimal? MinStock, bool IsActive,
                              IReadOnlyList<string> Barcodes, decimal Stock,
                              Guid? GlobalId = null, bool Central = false, bool Locked = false,
                              decimal? HeadOfficePrice = null, decimal? BranchPrice = null);

/// <summary>
/// Pairs a warehouse id and name with its quantity.
/// </summary>
public sealed record WarehouseStock(Guid WarehouseId, string WarehouseName, decimal Quantity);
