/*
 * Serves the catalog endpoints for categories, products and their barcodes, per-branch prices, and
 * till lookups by text or barcode. Product writes pass through ApplyAsync, which validates and
 * then copies fields. A locked head-office product goes through ApplyLocal instead, and
 * SaveProductAsync reports any database update failure as a conflict. A record counts as locked
 * when identity.CatalogLocked is set and the record is ManagedByHeadOffice; the same pair fills
 * the Locked flag in responses. Stock comes from StockBalances, either summed over warehouses or
 * read for one warehouse, and cost fields are returned only to holders of products.manage or
 * warehouse.view.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Norvalix.Api.Auditing;
using Norvalix.Api.Branches;
using Norvalix.Api.Business;
using Norvalix.Api.Contracts;
using Norvalix.Api.Data;
using Norvalix.Core.Business;
using Norvalix.Core.Entities;
using Norvalix.Api.Auth;

namespace Norvalix.Api.Controllers;

/// <summary>
/// The class-level Authorize requires a signed-in user for every action, and most actions add a
/// named policy on top.
/// </summary>
[ApiController]
[Route("api")]
[Authorize]
public sealed class CatalogController : ControllerBase
{
    private readonly NorvalixDbContext db;
    private readonly StockService stock;
    private readonly Numbering numbering;
    private readonly SyncIdentity identity;
    private readonly TimeProvider time;

    public CatalogController(
        NorvalixDbContext db, StockService stock, Numbering numbering, SyncIdentity identity, TimeProvider time)
    {
        this.db = db;
        this.stock = stock;
        this.numbering = numbering;
        this.identity = identity;
        this.time = time;
    }

    [HttpGet("categories")]
    public async Task<IReadOnlyList<CategoryDto>> Categories(CancellationToken ct)
    {
        // Read once so every row in the list is judged against the same lock state.
        var locked = identity.CatalogLocked;

        // The product count is a per-category subquery inside the same database query. A category
        // is reported as locked only when it is head-office managed and the catalog is locked.
        return await db.Categories.AsNoTracking()
            .OrderBy(c => c.Name)
            .Select(c => new CategoryDto(
                c.Id,
                c.Name,
                db.Products.Count(p => p.CategoryId == c.Id),
                c.ManagedByHeadOffice,
                locked && c.ManagedByHeadOffice))
            .ToListAsync(ct);
    }

    [HttpPost("categories")]
    [Authorize(Policy = "products.manage")]
    public async Task<CategoryDto> CreateCategory(CategoryInput input, CancellationToken ct)
    {
        // The name is trimmed before the uniqueness check, and that check ignores case, so "
        // Bakery " clashes with an existing "bakery".
        var category = new Category { Name = input.Name.Trim() };
        await EnsureCategoryNameAsync(category.Name, null, ct);

        db.Categories.Add(category);
        await db.SaveChangesAsync(ct);

        // A category that was just created has no products, so the count is 0 and both head-office
        // flags are returned as false.
        return new CategoryDto(category.Id, category.Name, 0, false, false);
    }

    /// <summary>Ad dəyişmə filial üçün mərkəzi kateqoriyaya diqqət edir.</summary>
    [HttpPut("categories/{id:guid}")]
    [Authorize(Policy = "products.manage")]
    public async Task<CategoryDto> UpdateCategory(Guid id, CategoryInput input, CancellationToken ct)
    {
        var category = await db.Categories.SingleOrDefaultAsync(c => c.Id == id, ct)
            ?? throw SettingsController.NotFoundError();

        // Runs before the name is touched, so a protected category is rejected without any change
        // being made.
        EnsureCategoryEditable(category);
        category.Name = input.Name.Trim();
        // Passing the id keeps the category from clashing with its own current name. If this check
        // throws, SaveChangesAsync is never reached and the new name is not stored.
        await EnsureCategoryNameAsync(category.Name, id, ct);
        await db.SaveChangesAsync(ct);

        var productCount = await db.Products.CountAsync(p => p.CategoryId == id, ct);
        // Locked can only be false here: a managed category under a locked catalog would already
        // have failed EnsureCategoryEditable.
        return new CategoryDto(category.Id, category.Name, productCount, category.ManagedByHeadOffice, false);
    }

    [HttpDelete("categories/{id:guid}")]
    [Authorize(Policy = "products.manage")]
    public async Task<IActionResult> DeleteCategory(Guid id, CancellationToken ct)
    {
        var category = await db.Categories.SingleOrDefaultAsync(c => c.Id == id, ct)
            ?? throw SettingsController.NotFoundError();

        EnsureCategoryEditable(category);

        // A category that any product still references, active or not, cannot be deleted.
        if (await db.Products.AnyAsync(p => p.CategoryId == id, ct))
        {
            throw BusinessException.Conflict("category_in_use", "Kateqoriyada məhsullar var");
        }

        db.Categories.Remove(category);
        await db.SaveChangesAsync(ct);

        return NoContent();
    }

    private void EnsureCategoryEditable(Category category)
    {
        // Local categories stay editable at all times, and head-office categories become editable
        // again once the catalog is unlocked.
        if (category.ManagedByHeadOffice && identity.CatalogLocked)
        {
            throw BranchErrors.CategoryManaged();
        }
    }

    private async Task EnsureCategoryNameAsync(string name, Guid? exceptId, CancellationToken ct)
    {
        // When exceptId is null (create), every existing category is compared. Both sides are
        // lowercased, so the match ignores case.
        if (await db.Categories.AnyAsync(
            c => c.Id != exceptId && c.Name.ToLower() == name.ToLower(), ct))
        {
            throw BusinessException.Conflict("name_taken", "Bu ad artıq istifadə olunur");
        }
    }

    [HttpGet("products")]
    [Authorize(Policy = Policies.ProductsRead)]
    public async Task<Paged<ProductListItem>> Products(
        string? search, Guid? categoryId, string? status, int? page, int? pageSize,
        CancellationToken ct)
    {
        IQueryable<Product> query = db.Products.AsNoTracking().Include(p => p.Category).Include(p => p.Barcodes);

        // "inactive" returns only inactive products and "all" returns everything. Any other value,
        // null included, returns only active products.
        query = status switch
        {
            "inactive" => query.Where(p => !p.IsActive),
            "all" => query,
            _ => query.Where(p => p.IsActive)
        };

        if (categoryId is { } category)
        {
            query = query.Where(p => p.CategoryId == category);
        }

        if (!string.IsNullOrWhiteSpace(search))
        {
            // The lowercased term matches anywhere in the name or the whole SKU. Barcodes must
            // equal the trimmed search with its case kept. For example, " ab12 " finds a name
            // containing "AB12", the SKU "Ab12", or the barcode "ab12" exactly.
            var term = search.Trim().ToLower();
            query = query.Where(
                p => p.Name.ToLower().Contains(term) ||
                     (p.Sku != null && p.Sku.ToLower() == term) ||
                     p.Barcodes.Any(b => b.Code == search.Trim()));
        }

        var (pageNumber, size) = Paging.Normalize(page, pageSize);
        // Counted before paging, so the total covers every match and not just the current page.
        var total = await query.CountAsync(ct);
        // For example, page 3 with size 20 skips 40 rows and takes 20. AsSplitQuery loads the
        // category and barcodes in separate queries, so a product's row is not repeated once per
        // barcode.
        var products = await query
            .OrderBy(p => p.Name)
            .Skip((pageNumber - 1) * size)
            .Take(size)
            .AsSplitQuery()
            .ToListAsync(ct);

        // Stock is fetched only for the products on this page. A product with no balance rows is
        // missing from the dictionary and shows 0.
        var stockByProduct = await StockTotalsAsync(products.Select(p => p.Id).ToList(), ct);
        var showCost = CanSeeCost();

        var locked = identity.CatalogLocked;

        return new Paged<ProductListItem>(
            products.Select(p => ToListItem(p, stockByProduct.GetValueOrDefault(p.Id), showCost, locked)).ToList(),
            total,
            pageNumber,
            size);
    }

    [HttpGet("products/{id:guid}")]
    [Authorize(Policy = Policies.ProductsRead)]
    public async Task<ProductDetails> Product(Guid id, CancellationToken ct)
    {
        var product = await db.Products.AsNoTracking()
            .Include(p => p.Category)
            .Include(p => p.Barcodes)
            .SingleOrDefaultAsync(p => p.Id == id, ct)
            ?? throw BusinessException.NotFound("product_not_found", "Məhsul tapılmadı");

        // The product is loaded without tracking, so ToDetailsAsync only reads it.
        return await ToDetailsAsync(product, ct);
    }

    [HttpPost("products")]
    [Authorize(Policy = "products.manage")]
    public async Task<ProductDetails> CreateProduct(ProductInput input, CancellationToken ct)
    {
        // The same instant is used for CreatedAtUtc, UpdatedAtUtc and the opening-balance
        // document.
        var now = time.GetUtcNow();
        var product = new Product { Name = input.Name.Trim(), CreatedAtUtc = now };
        // The product is not yet attached to the context, so ApplyAsync adds barcodes only to its
        // collection. Add then brings them in with the product.
        await ApplyAsync(product, input, ct);

        // Açılış qalığı — məhsul və sənəd eyni əməliyyatdadır.
        var opening = await ResolveOpeningStockAsync(input.OpeningStock, product, ct);

        // The transaction starts only after all validation, so a rejected request never opens one.
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        db.Products.Add(product);
        if (opening is { } o)
        {
            // The opening unit cost fills the purchase price only when the input left it empty;
            // the opening balance blends its cost into AverageCost, and with no stock before it
            // AverageCost becomes the opening unit cost.
            product.PurchasePrice ??= o.UnitCost;
            await stock.CreateOpeningBalanceAsync(
                product, o.WarehouseId, o.Quantity, o.UnitCost,
                Actor.From(User), now, Period.Today(time), ct);
        }

        // If the save throws, the transaction is disposed without CommitAsync, and the product and
        // opening document roll back together.
        await SaveProductAsync(ct);
        await tx.CommitAsync(ct);

        // Reloads through the read endpoint so the response carries the category name and
        // warehouse stock as stored.
        return await Product(product.Id, ct);
    }

    private async Task<(Guid WarehouseId, decimal Quantity, decimal UnitCost)?> ResolveOpeningStockAsync(
        ProductOpeningStockInput? input, Product product, CancellationToken ct)
    {
        // A missing opening block or a zero quantity means no opening document is created, and the
        // caller skips the stock step.
        if (input is null || input.Quantity == 0)
        {
            return null;
        }

        // Sənədi yazmaq üçün anbar sənədləri icazəsi də lazımdır, yalnız
        // məhsul icazəsi kifayət etmir.
        if (!User.HasClaim(NorvalixClaims.Permission, "warehouse.manage"))
        {
            // Product rights alone are not enough; writing the opening document also needs the
            // warehouse.manage permission claim.
            throw new BusinessException(StatusCodes.Status403Forbidden, "forbidden", "Başlanğıc qalıq üçün anbar sənədləri icazəsi lazımdır");
        }

        // The quantity is rounded before the sign check, so a negative quantity is rejected after
        // rounding.
        var quantity = Money.Round3(input.Quantity);
        // The product's PurchasePrice has already been set by ApplyAsync, so an opening without a
        // unit cost takes the purchase price, and failing that 0.
        var unitCost = input.UnitCost ?? product.PurchasePrice ?? 0;

        if (quantity <= 0 || unitCost < 0)
        {
            throw BusinessException.BadRequest("validation_failed", "Başlanğıc qalığın miqdarı və ya qiyməti düzgün deyil");
        }

        // Without an explicit warehouse the stock service's default is used. If neither exists,
        // the request is rejected.
        var warehouseId = input.WarehouseId ?? await stock.DefaultWarehouseIdAsync(ct)
            ?? throw BusinessException.BadRequest("not_found", "Anbar tapılmadı");

        // An explicitly supplied warehouse id is also checked for existence, not only the default.
        if (!await db.Warehouses.AnyAsync(w => w.Id == warehouseId, ct))
        {
            throw BusinessException.BadRequest("not_found", "Anbar tapılmadı");
        }

        // The unit cost is kept at four decimals, the same rounding ApplyAsync uses for
        // PurchasePrice.
        return (warehouseId, quantity, Money.Round4(unitCost));
    }

    [HttpPost("products/barcodes/generate")]
    [Authorize(Policy = "products.manage")]
    public async Task<GeneratedBarcode> GenerateBarcode(CancellationToken ct) =>
        new(await numbering.InternalBarcodeAsync(ct));

    [HttpPut("products/{id:guid}")]
    [Authorize(Policy = "products.manage")]
    public async Task<ProductDetails> UpdateProduct(Guid id, ProductInput input, CancellationToken ct)
    {
        // Loaded with tracking and with barcodes, so ApplyAsync can compare the stored barcodes
        // and remove or add them through the context.
        var product = await db.Products.Include(p => p.Barcodes).SingleOrDefaultAsync(p => p.Id == id, ct)
            ?? throw BusinessException.NotFound("product_not_found", "Məhsul tapılmadı");

        // A locked head-office product may change only its local fields; every other product goes
        // through full validation.
        if (IsLocked(product))
        {
            ApplyLocal(product, input);
        }
        else
        {
            await ApplyAsync(product, input, ct);
        }

        await SaveProductAsync(ct);
        return await Product(product.Id, ct);
    }

    /// <summary>Mərkəzi məhsul filialda yalnız qiymət və mağaza atributlarını dəyişir.</summary>
    private void ApplyLocal(Product product, ProductInput input)
    {
        var modified = new List<string>();
        // Barcodes are normalised the same way as in ApplyAsync and sorted by ordinal order, so a
        // request that only reorders codes is not seen as a change.
        var requestedBarcodes = (input.Barcodes ?? Array.Empty<string>())
            .Select(b => b.Trim())
            .Where(b => b.Length > 0)
            .Distinct()
            .Order(StringComparer.Ordinal)
            .ToList();

        if (input.Name.Trim() != product.Name)
        {
            modified.Add("name");
        }

        // SKU and sale price are compared in the same cleaned or rounded form that ApplyAsync
        // stores, so input that differs only before normalisation does not count as a change.
        if (SettingsController.Clean(input.Sku) != product.Sku)
        {
            modified.Add("sku");
        }

        if (input.CategoryId != product.CategoryId)
        {
            modified.Add("categoryId");
        }

        if (input.Unit != product.Unit)
        {
            modified.Add("unit");
        }

        if (input.VatRate != product.VatRate)
        {
            modified.Add("vatRate");
        }

        if (Money.Round2(input.SalePrice) != product.SalePrice)
        {
            modified.Add("salePrice");
        }

        if (input.IsActive != product.IsActive)
        {
            modified.Add("isActive");
        }

        if (!requestedBarcodes.SequenceEqual(product.Barcodes.Select(b => b.Code).Order(StringComparer.Ordinal)))
        {
            modified.Add("barcodes");
        }

        // All attempted changes to head-office fields are collected first and reported together in
        // a single error.
        if (modified.Count > 0)
        {
            throw BranchErrors.ProductManaged(modified);
        }

        // Only MinStock and PurchasePrice are written. Barcodes, AverageCost and every head-office
        // field keep their stored values.
        product.MinStock = input.MinStock;
        product.PurchasePrice = input.PurchasePrice is { } purchase ? Money.Round4(purchase) : null;
        product.UpdatedAtUtc = time.GetUtcNow();
    }

    /// <summary>
    /// The same rule EnsureCategoryEditable applies to categories.
    /// </summary>
    private bool IsLocked(Product product) => product.ManagedByHeadOffice && identity.CatalogLocked;

    /// <summary>Bütün filiallarda eyni məhsulun mağaza qiymətləri.</summary>
    [HttpGet("products/{id:guid}/branch-prices")]
    [Authorize(Policy = Policies.ProductsRead)]
    public async Task<ProductBranchPricesDto> BranchPrices(Guid id, CancellationToken ct)
    {
        // Only a head-office identity can read branch prices; otherwise the call fails before any
        // query runs.
        var active = identity.ActiveHeadOffice ?? throw BranchErrors.NotHeadOffice();

        var product = await db.Products.AsNoTracking().SingleOrDefaultAsync(p => p.Id == id, ct)
            ?? throw BusinessException.NotFound("product_not_found", "Məhsul tapılmadı");

        // Rows whose price was cleared are left out, so a cleared branch looks the same as a
        // branch with no entry.
        var prices = await db.ProductBranchPrices.AsNoTracking()
            .Where(b => b.ProductId == id && b.Price != null)
            .ToListAsync(ct);

        // The active head office's own branch is excluded, because its price is the product's
        // SalePrice.
        var branches = identity.Branches.Where(b => b.BranchId != active.BranchId).ToList();

        // Each known branch gets one row, with a null price when it has none. Price rows for
        // branch ids missing from identity.Branches are appended, with the id standing in for the
        // code, no name, and Joined set to false.
        var rows = branches.Select(b => new ProductBranchPriceDto(
                b.BranchId,
                b.Code,
                b.Name,
                b.Joined,
                prices.FirstOrDefault(p => p.BranchId == b.BranchId)?.Price,
                prices.FirstOrDefault(p => p.BranchId == b.BranchId)?.UpdatedAtUtc))
            .Concat(prices
                .Where(p => branches.All(b => b.BranchId != p.BranchId))
                .Select(p => new ProductBranchPriceDto(p.BranchId, p.BranchId, null, false, p.Price, p.UpdatedAtUtc)))
            .ToList();

        // The product's own SalePrice is returned alongside the rows for comparison.
        return new ProductBranchPricesDto(product.Id, product.SalePrice, rows);
    }

    /// <summary>Yalnız mərkəz. Null qiymət həmin filialdakı qiyməti təmizləyir.</summary>
    [HttpPut("products/{id:guid}/branch-prices/{branchId}")]
    [Authorize(Policy = "products.manage")]
    public async Task<ProductBranchPricesDto> SetBranchPrice(
        Guid id, string branchId, BranchPriceInput input, CancellationToken ct)
    {
        var active = identity.ActiveHeadOffice ?? throw BranchErrors.NotHeadOffice();

        // The target must be a known branch other than the active head office itself.
        if (branchId == active.BranchId || identity.Branches.All(b => b.BranchId != branchId))
        {
            throw BranchErrors.BranchNotFound();
        }

        // A null price is allowed and clears the branch price. Any other value must lie between 0
        // and 100,000,000, both included.
        if (input.Price is { } typed && (typed < 0 || typed > 100_000_000m))
        {
            throw BusinessException.BadRequest("validation_failed", "Qiymət düzgün deyil");
        }

        if (!await db.Products.AnyAsync(p => p.Id == id, ct))
        {
            throw BusinessException.NotFound("product_not_found", "Məhsul tapılmadı");
        }

        var entry = await db.ProductBranchPrices.SingleOrDefaultAsync(
            b => b.ProductId == id && b.BranchId == branchId, ct);

        // The price is rounded to two decimals before it is compared with the stored value, so a
        // value equal after rounding counts as no change.
        var price = input.Price is { } value ? Money.Round2(value) : (decimal?)null;

        if (entry is null)
        {
            // Clearing a price that was never set writes nothing and adds no audit entry.
            if (price is null)
            {
                return await BranchPrices(id, ct);
            }

            entry = new ProductBranchPrice { ProductId = id, BranchId = branchId };
            db.ProductBranchPrices.Add(entry);
        }
        else if (entry.Price == price)
        {
            // An unchanged price also skips the write and the audit entry.
            return await BranchPrices(id, ct);
        }

        // Clearing keeps the row with a null Price instead of deleting it; BranchPrices then
        // filters it out.
        entry.Price = price;
        entry.UpdatedAtUtc = CatalogVersions.Truncate(time.GetUtcNow());

        // The audit entry records the branch and the new price, which is null when the price was
        // cleared.
        HttpContext.RequestServices.GetRequiredService<AuditLogger>().Add(
            AuditActions.BranchPriceSet, null, null, nameof(Product), id.ToString(),
            new { branchId, price });

        await db.SaveChangesAsync(ct);

        return await BranchPrices(id, ct);
    }

    private async Task ApplyAsync(Product product, ProductInput input, CancellationToken ct)
    {
        // Only the exact rates 0 and 18 are accepted. Every check here runs before any field is
        // assigned, so a rejected request leaves the product unchanged.
        if (!AllowedVatRates.Contains(input.VatRate))
        {
            throw BusinessException.BadRequest("validation_failed", "ƏDV dərəcəsi 18 və ya 0 olmalıdır");
        }

        // A category is optional, but a supplied id must exist.
        if (input.CategoryId is { } categoryId &&
            !await db.Categories.AnyAsync(c => c.Id == categoryId, ct))
        {
            throw BusinessException.BadRequest("not_found", "Kateqoriya tapılmadı");
        }

        var sku = SettingsController.Clean(input.Sku);
        // The cleaned SKU must not belong to any other product. A null SKU skips the check.
        if (sku is not null && await db.Products.AnyAsync(p => p.Id != product.Id && p.Sku == sku, ct))
        {
            throw BusinessException.Conflict("sku_taken", "Bu kod artıq başqa məhsula aiddir");
        }

        // Whitespace is trimmed, blank entries are dropped and duplicates are collapsed before
        // validation and diffing.
        var barcodes = (input.Barcodes ?? [])
            .Select(b => b.Trim())
            .Where(b => b.Length > 0)
            .Distinct()
            .ToList();

        if (barcodes.Any(b => b.Length > 64))
        {
            throw BusinessException.BadRequest("validation_failed", "Barkod çox uzundur");
        }

        // Reports the first requested code already owned by another product. Any DbUpdateException
        // at save time is still reported through SaveProductAsync.
        var taken = await db.ProductBarcodes
            .Where(b => barcodes.Contains(b.Code) && b.ProductId != product.Id)
            .Select(b => b.Code)
            .FirstOrDefaultAsync(ct);

        if (taken is not null)
        {
            throw BusinessException.Conflict(
                "barcode_taken", "Barkod artıq başqa məhsula aiddir", new Dictionary<string, object> { ["barcode"] = taken });
        }

        product.Name = input.Name.Trim();
        product.Sku = sku;
        product.CategoryId = input.CategoryId;
        product.Unit = input.Unit;
        product.SalePrice = Money.Round2(input.SalePrice);
        product.PurchasePrice = input.PurchasePrice is { } purchase ? Money.Round4(purchase) : null;
        product.VatRate = input.VatRate;
        product.MinStock = input.MinStock;
        product.IsActive = input.IsActive;
        product.UpdatedAtUtc = time.GetUtcNow();

        // Yeni məhsulda ilkin maya dəyəri alış qiymətindən gəlir.
        product.AverageCost = product.AverageCost != 0 ? product.AverageCost : product.PurchasePrice ?? 0;

        // A tracked product's barcode removals and additions must also go through the DbSet. A
        // detached new product needs only its collection, which Add picks up later.
        var tracked = db.Entry(product).State != EntityState.Detached;

        // ToList takes a snapshot, so the collection can be changed while the loop runs.
        foreach (var removed in product.Barcodes.Where(b => !barcodes.Contains(b.Code)).ToList())
        {
            product.Barcodes.Remove(removed);
            if (tracked)
            {
                db.ProductBarcodes.Remove(removed);
            }
        }

        // Only codes the product does not already have are added, so kept barcodes keep their
        // existing rows.
        foreach (var code in barcodes.Where(code => product.Barcodes.All(b => b.Code != code)))
        {
            var barcode = new ProductBarcode { Code = code, ProductId = product.Id };
            product.Barcodes.Add(barcode);
            if (tracked)
            {
                db.ProductBarcodes.Add(barcode);
            }
        }
    }

    private async Task SaveProductAsync(CancellationToken ct)
    {
        try
        {
            // Any DbUpdateException is reported as a code or barcode conflict, whatever its actual
            // cause.
            await db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException)
        {
            throw BusinessException.Conflict("sku_taken", "Kod və ya barkod artıq istifadə olunur");
        }
    }

    /// <summary>
    /// Read by ApplyAsync; ApplyLocal does not use it, because a VAT change on a locked product is
    /// rejected there.
    /// </summary>
    private static readonly decimal[] AllowedVatRates = [0m, 18m];

    [HttpGet("products/lookup")]
    [Authorize(Policy = Policies.CatalogLookup)]
    public async Task<IReadOnlyList<ProductLookup>> Lookup(string? q, Guid? warehouseId, CancellationToken ct)
    {
        var term = (q ?? string.Empty).Trim();
        // Empty or whitespace-only input returns an empty list without querying.
        if (term.Length == 0)
        {
            return [];
        }

        var lower = term.ToLower();

        // Matches active products by an exact barcode, an exact SKU, or a name containing the
        // lowercased term. The 20-row cap is applied in name order, before the re-ranking below.
        var products = await db.Products.AsNoTracking()
            .Include(p => p.Barcodes)
            .Where(p => p.IsActive &&
                        (p.Barcodes.Any(b => b.Code == term) ||
                         p.Sku == term ||
                         p.Name.ToLower().Contains(lower)))
            .OrderBy(p => p.Name)
            .Take(20)
            .AsSplitQuery()
            .ToListAsync(ct);

        // Exact barcode or SKU hits come first, then names starting with the term, then the rest
        // by name. For "milk", SKU "milk" comes first, then "Milk 1L", then "Choco milk".
        products = products
            .OrderByDescending(p => p.Barcodes.Any(b => b.Code == term) || p.Sku == term)
            .ThenBy(p => p.Name.ToLower().StartsWith(lower) ? 0 : 1)
            .ThenBy(p => p.Name)
            .ToList();

        // With a warehouse, stock comes from that warehouse's balance; without one, it is the
        // total across all warehouses.
        var stockByProduct = await StockForAsync(products.Select(p => p.Id).ToList(), warehouseId, ct);
        var showCost = CanSeeCost();

        return products.Select(p => ToLookup(p, term, stockByProduct.GetValueOrDefault(p.Id), showCost)).ToList();
    }

    /// <summary>Barkodla axtarış; məhsul tapılmasa, kod çəki barkodu kimi oxunur.</summary>
    [HttpGet("products/by-barcode/{code}")]
    [Authorize(Policy = Policies.CatalogLookup)]
    public async Task<ProductLookup> ByBarcode(string code, Guid? warehouseId, CancellationToken ct)
    {
        code = code.Trim();

        var product = await db.Products.AsNoTracking()
            .Include(p => p.Barcodes)
            .SingleOrDefaultAsync(p => p.IsActive && p.Barcodes.Any(b => b.Code == code), ct);

        decimal? quantity = null;

        // The scale reading is tried only when no barcode matched. Its PLU is looked up as a SKU,
        // and the quantity comes from the barcode.
        if (product is null && ScaleBarcode.TryParse(code, out var plu, out var parsed))
        {
            product = await db.Products.AsNoTracking()
                .Include(p => p.Barcodes)
                .SingleOrDefaultAsync(p => p.IsActive && p.Sku == plu, ct);
            quantity = parsed;
        }

        if (product is null)
        {
            throw BusinessException.NotFound("product_not_found", "Məhsul tapılmadı");
        }

        var stockByProduct = await StockForAsync(new[] { product.Id }, warehouseId, ct);

        // Passing the scanned code makes ToLookup report it when it is one of the product's
        // barcodes. For a scale code it falls back to the product's first barcode in sorted order.
        return ToLookup(product, code, stockByProduct.GetValueOrDefault(product.Id), CanSeeCost(), quantity);
    }

    private bool CanSeeCost() =>
        User.HasClaim(NorvalixClaims.Permission, "products.manage") || User.HasClaim(NorvalixClaims.Permission, "warehouse.view");

    private async Task<Dictionary<Guid, decimal>> StockTotalsAsync(IReadOnlyList<Guid> productIds, CancellationToken ct)
    {
        // Quantities are summed over every warehouse. Products without balance rows are absent
        // from the result, and callers read them as 0.
        return await db.StockBalances
            .Where(b => productIds.Contains(b.ProductId))
            .GroupBy(b => b.ProductId)
            .Select(g => new { g.Key, Sum = g.Sum(b => b.Quantity) })
            .ToDictionaryAsync(x => x.Key, x => x.Sum, ct);
    }

    private async Task<Dictionary<Guid, decimal>> StockForAsync(
        IReadOnlyList<Guid> productIds, Guid? warehouseId, CancellationToken ct)
    {
        // A null warehouse falls back to totals across all warehouses.
        if (warehouseId is not { } warehouse)
        {
            return await StockTotalsAsync(productIds, ct);
        }

        // Assumes at most one balance row per product and warehouse, since ToDictionaryAsync
        // throws on a repeated key.
        return await db.StockBalances
            .Where(b => productIds.Contains(b.ProductId) && b.WarehouseId == warehouse)
            .ToDictionaryAsync(b => b.ProductId, b => b.Quantity, ct);
    }

    /// <summary>
    /// Cost fields are null unless showCost is true, and Locked follows the same head-office rule
    /// as IsLocked.
    /// </summary>
    private static ProductListItem ToListItem(Product p, decimal stock, bool showCost, bool catalogLocked) => new(
        p.Id,
        p.Name,
        p.Sku,
        p.CategoryId,
        p.Category?.Name,
        p.Unit,
        p.SalePrice,
        showCost ? p.PurchasePrice : null,
        showCost ? p.AverageCost : null,
        p.VatRate,
        p.MinStock,
        p.IsActive,
        p.Barcodes.Select(b => b.Code).Order().ToList(),
        stock,
        p.GlobalId,
        p.ManagedByHeadOffice,
        catalogLocked && p.ManagedByHeadOffice,
        p.HeadOfficePrice,
        p.BranchPrice);

    private async Task<ProductDetails> ToDetailsAsync(Product p, CancellationToken ct)
    {
        // The inner join drops any balance row whose warehouse no longer exists, and the total
        // stock below is summed from what remains.
        var warehouses = await db.StockBalances.AsNoTracking()
            .Where(b => b.ProductId == p.Id)
            .Join(db.Warehouses, b => b.WarehouseId, w => w.Id, (b, w) => new WarehouseStock(w.Id, w.Name, b.Quantity))
            .ToListAsync(ct);

        // Reuses ToListItem so the detail view and the list apply the same cost and lock rules.
        var item = ToListItem(p, warehouses.Sum(s => s.Quantity), CanSeeCost(), identity.CatalogLocked);

        return new ProductDetails(
            item.Id,
            item.Name,
            item.Sku,
            item.CategoryId,
            item.CategoryName,
            item.Unit,
            item.SalePrice,
            item.PurchasePrice,
            item.AverageCost,
            item.VatRate,
            item.MinStock,
            item.IsActive,
            item.Barcodes,
            item.Stock,
            warehouses.OrderBy(s => s.WarehouseName).ToList(),
            item.GlobalId,
            item.Central,
            item.Locked,
            item.HeadOfficePrice,
            item.BranchPrice);
    }

    /// <summary>
    /// The barcode field prefers the code that was searched, falling back to the smallest barcode,
    /// or null when the product has none.
    /// </summary>
    private static ProductLookup ToLookup(Product p, string term, decimal stock, bool showCost, decimal? quantity = null) => new(
        p.Id,
        p.Name,
        p.Sku,
        p.Unit,
        p.SalePrice,
        p.VatRate,
        p.Barcodes.FirstOrDefault(b => b.Code == term)?.Code ?? p.Barcodes.Select(b => b.Code).Order().FirstOrDefault(),
        stock,
        showCost ? p.AverageCost : null,
        quantity,
        showCost ? p.PurchasePrice : null,
        p.GlobalId);
}
