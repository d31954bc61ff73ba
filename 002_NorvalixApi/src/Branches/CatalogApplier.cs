/*
 * Merges head-office catalog data (categories, products with their barcodes, and prices) into the
 * branch database. Each incoming category or product is compared with the stored catalog version
 * and timestamp through CatalogVersions.IsOlder, and stale records are skipped; a stale product
 * still gets its general price. A product with no global id that shares an incoming barcode is
 * adopted instead of duplicated, and matching barcodes or SKUs on other products are removed and
 * audited. After each product change, the sale price is recomputed from branch price, then
 * head-office price.
 */
using Microsoft.EntityFrameworkCore;

using Norvalix.Api.Auditing;
using Norvalix.Api.Data;
using Norvalix.Core.Entities;

namespace Norvalix.Api.Branches;

/// <summary>
/// Головнийдан келган каталог, нархлар ва баркодларни филиал базасига олади.
/// </summary>
internal sealed class CatalogApplier(NorvalixDbContext db, SyncActive active, AuditLogger audit, DateTimeOffset now)
{
    /// <summary>
    /// Saves after every category so each later item queries rows written by earlier ones.
    /// </summary>
    public async Task ApplyCategoriesAsync(SyncCatalogCategoriesPayload payload, CancellationToken ct)
    {
        foreach (var item in payload.Items)
        {
            await ApplyCategoryAsync(item, ct);
            await db.SaveChangesAsync(ct);
        }
    }

    /// <summary>
    /// Saves after every product, because later products look up barcodes, SKUs and categories that
    /// earlier items may have just changed.
    /// </summary>
    public async Task ApplyProductsAsync(SyncCatalogProductsPayload payload, CancellationToken ct)
    {
        foreach (var item in payload.Items)
        {
            await ApplyProductAsync(item, ct);
            await db.SaveChangesAsync(ct);
        }
    }

    public async Task ApplyPricesAsync(SyncPricesPayload payload, CancellationToken ct)
    {
        foreach (var item in payload.Items)
        {
            // A record with no branch id is a general price for all branches. A record for another
            // branch is ignored.
            if (item.BranchId is not null && item.BranchId != active.BranchId)
            {
                continue;
            }

            // An unknown product throws and ends the batch before the single save below, so no
            // price from this call has been persisted yet.
            var product = await db.Products.FirstOrDefaultAsync(p => p.GlobalId == item.ProductGlobalId, ct)
                ?? throw new InvalidOperationException($"product_unknown: {item.ProductGlobalId}");

            // The branch price is last-write-wins by timestamp, and a tie accepts the incoming
            // record. A null price is stored as well, which clears the branch override.
            if (item.BranchId is null)
            {
                if (item.Price is { } price)
                {
                    ApplyGeneralPrice(product, price, item.UpdatedAtUtc);
                }
            }
            else if (product.BranchPriceUpdatedAtUtc is null || item.UpdatedAtUtc >= product.BranchPriceUpdatedAtUtc)
            {
                product.BranchPrice = item.Price;
                product.BranchPriceUpdatedAtUtc = item.UpdatedAtUtc;
            }

            ApplyEffectivePrice(product);
        }

        await db.SaveChangesAsync(ct);
    }

    private async Task<Category?> ApplyCategoryAsync(SyncCatalogCategory item, CancellationToken ct)
    {
        Category? category = await db.Categories.FirstOrDefaultAsync(c => c.GlobalId == item.GlobalId, ct);
        // A stale update leaves the stored category untouched, but it is still returned so a
        // caller can link to it.
        if (category is not null && CatalogVersions.IsOlder(item.UpdatedAtUtc, item.Version, category.CatalogUpdatedAtUtc, category.CatalogVersion))
        {
            return category;
        }

        if (item.Deleted)
        {
            if (category is not null)
            {
                // A deleted category that products still use is kept as a local category, so those
                // products keep their category link.
                if (await db.Products.AnyAsync(p => p.CategoryId == category.Id, ct))
                {
                    category.GlobalId = null;
                    category.ManagedByHeadOffice = false;
                }
                else
                {
                    db.Categories.Remove(category);
                }
            }

            return null;
        }

        string name = Clip(item.Name.Trim(), 128);
        // Before creating a new category, the code adopts a local category (no global id) with the
        // same case-insensitive name.
        category ??= await db.Categories.FirstOrDefaultAsync(c => c.GlobalId == null && c.Name.ToLower() == name.ToLower(), ct)
            ?? new Category { Name = name };
        if (db.Entry(category).State == EntityState.Detached) db.Categories.Add(category);
        category.Name = await UniqueCategoryNameAsync(name, category.Id, item.GlobalId, ct);
        category.GlobalId = item.GlobalId;
        category.ManagedByHeadOffice = true;
        category.CatalogVersion = item.Version;
        category.CatalogUpdatedAtUtc = item.UpdatedAtUtc;
        return category;
    }

