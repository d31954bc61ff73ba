/*
 * Records that carry category, product and price sync batches, each pairing an integer V with a
 * list of items checked by data annotations.
 */
using System.ComponentModel.DataAnnotations;
using Norvalix.Core.Entities;

namespace Norvalix.Api.Branches;

/// <summary>
/// Items must be present, but MinLength(0) lets an empty list pass validation.
/// </summary>
public sealed record SyncCatalogCategoriesPayload(
    [Required] int V,
    [param: Required]
    [MinLength(0)]
    IReadOnlyList<SyncCatalogCategory> Items);

/// <summary>
/// Version must lie between 1 and long.MaxValue, so a zero or negative value fails validation.
/// </summary>
public sealed record SyncCatalogCategory(
    [Required] Guid GlobalId,
    [Required] string Name,
    bool Deleted,
    [Range(1, long.MaxValue)] long Version,
    DateTimeOffset UpdatedAtUtc);

public sealed record SyncCatalogProductsPayload(
    [Required] int V,
    [param: Required]
    [MinLength(0)]
    IReadOnlyList<SyncCatalogProduct> Items);

/// <summary>
/// A product can name its category by GlobalId, by name, or by neither, since both are nullable;
/// PurchasePrice is optional but SalePrice is not.
/// </summary>
public sealed record SyncCatalogProduct(
    [Required] Guid GlobalId,
    [Required] string Name,
    string? Sku,
    Guid? CategoryGlobalId,
    string? CategoryName,
    Unit Unit,
    decimal VatRate,
    IReadOnlyList<string> Barcodes,
    decimal SalePrice,
    DateTimeOffset PriceUpdatedAtUtc,
    decimal? PurchasePrice,
    bool IsActive,
    [Range(1, long.MaxValue)] long Version,
    DateTimeOffset UpdatedAtUtc);

/// <summary>
/// Same shape as the other payloads, with a list of SyncPriceItem entries.
/// </summary>
public sealed record SyncPricesPayload(
    [Required] int V,
    [param: Required]
    [MinLength(0)]
    IReadOnlyList<SyncPriceItem> Items);
