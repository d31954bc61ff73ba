/*
 * Immutable records that carry product data across the API: an opening-stock input with
 * range-checked quantity and cost, a generated barcode, and read shapes for product lookups and
 * per-warehouse stock rows.
 */
namespace Norvalix.Api.Contracts;

/// <summary>
/// Range bounds both values to 0 through 100000000; a null UnitCost passes validation.
/// </summary>
public sealed record ProductOpeningStockInput([System.ComponentModel.DataAnnotations.Range(0, 100000000)] decimal Quantity, Guid? WarehouseId, [System.ComponentModel.DataAnnotations.Range(0, 100000000)] decimal? UnitCost);
public sealed record GeneratedBarcode(string Barcode);

/// <summary>
/// PurchasePrice and GlobalId are optional trailing parameters that default to null.
/// </summary>
public sealed record ProductLookup(
    Guid Id,
    string Name,
    string? Sku,
    Norvalix.Core.Entities.Unit Unit,
    decimal SalePrice,
    decimal VatRate,
    string? Barcode,
    decimal Stock,
    decimal? AverageCost,
    decimal? Quantity,
    decimal? PurchasePrice = null,
    Guid? GlobalId = null);

public sealed record StockRow(
    Guid ProductId,
    string ProductName,
    string? Sku,
    Norvalix.Core.Entities.Unit Unit,
    Guid? WarehouseId,
    string WarehouseName,
    decimal Quantity,
    decimal? MinStock,
    decimal? AverageCost,
    decimal? Value,
    decimal SalePrice,
    bool BelowMin);