    private async Task<string> UniqueCategoryNameAsync(string name, Guid selfId, Guid globalId, CancellationToken ct)
    {
        if (!await db.Categories.AnyAsync(c => c.Id != selfId && c.Name.ToLower() == name.ToLower(), ct))
        {
            return name;
        }

        // Example: name "Milk" whose global id in "N" format starts "3fa8" becomes "Milk (3FA8)".
        // The seven-character suffix limits the name part to 121 characters.
        string suffix = " (" + globalId.ToString("N")[..4].ToUpperInvariant() + ")";
        return Clip(name, 128 - suffix.Length) + suffix;
    }

    private async Task<Category?> ResolveCategoryAsync(SyncCatalogProduct item, CancellationToken ct)
    {
        if (item.CategoryGlobalId is not { } globalId)
        {
            return null;
        }

        // The change tracker is checked first, so a category added earlier in this unit of work is
        // found even before it is saved.
        Category? category = db.Categories.Local.FirstOrDefault(c => c.GlobalId == globalId)
            ?? await db.Categories.FirstOrDefaultAsync(c => c.GlobalId == globalId, ct);
        if (category is null && !string.IsNullOrWhiteSpace(item.CategoryName))
        {
            // Builds a placeholder from the product's category name, with version 0 and the
            // minimum timestamp, so any real category record applied later is not treated as
            // older.
            category = await ApplyCategoryAsync(new SyncCatalogCategory(globalId, item.CategoryName, false, 0, DateTimeOffset.MinValue), ct);
            if (category is not null)
            {
                // Clears the placeholder's update time. The save gives the category a row before
                // the product references its Id.
                category.CatalogUpdatedAtUtc = null;
                await db.SaveChangesAsync(ct);
            }
        }

        return category;
    }

    private async Task ApplyProductAsync(SyncCatalogProduct item, CancellationToken ct)
    {
        Product? product = await db.Products.Include(p => p.Barcodes).FirstOrDefaultAsync(p => p.GlobalId == item.GlobalId, ct);
        // Barcodes are trimmed, empty or over-64-character codes are dropped, and duplicates
        // removed: [" 123 ", "123", ""] becomes ["123"].
        List<string> codes = item.Barcodes.Select(b => b.Trim()).Where(b => b.Length is > 0 and <= 64).Distinct().ToList();

        string? mergedCode = null;
        if (product is null && codes.Count > 0)
        {
            var owners = await db.ProductBarcodes.AsNoTracking()
                .Where(b => codes.Contains(b.Code))
                .Join(db.Products.Where(p => p.GlobalId == null), b => b.ProductId, p => p.Id, (b, p) => new { b.Code, ProductId = p.Id })
                .ToListAsync(ct);
            // The owner is chosen by the order of codes in the payload, not by the order of the
            // query results.
            var match = codes.Select(code => owners.FirstOrDefault(o => o.Code == code)).FirstOrDefault(o => o is not null);
            if (match is not null)
            {
                product = await db.Products.Include(p => p.Barcodes).SingleAsync(p => p.Id == match.ProductId, ct);
                mergedCode = match.Code;
            }
        }

        // The stale check is skipped for an adopted local product, so the merge always completes.
        // A stale update only refreshes the general price.
        if (product is not null && mergedCode is null && CatalogVersions.IsOlder(item.UpdatedAtUtc, item.Version, product.CatalogUpdatedAtUtc, product.CatalogVersion))
        {
            ApplyGeneralPrice(product, item.SalePrice, item.PriceUpdatedAtUtc);
            ApplyEffectivePrice(product);
            return;
        }

        bool created = product is null;
        // A new product starts with average cost equal to the incoming purchase price, or 0 when
        // none is given.
        product ??= new Product { Name = Clip(item.Name, 256), CreatedAtUtc = now, PurchasePrice = item.PurchasePrice, AverageCost = item.PurchasePrice ?? 0m };
        Category? category = await ResolveCategoryAsync(item, ct);
        // Conflicting barcodes and SKUs are taken off other products and saved before this product
        // is given them.
        await ResolveConflictsAsync(product, item, codes, ct);

        product.Name = Clip(item.Name, 256);
        product.Sku = string.IsNullOrWhiteSpace(item.Sku) ? null : Clip(item.Sku.Trim(), 64);
        product.CategoryId = category?.Id;
        product.Unit = item.Unit;
        product.VatRate = item.VatRate;
        product.IsActive = item.IsActive;
        product.GlobalId = item.GlobalId;
        product.ManagedByHeadOffice = true;
        product.CatalogVersion = item.Version;
        product.CatalogUpdatedAtUtc = item.UpdatedAtUtc;
        product.UpdatedAtUtc = now;
        // Only fills a missing purchase price and keeps any value the branch already has.
        product.PurchasePrice ??= item.PurchasePrice;
        ApplyGeneralPrice(product, item.SalePrice, item.PriceUpdatedAtUtc);
        ApplyEffectivePrice(product);

        if (created)
        {
            product.Barcodes = codes.Select(code => new ProductBarcode { ProductId = product.Id, Code = code }).ToList();
            db.Products.Add(product);
        }
        else
        {
            // The list is copied because the loop removes items from the collection it iterates.
            foreach (ProductBarcode barcode in product.Barcodes.Where(b => !codes.Contains(b.Code)).ToList())
            {
                product.Barcodes.Remove(barcode);
                db.ProductBarcodes.Remove(barcode);
            }
            foreach (string code in codes.Where(code => product.Barcodes.All(b => b.Code != code)))
            {
                var barcode = new ProductBarcode { ProductId = product.Id, Code = code };
                product.Barcodes.Add(barcode);
                db.ProductBarcodes.Add(barcode);
            }
        }

        if (mergedCode is not null)
        {
            // Records which local product was adopted and through which barcode.
            audit.Add(AuditActions.CatalogProductMerged, null, null, "Product", product.Id.ToString(), new { GlobalId = item.GlobalId, MergedBarcode = mergedCode, ProductName = item.Name });
        }
    }

