using Microsoft.EntityFrameworkCore;
using Norvalix.Api.Data;
using Norvalix.Core.Business;
using Norvalix.Core.Entities;

namespace Norvalix.Api.Business;

/// <summary>Anbar qalıqlarını dəyişən sənədləri və stok hərəkətlərini yazan xidmət.</summary>
public sealed class StockService(NorvalixDbContext db, Numbering numbering)
{
    /// <summary>Anbarı göstərilməyən əməliyyatlar üçün standart anbar — aktiv POS-un anbarı, olmasa hər hansı aktiv anbar.</summary>
    public async Task<Guid?> DefaultWarehouseIdAsync(CancellationToken ct) =>
        await db.PosTerminals.AsNoTracking()
            .Where(t => t.IsActive && t.Warehouse.IsActive)
            .OrderBy(t => t.Code)
            .Select(t => (Guid?)t.WarehouseId)
            .FirstOrDefaultAsync(ct)
        ?? await db.Warehouses.AsNoTracking()
            .Where(w => w.IsActive)
            .OrderBy(w => w.Name)
            .Select(w => (Guid?)w.Id)
            .FirstOrDefaultAsync(ct);

    /// <summary>Məhsulun açılış qalığı üçün keçirilmiş sənəd yaradır, qalığı artırır və orta mayanı yeniləyir.</summary>
    public async Task<StockDocument> CreateOpeningBalanceAsync(
        Product product, Guid warehouseId, decimal quantity, decimal unitCost,
        Actor actor, DateTimeOffset now, DateOnly date, CancellationToken ct)
    {
        var number = await numbering.StockDocumentNumberAsync(StockDocumentType.OpeningBalance, ct);
        var doc = NewPostedDocument(StockDocumentType.OpeningBalance, number, warehouseId, actor, now, date);
        doc.Lines.Add(new StockDocumentLine
        {
            DocumentId = doc.Id, LineNo = 1, ProductId = product.Id, Quantity = quantity, UnitCost = unitCost,
        });
        // The document total is quantity times unit cost rounded to 2 places. For example, 3 ×
        // 1.255 = 3.765 becomes 3.77, as Round2 rounds half away from zero.
        doc.Total = Money.Round2(quantity * unitCost);
        db.StockDocuments.Add(doc);

        // The opening balance is a receipt with UpdatesAverage set, so its cost is blended into
        // the product's average.
        await ApplyAsync([new StockMove(product.Id, warehouseId, quantity, unitCost, UpdatesAverage: true)],
            new Dictionary<Guid, Product> { [product.Id] = product },
            MovementSource.OpeningBalance, doc.Id, doc.Number, now, allowNegative: true, ct);
        return doc;
    }

    /// <summary>Faktiki sayılmış miqdara görə düzəliş sənədi yaradır; uçot qalığı ilə fərq qalığa yazılır.
    /// Miqdar uçotdakı ilə eynidirsə xəta qaytarır.</summary>
    public async Task<StockDocument> AdjustToCountedAsync(
        Guid productId, Guid warehouseId, decimal counted, string reason,
        Actor actor, DateTimeOffset now, DateOnly date, CancellationToken ct)
    {
        // The product is locked before the balance is read, so concurrent adjustments of this
        // product run one at a time.
        var products = await LockProductsAsync([productId], ct);
        var product = products.GetValueOrDefault(productId) ?? throw BusinessException.NotFound("product_not_found", "Məhsul tapılmadı");

        // When no balance row exists, expected is 0, because SingleOrDefault returns the default
        // for decimal.
        var expected = await db.StockBalances
            .Where(b => b.ProductId == productId && b.WarehouseId == warehouseId)
            .Select(b => b.Quantity)
            .SingleOrDefaultAsync(ct);
        if (expected == counted)
            throw BusinessException.BadRequest("stock_unchanged", "Faktiki miqdar uçot qalığı ilə eynidir");

        var number = await numbering.StockDocumentNumberAsync(StockDocumentType.Inventory, ct);
        var doc = NewPostedDocument(StockDocumentType.Inventory, number, warehouseId, actor, now, date);
        doc.Note = reason;
        doc.Lines.Add(new StockDocumentLine
        {
            DocumentId = doc.Id, LineNo = 1, ProductId = productId,
            Quantity = counted, ExpectedQuantity = expected, UnitCost = product.AverageCost,
        });
        // The total is the signed difference at the average cost. For example, expected 10,
        // counted 7 and average 4 give -3 * 4 = -12.00.
        doc.Total = Money.Round2((counted - expected) * product.AverageCost);
        db.StockDocuments.Add(doc);

        // Only the difference is applied, and it may be negative, so negative results are allowed
        // to match the physical count.
        await ApplyAsync([new StockMove(productId, warehouseId, counted - expected)],
            products, MovementSource.Inventory, doc.Id, doc.Number, now, allowNegative: true, ct);
        return doc;
    }

    private static StockDocument NewPostedDocument(StockDocumentType type, string number, Guid warehouseId,
        Actor actor, DateTimeOffset now, DateOnly date) => new()
        {
            Number = number, Type = type, Status = DocumentStatus.Posted, Date = date, WarehouseId = warehouseId,
            CreatedAtUtc = now, CreatedById = actor.Id, CreatedByName = actor.Name, PostedAtUtc = now,
        };

