/*
 * Catalog records: categories, products with their barcodes, and head-office prices for each
 * branch. Product and Category both carry GlobalId, ManagedByHeadOffice, CatalogVersion and
 * CatalogUpdatedAtUtc, which tie a local row to the head-office catalog. A product can have
 * several barcodes, each a ProductBarcode row that points back through ProductId.
 */
namespace Norvalix.Core.Entities;

public class Category
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public Guid? GlobalId { get; set; }
    public bool ManagedByHeadOffice { get; set; }
    public long CatalogVersion { get; set; }
    public DateTimeOffset? CatalogUpdatedAtUtc { get; set; }
}

public class Product
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string? Sku { get; set; }
    public Guid? CategoryId { get; set; }
    public Category? Category { get; set; }
    public Unit Unit { get; set; }
    /// <summary>
    /// SalePrice is not nullable, while HeadOfficePrice and BranchPrice are nullable and each has
    /// its own update time.
    /// </summary>
    public decimal SalePrice { get; set; }
    public decimal? PurchasePrice { get; set; }
    /// <summary>
    /// PurchasePrice is nullable; AverageCost is not and starts at zero.
    /// </summary>
    public decimal AverageCost { get; set; }
    public decimal VatRate { get; set; }
    /// <summary>
    /// Null when no minimum is set.
    /// </summary>
    public decimal? MinStock { get; set; }
    public bool IsActive { get; set; }
    public List<ProductBarcode> Barcodes { get; set; } = [];
    public DateTimeOffset CreatedAtUtc { get; set; }
    public DateTimeOffset? UpdatedAtUtc { get; set; }

    /// <summary>Head-office catalog link; null until the catalog is published.</summary>
    public Guid? GlobalId { get; set; }
    public bool ManagedByHeadOffice { get; set; }
    /// <summary>
    /// A long that starts at zero on a new product.
    /// </summary>
    public long CatalogVersion { get; set; }
    public DateTimeOffset? CatalogUpdatedAtUtc { get; set; }
    public DateTimeOffset? PriceUpdatedAtUtc { get; set; }
    public decimal? HeadOfficePrice { get; set; }
    public decimal? BranchPrice { get; set; }
    public DateTimeOffset? BranchPriceUpdatedAtUtc { get; set; }
}

public class ProductBarcode
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ProductId { get; set; }
    public string Code { get; set; } = "";
}

/// <summary>A head-office price for one branch; a null Price means cleared.</summary>
public class ProductBranchPrice
{
    /// <summary>
    /// Pairs one product with one branch; BranchId is a string like the BranchId of the branch
    /// records.
    /// </summary>
    public Guid ProductId { get; set; }
    public string BranchId { get; set; } = "";
    public decimal? Price { get; set; }
    public DateTimeOffset UpdatedAtUtc { get; set; }
}