    private async Task ResolveConflictsAsync(Product product, SyncCatalogProduct item, List<string> codes, CancellationToken ct)
    {
        bool changed = false;
        // Removes the code from every other product that holds it, whether that product is local
        // or head-office managed. Each removal is audited against the product that lost the code.
        foreach (ProductBarcode barcode in await db.ProductBarcodes.Where(b => codes.Contains(b.Code) && b.ProductId != product.Id).ToListAsync(ct))
        {
            db.ProductBarcodes.Remove(barcode);
            audit.Add(AuditActions.CatalogConflictResolved, null, null, "Product", barcode.ProductId.ToString(), new { Code = barcode.Code, FromGlobalId = item.GlobalId });
            changed = true;
        }

        string? sku = string.IsNullOrWhiteSpace(item.Sku) ? null : Clip(item.Sku.Trim(), 64);
        if (sku is not null)
        {
            // Other products with the same SKU lose their SKU instead of this product being
            // rejected.
            foreach (Product other in await db.Products.Where(p => p.Id != product.Id && p.Sku == sku).ToListAsync(ct))
            {
                other.Sku = null;
                audit.Add(AuditActions.CatalogConflictResolved, null, null, "Product", other.Id.ToString(), new { Sku = sku, FromGlobalId = item.GlobalId });
                changed = true;
            }
        }

        if (changed)
        {
            await db.SaveChangesAsync(ct);
        }
    }

    private static void ApplyGeneralPrice(Product product, decimal price, DateTimeOffset updatedAt)
    {
        // Last-write-wins on the general price timestamp. An equal timestamp accepts the incoming
        // price.
        if (product.PriceUpdatedAtUtc is not { } priceUpdatedAt || updatedAt >= priceUpdatedAt)
        {
            product.HeadOfficePrice = price;
            product.PriceUpdatedAtUtc = updatedAt;
        }
    }

    private static void ApplyEffectivePrice(Product product)
    {
        // Example: branch price null and head-office price 12.50 give 12.50. If both are null, the
        // current sale price is kept.
        product.SalePrice = product.BranchPrice ?? product.HeadOfficePrice ?? product.SalePrice;
    }

    /// <summary>
    /// Cuts by UTF-16 code units without adding any marker.
    /// </summary>
    private static string Clip(string value, int max) => value.Length <= max ? value : value[..max];
}