    /// <summary>Məhsulları id sırası ilə <c>FOR UPDATE</c> kilidi altında oxuyur ki, eyni məhsulun qalığı
    /// paralel əməliyyatlarda itməsin.</summary>
    public async Task<Dictionary<Guid, Product>> LockProductsAsync(IEnumerable<Guid> productIds, CancellationToken ct)
    {
        // Locking rows in a fixed id order means concurrent transactions take overlapping locks in
        // the same sequence, which avoids deadlocks. Ids with no product row are simply missing
        // from the result.
        var ids = productIds.Distinct().Order().ToArray();
        var products = await db.Products.FromSql($"SELECT * FROM products WHERE id = ANY({ids}) ORDER BY id FOR UPDATE")
            .ToListAsync(ct);
        return products.ToDictionary(p => p.Id);
    }

    /// <summary>Hərəkətləri anbar qalıqlarına tətbiq edir və hər biri üçün stok hərəkəti yazır. Daxilolmada
    /// <see cref="StockMove.UpdatesAverage"/> və maya dəyəri verilibsə məhsulun orta mayası yenilənir.
    /// <paramref name="allowNegative"/> olmadıqda qalığı mənfiyə salan çıxış xəta verir.</summary>
    public async Task ApplyAsync(IReadOnlyList<StockMove> moves, IReadOnlyDictionary<Guid, Product> products,
        MovementSource source, Guid documentId, string documentNumber, DateTimeOffset dateUtc, bool allowNegative,
        CancellationToken ct)
    {
        var productIds = moves.Select(m => m.ProductId).Distinct().ToList();
        // Balances are loaded for every warehouse of these products, because the average cost is
        // computed over total stock across all warehouses.
        var balances = await db.StockBalances.Where(b => productIds.Contains(b.ProductId)).ToListAsync(ct);
        foreach (var move in moves)
        {
            // A zero move changes nothing and writes no movement row.
            if (move.Quantity == 0) continue;
            // Every moved product must be present in products, or the indexer throws.
            var product = products[move.ProductId];
            var balance = balances.FirstOrDefault(b => b.ProductId == move.ProductId && b.WarehouseId == move.WarehouseId);
            if (balance is null)
            {
                balance = new StockBalance { ProductId = move.ProductId, WarehouseId = move.WarehouseId };
                db.StockBalances.Add(balance);
                // The new balance joins the local list so later moves in the same batch find it
                // and it is counted in the sum.
                balances.Add(balance);
            }

            // Orta maya məhsulun bütün anbarlardakı qalığına görə hesablanır.
            decimal unitCost;
            if (move.Quantity > 0 && move.UpdatesAverage && move.UnitCost is { } cost)
            {
                // This sum is taken before the move is added to its balance, so it is the quantity
                // already on hand when the receipt arrives.
                var before = balances.Where(b => b.ProductId == move.ProductId).Sum(b => b.Quantity);
                product.AverageCost = Money.NewAverageCost(before, product.AverageCost, move.Quantity, cost);
                unitCost = cost;
            }
            else
            {
                // Outgoing moves, and moves without UpdatesAverage, leave the average unchanged.
                // They are recorded at the given cost or at the current average.
                unitCost = move.UnitCost ?? product.AverageCost;
            }

            balance.Quantity += move.Quantity;
            // The check runs after the increment, so only an outgoing move that ends below zero is
            // rejected. Incoming moves never trip it.
            if (!allowNegative && move.Quantity < 0 && balance.Quantity < 0)
                throw BusinessException.Conflict("insufficient_stock", "Anbarda kifayət qədər qalıq yoxdur",
                    new Dictionary<string, object> { ["productName"] = product.Name, ["productId"] = product.Id });

            db.StockMovements.Add(new StockMovement
            {
                DateUtc = dateUtc, ProductId = move.ProductId, WarehouseId = move.WarehouseId, Quantity = move.Quantity,
                UnitCost = unitCost, Source = source, DocumentId = documentId, DocumentNumber = documentNumber,
            });
        }
    }

    /// <summary>Sənədin bütün hərəkətlərini əks işarə ilə, eyni maya dəyərində yenidən tətbiq edir — qaytarma/ləğv üçün.
    /// Əks hərəkətlər <paramref name="dateUtc"/> tarixi ilə yazılır.</summary>
    public async Task ReverseAsync(Guid documentId, IReadOnlyDictionary<Guid, Product> products, DateTimeOffset dateUtc,
        bool allowNegative, CancellationToken ct)
    {
        var original = await db.StockMovements.AsNoTracking()
            .Where(m => m.DocumentId == documentId)
            .ToListAsync(ct);
        // Grouping by source and document number keeps each reversal under the same source and
        // number as the original movements.
        foreach (var group in original.GroupBy(m => (m.Source, m.DocumentNumber)))
        {
            // Reversals carry the original unit cost but not UpdatesAverage, so they never
            // recalculate the average cost.
            var reversal = group
                .Select(m => new StockMove(m.ProductId, m.WarehouseId, -m.Quantity, m.UnitCost))
                .ToList();
            await ApplyAsync(reversal, products, group.Key.Source, documentId, group.Key.DocumentNumber, dateUtc, allowNegative, ct);
        }
    }
}

/// <summary>Bir stok hərəkəti — məhsul, anbar və miqdar. Maya dəyəri verilməyəndə məhsulun orta mayası götürülür;
/// <c>UpdatesAverage</c> daxilolmada orta mayanı yeniləyir.</summary>
public sealed record StockMove(Guid ProductId, Guid WarehouseId, decimal Quantity, decimal? UnitCost = null, bool UpdatesAverage = false);
