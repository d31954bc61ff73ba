/*
 * Turns the pending, unsaved changes in a context's change tracker into head-office catalog sync
 * messages, so it is meant to run before the context is saved. It first sorts the tracked product,
 * barcode, category and branch-price entries into sets of what changed. It then stamps the
 * affected rows with global ids, version numbers and timestamps. Last, it queues category, product
 * and price messages through CatalogMessages, broadcasting to all recipients except branch prices,
 * which go only to their own branch. A final DetectChanges makes the tracker see the fields
 * written here.
 */
using Microsoft.EntityFrameworkCore;
using Norvalix.Api.Data;
using Norvalix.Core;
using Norvalix.Core.Entities;
using Norvalix.Licensing.Online;

namespace Norvalix.Api.Branches;

internal static class HeadOfficeCatalogCollector
{
    /// <summary>
    /// A modified product counts as a full catalog change only if one of these fields really
    /// changed; a change to SalePrice alone becomes a lighter price message.
    /// </summary>
    private static readonly string[] CentralProperties =
    [
        nameof(Product.Name), nameof(Product.Sku), nameof(Product.CategoryId),
        nameof(Product.Unit), nameof(Product.VatRate), nameof(Product.IsActive)
    ];

    public static async Task CollectAsync(NorvalixDbContext db, SyncActive active, DateTimeOffset nowRaw, CancellationToken ct)
    {
        // One truncated timestamp is shared by every stamp and message in this pass, so they all
        // carry the same time.
        var now = CatalogVersions.Truncate(nowRaw);
        var central = new HashSet<Guid>();
        var priceChanged = new HashSet<Guid>();
        var categories = new Dictionary<Guid, Category>();
        var deletedCategories = new List<SyncCatalogCategory>();
        var branchPrices = new List<ProductBranchPrice>();

        foreach (var entry in db.ChangeTracker.Entries().ToList())
        {
            switch (entry.Entity)
            {
                case Product p when entry.State == EntityState.Added:
                    central.Add(p.Id); priceChanged.Add(p.Id); break;
                case Product p when entry.State == EntityState.Modified:
                    if (CentralProperties.Any(name => Changed(entry, name))) central.Add(p.Id);
                    if (Changed(entry, nameof(Product.SalePrice))) priceChanged.Add(p.Id);
                    break;
                case ProductBarcode b when entry.State is EntityState.Added or EntityState.Deleted
                    || entry.State == EntityState.Modified && Changed(entry, nameof(ProductBarcode.Code)):
                    central.Add(b.ProductId); break;
                case Category c when entry.State == EntityState.Added || entry.State == EntityState.Modified && Changed(entry, nameof(Category.Name)):
                    categories[c.Id] = c; break;
                // A deleted category is only announced if it had already been given a global id;
                // the tombstone carries the next version number because the deleted row itself is
                // not bumped.
                case Category c when entry.State == EntityState.Deleted && c.GlobalId is { } deletedGlobal:
                    deletedCategories.Add(new(deletedGlobal, c.Name, true, c.CatalogVersion + 1, now)); break;
                case ProductBranchPrice bp when entry.State is EntityState.Added or EntityState.Modified:
                    branchPrices.Add(bp); break;
            }
        }

        // A save that touches none of these entities queues nothing.
        if (central.Count == 0 && priceChanged.Count == 0 && categories.Count == 0 && deletedCategories.Count == 0 && branchPrices.Count == 0)
            return;

        var products = new Dictionary<Guid, Product>();
        foreach (var id in central.Concat(priceChanged).Concat(branchPrices.Select(b => b.ProductId)).Distinct().ToList())
        {
            // FindAsync returns the tracked instance when there is one, so later edits land on the
            // entity that is about to be saved; products being deleted are skipped.
            var product = await db.Products.FindAsync([id], ct);
            if (product is not null && db.Entry(product).State != EntityState.Deleted) products[id] = product;
        }
        // Any product without a global id is forced into the full path, which assigns one; this is
        // why the price and branch-price messages below can read GlobalId! safely.
        foreach (var product in products.Values.Where(p => p.GlobalId is null)) central.Add(product.Id);

        foreach (var id in central.Where(products.ContainsKey))
        {
            var product = products[id];
            product.GlobalId ??= Guid.NewGuid();
            product.ManagedByHeadOffice = true;
            product.CatalogVersion++;
            product.CatalogUpdatedAtUtc = now;
            // A new or first-published product gets a price timestamp even when SalePrice did not
            // change.
            if (priceChanged.Contains(id) || product.PriceUpdatedAtUtc is null) product.PriceUpdatedAtUtc = now;
            if (product.CategoryId is { } categoryId && !categories.ContainsKey(categoryId))
            {
                var category = await db.Categories.FindAsync([categoryId], ct);
                // A product's category is published along with it if the category has never had a
                // global id, so that branches can resolve the reference.
                if (category is not null && category.GlobalId is null) categories[category.Id] = category;
            }
        }

        // Example: if only SalePrice changed on a product that already has a global id, it lands
        // here and is sent as a price item with a null branch; if it was also renamed, the new
        // price travels inside the product message instead.
        var priceOnly = priceChanged.Where(id => !central.Contains(id) && products.ContainsKey(id)).Select(id => products[id]).ToList();
        foreach (var product in priceOnly) product.PriceUpdatedAtUtc = now;

        foreach (var category in categories.Values)
        {
            category.GlobalId ??= Guid.NewGuid();
            category.ManagedByHeadOffice = true;
            category.CatalogVersion++;
            category.CatalogUpdatedAtUtc = now;
        }

        var categoryItems = categories.Values
            .Select(c => new SyncCatalogCategory(c.GlobalId!.Value, c.Name, false, c.CatalogVersion, now))
            .Concat(deletedCategories)
            .ToList();
        if (categoryItems.Count > 0) CatalogMessages.AddCategories(db, active, SyncRecipients.All, categoryItems, now);

        var centralProducts = central.Where(products.ContainsKey).Select(id => products[id]).ToList();
        if (centralProducts.Count > 0)
        {
            var barcodes = await CurrentBarcodesAsync(db, centralProducts.Select(p => p.Id).ToList(), ct);
            var items = new List<SyncCatalogProduct>();
            foreach (var product in centralProducts)
            {
                var category = product.CategoryId is { } categoryId ? await db.Categories.FindAsync([categoryId], ct) : null;
                items.Add(CatalogMessages.Item(product, barcodes.GetValueOrDefault(product.Id) ?? [], category, now));
            }
            CatalogMessages.AddProducts(db, active, SyncRecipients.All, items, now);
        }
        if (priceOnly.Count > 0)
            CatalogMessages.AddPrices(db, active, SyncRecipients.All, priceOnly.Select(p => new SyncPriceItem(p.GlobalId!.Value, null, p.SalePrice, now)).ToList(), now);
        // Branch prices are grouped by BranchId so that each branch gets one message with only its
        // own prices; the item keeps the row's own UpdatedAtUtc rather than the shared timestamp.
        foreach (var group in branchPrices.Where(b => products.ContainsKey(b.ProductId)).GroupBy(b => b.BranchId))
            CatalogMessages.AddPrices(db, active, SyncRecipients.Branch(group.Key),
                group.Select(b => new SyncPriceItem(products[b.ProductId].GlobalId!.Value, b.BranchId, b.Price, b.UpdatedAtUtc)).ToList(), now);
        db.ChangeTracker.DetectChanges();
    }

