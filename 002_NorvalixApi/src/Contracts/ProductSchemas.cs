/*
 * Defines the product data the API accepts and the fuller product view it returns, with validation
 * attributes bounding text lengths and numeric ranges on the input.
 */
using System.ComponentModel.DataAnnotations;
using Norvalix.Core.Entities;

namespace Norvalix.Api.Contracts;

/// <summary>
/// Prices and minimum stock must fall between 0 and 100000000, VatRate has no range check, and
/// OpeningStock is null when omitted.
/// </summary>
public sealed record ProductInput(
    [Required, StringLength(256, MinimumLength = 1)] string Name,
    [StringLength(64)] string? Sku,
    Guid? CategoryId,
    Unit Unit,
    [Range(0, 100000000)] decimal SalePrice,
    [Range(0, 100000000)] decimal? PurchasePrice,
    decimal VatRate,
    [Range(0, 100000000)] decimal? MinStock,
    bool IsActive,
    IReadOnlyList<string>? Barcodes,
    ProductOpeningStockInput? OpeningStock = null);

/// <summary>
/// Carries values absent from the input, such as category name, average cost, and total and
/// per-warehouse stock; the last five fields default to null or false.
/// </summary>
public sealed record ProductDetails(
    Guid Id,
    string Name,
    string? Sku,
    Guid? CategoryId,
    string? CategoryName,
    Unit Unit,
    decimal SalePrice,
    decimal? PurchasePrice,
    decimal? AverageCost,
    decimal VatRate,
    decimal? MinStock,
    bool IsActive,
    IReadOnlyList<string> Barcodes,
    decimal Stock,
    IReadOnlyList<WarehouseStock> StockByWarehouse,
    Guid? GlobalId = null,
    bool Central = false,
    bool Locked = false,
    decimal? HeadOfficePrice = null,
    decimal? BranchPrice = null);
