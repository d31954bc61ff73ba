using Norvalix.Api.Data;
using Norvalix.Core.Entities;

namespace Norvalix.Api.Branches;

/// <summary>Merkezin bir şubeye gönderdiği ileti listelerini üretir; böylece hem ilk
/// eşleme kurulumu hem de kataloğu değiştiren işlemler aynı şekli gönderir.
/// <para>Hiçbir zaman <c>SaveChangesAsync</c> çağırmaz: bir listeyi birlikte gönderen
/// çağıran, tüm parçaları <b>tek adımda</b> kaydeder. Parçaları teker teker kaydeden
/// bir durum, arada çöküldüğünde şubede parça parça bir envanter bırakırdı.</para></summary>
internal static class CatalogMessages
{
    /// <summary>
    /// Splits items into chunks of at most MaxCatalogPartBytes, wraps each chunk and queues one outbox row per
    /// chunk; nothing is saved here, so the caller's single save commits every chunk or none.
    /// </summary>
    public static int Add<TItem, TPayload>(
        NorvalixDbContext db, SyncActive active, string to, string type,
        IReadOnlyList<TItem> items, Func<IReadOnlyList<TItem>, TPayload> wrap,
        DateTimeOffset now)
    {
        // The returned chunk count is what the caller gets back, so an empty list yields whatever
        // Chunk returns for no items.
        var parts = SyncPayloads.Chunk(items, SyncPayloads.MaxCatalogPartBytes);
        foreach (var part in parts)
            db.SyncOutbox.Add(SyncOutbox.Create(active, to, type,
                SyncPayloads.Serialize(wrap(part)), null, now));
        return parts.Count;
    }

    /// <summary>
    /// The type strings "catalogCategory", "catalogProduct" and "price" name the message kind for
    /// the branch, so changing one breaks what the branch expects.
    /// </summary>
    public static int AddCategories(NorvalixDbContext db, SyncActive active, string to,
        IReadOnlyList<SyncCatalogCategory> items, DateTimeOffset now)
        => Add(db, active, to, "catalogCategory", items,
            part => new SyncCatalogCategoriesPayload(SyncPayloads.Version, part), now);

    public static int AddProducts(NorvalixDbContext db, SyncActive active, string to,
        IReadOnlyList<SyncCatalogProduct> items, DateTimeOffset now)
        => Add(db, active, to, "catalogProduct", items,
            part => new SyncCatalogProductsPayload(SyncPayloads.Version, part), now);

    /// <summary>
    /// Prices go out as their own message type, separate from full product bodies.
    /// </summary>
    public static int AddPrices(NorvalixDbContext db, SyncActive active, string to,
        IReadOnlyList<SyncPriceItem> items, DateTimeOffset now)
        => Add(db, active, to, "price", items,
            part => new SyncPricesPayload(SyncPayloads.Version, part), now);

    /// <summary>Bir ürünün şubeye gönderilen tam gövdesi; fiyat ya da katalog zamanı
    /// yoksa <c>now</c> kullanılır.</summary>
    public static SyncCatalogProduct Item(Product p,
        IReadOnlyList<string> barcodes, Category? category, DateTimeOffset now)
        => new(p.GlobalId!.Value, p.Name, p.Sku,
            category?.GlobalId, category?.Name, p.Unit, p.VatRate, barcodes,
            p.SalePrice, p.PriceUpdatedAtUtc ?? now, p.PurchasePrice,
            p.IsActive, p.CatalogVersion, p.CatalogUpdatedAtUtc ?? now);
}
