/*
 * Publishes the head office catalog as sync messages inside one database transaction. First it
 * gives every category and product without a global id a fresh UUID, bumps its catalog version and
 * fills any missing product timestamps. Then it loads all categories and products and queues
 * category and product messages for the recipient. Next it queues branch price messages, grouped
 * per branch. Finally it writes an audit entry, saves, commits and returns the counts.
 */
using Microsoft.EntityFrameworkCore;
using Norvalix.Api.Auditing;
using Norvalix.Api.Data;
using Norvalix.Core.Entities;
using Norvalix.Licensing.Online;

namespace Norvalix.Api.Branches;

/// <summary>
/// Counts returned to the caller. Messages is the sum of the counts returned by the CatalogMessages
/// Add calls.
/// </summary>
public sealed record CatalogPublishResult(int Categories, int Products, int Prices, int Messages);

/// <summary>
/// Mərkəz ofisin kataloqunu (kateqoriyalar, məhsullar və filial qiymətləri) sinxronizasiya
/// mesajları ilə bir filiala və ya bütün filiallara göndərir. Hamısı bir transaction daxilində edilir.
/// </summary>
public sealed class CatalogPublisher(IServiceScopeFactory scopes, SyncIdentity identity, TimeProvider time,
    ILogger<CatalogPublisher> logger)
{
    /// <summary>
    /// A null branchId targets all branches; otherwise only that branch's recipient and prices are
    /// used.
    /// </summary>
    public async Task<CatalogPublishResult> PublishAsync(string? branchId, CancellationToken ct)
    {
        // Fails with a BranchErrors error before any database work when this node has no active
        // head office identity.
        var active = identity.ActiveHeadOffice ?? throw BranchErrors.NotHeadOffice();
        using var scope = scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<NorvalixDbContext>();
        // One timestamp is shared by every UPDATE, message and fallback value in this publish.
        var now = CatalogVersions.Truncate(time.GetUtcNow());
        var to = branchId is null ? SyncRecipients.All : SyncRecipients.Branch(branchId);
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        // The version bump means a newly identified row is sent with a version one higher than
        // before.
        await db.Database.ExecuteSqlInterpolatedAsync($"""
            UPDATE categories SET global_id = gen_random_uuid(), managed_by_head_office = TRUE,
                catalog_version = catalog_version + 1, catalog_updated_at_utc = {now}
            WHERE global_id IS NULL
            """, ct);
        await db.Database.ExecuteSqlInterpolatedAsync($"""
            UPDATE products SET global_id = gen_random_uuid(), managed_by_head_office = TRUE,
                catalog_version = catalog_version + 1, catalog_updated_at_utc = {now}
            WHERE global_id IS NULL
            """, ct);
        // Products that already have a global id may still lack timestamps or the managed flag, so
        // this pass fills only the missing values.
        await db.Database.ExecuteSqlInterpolatedAsync($"""
            UPDATE products SET catalog_updated_at_utc = COALESCE(catalog_updated_at_utc, {now}),
                price_updated_at_utc = COALESCE(price_updated_at_utc, {now}), managed_by_head_office = TRUE
            WHERE catalog_updated_at_utc IS NULL OR price_updated_at_utc IS NULL OR NOT managed_by_head_office
            """, ct);

        var categories = await db.Categories.AsNoTracking().OrderBy(c => c.Name).ToListAsync(ct);
        var byId = categories.ToDictionary(c => c.Id);
        var products = await db.Products.AsNoTracking().Include(p => p.Barcodes).AsSplitQuery()
            .OrderBy(p => p.Name).ToListAsync(ct);
        // GlobalId!.Value depends on the UPDATEs above having assigned an id to every row.
        var messages = CatalogMessages.AddCategories(db, active, to,
            categories.Select(c => new SyncCatalogCategory(c.GlobalId!.Value, c.Name, false,
                c.CatalogVersion, c.CatalogUpdatedAtUtc.GetValueOrDefault(now))).ToList(), now);
        messages += CatalogMessages.AddProducts(db, active, to, products.Select(p => CatalogMessages.Item(p,
            p.Barcodes.Select(b => b.Code).Order(StringComparer.Ordinal).ToList(),
            p.CategoryId is { } cid ? byId.GetValueOrDefault(cid) : null, now)).ToList(), now);
        // Persists the queued category and product messages inside the still-open transaction.
        await db.SaveChangesAsync(ct);

        var globalIds = products.ToDictionary(p => p.Id, p => p.GlobalId!.Value);
        var prices = await db.ProductBranchPrices.AsNoTracking()
            .Where(b => branchId == null || b.BranchId == branchId).ToListAsync(ct);
        var priceCount = 0;
        // Prices for products that were not loaded are skipped. With branchId "B1", only B1 rows
        // are read, giving one group and one AddPrices call.
        foreach (var branch in prices.Where(b => globalIds.ContainsKey(b.ProductId)).GroupBy(b => b.BranchId))
        {
            var updates = branch.Select(b => new SyncPriceItem(globalIds[b.ProductId], b.BranchId, b.Price,
                b.UpdatedAtUtc)).ToList();
            messages += CatalogMessages.AddPrices(db, active, SyncRecipients.Branch(branch.Key), updates, now);
            priceCount += updates.Count;
        }

        var audit = scope.ServiceProvider.GetRequiredService<AuditLogger>();
        // The audit target is "all" when no branch was given.
        audit.Add(AuditActions.CatalogPublished, null, null, "Catalog", branchId ?? "all",
            new { To = to, Categories = categories.Count, Products = products.Count, Prices = priceCount, Messages = messages });
        // If anything fails before the commit, the transaction is rolled back, including the
        // UPDATEs and the queued messages.
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        logger.LogInformation("Kataloq göndərildi ({To}): {Categories} kateqoriya, {Products} məhsul, {Prices} qiymət, {Messages} mesaj.",
            to, categories.Count, products.Count, priceCount, messages);
        return new CatalogPublishResult(categories.Count, products.Count, priceCount, messages);
    }
}