    /// <summary>
    /// IsModified can be set while the value stays the same, so the original and current values are
    /// also compared; Equals handles null on either side.
    /// </summary>
    private static bool Changed(Microsoft.EntityFrameworkCore.ChangeTracking.EntityEntry entry, string property)
    {
        var prop = entry.Property(property);
        return prop.IsModified && !Equals(prop.OriginalValue, prop.CurrentValue);
    }

    /// <summary>
    /// Builds each product's barcode list as it will look after the save: stored rows minus deleted
    /// ones, with the codes of modified rows substituted, plus newly added rows, then de-duplicated
    /// and sorted ordinally. A product with no barcodes has no key, so callers fall back to an
    /// empty list.
    /// </summary>
    internal static async Task<Dictionary<Guid, List<string>>> CurrentBarcodesAsync(NorvalixDbContext db, IReadOnlyList<Guid> productIds, CancellationToken ct)
    {
        var persisted = await db.ProductBarcodes.AsNoTracking().Where(b => productIds.Contains(b.ProductId)).Select(b => new { b.Id, b.ProductId, b.Code }).ToListAsync(ct);
        var tracked = db.ChangeTracker.Entries<ProductBarcode>().Where(e => productIds.Contains(e.Entity.ProductId)).ToList();
        var removed = tracked.Where(e => e.State == EntityState.Deleted).Select(e => e.Entity.Id).ToHashSet();
        var changed = tracked.Where(e => e.State == EntityState.Modified).ToDictionary(e => e.Entity.Id, e => e.Entity.Code);
        return persisted.Where(b => !removed.Contains(b.Id)).Select(b => (b.ProductId, Code: changed.GetValueOrDefault(b.Id) ?? b.Code))
            .Concat(tracked.Where(e => e.State == EntityState.Added).Select(e => (e.Entity.ProductId, e.Entity.Code)))
            .GroupBy(x => x.ProductId).ToDictionary(g => g.Key, g => g.Select(x => x.Code).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList());
    }
}
