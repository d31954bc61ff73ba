using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Norvalix.Api.Data;
using Norvalix.Licensing.Online;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Norvalix.Api.Branches;

/// <summary>
/// Builds a current stock snapshot (stockSnapshot sync entity) and turns it into
/// size-split outbox items for the next push. Used real-time (after mutations) and
/// by the periodic safety-net job.
/// </summary>
public sealed class StockSnapshotService
{
    private readonly IServiceScopeFactory _scopes;
    private readonly TimeProvider _time;

    public StockSnapshotService(IServiceScopeFactory scopes, TimeProvider time)
    {
        _scopes = scopes;
        _time = time;
    }

    /// <summary>
    /// Returns (itemsEnqueued, snapshotHash). When skipIfHash matches the current snapshot,
    /// nothing is enqueued (periodic job anti-spam). Creates its own scope so it is safe
    /// to run fire-and-forget after a mutation.
    /// </summary>
    public async Task<(int, string)> CreateAsync(SyncActive active, string? skipIfHash, CancellationToken ct)
    {
        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<NorvalixDbContext>();

        // Ordered by warehouse name then product id, and each product's barcode is the lowest
        // code, so the same stock always serializes to the same bytes and the hash below stays
        // stable across runs.
        var raw = await db.StockBalances.AsNoTracking()
            .Join(db.Products.AsNoTracking(), b => b.ProductId, p => p.Id, (b, p) => new { b, p })
            .Join(db.Warehouses.AsNoTracking(), x => x.b.WarehouseId, w => w.Id, (x, w) => new
            {
                x.p.Id, x.p.Name, x.p.Sku,
                Barcode = x.p.Barcodes.OrderBy(c => c.Code).Select(c => c.Code).FirstOrDefault(),
                x.p.Unit, x.p.AverageCost, x.p.SalePrice, x.p.GlobalId,
                WarehouseId = w.Id, WarehouseName = w.Name, x.b.Quantity
            })
            .OrderBy(x => x.WarehouseName).ThenBy(x => x.Id)
            .ToListAsync(ct);

        var items = raw
            .Select(r => new SyncStockItem(r.Id, r.Name, r.Sku, r.Barcode, r.Unit,
                r.WarehouseId, r.WarehouseName, r.Quantity, r.AverageCost, r.SalePrice, r.GlobalId))
            .ToList();

        var snapshotHash = Convert.ToHexString(SHA256.HashData(SyncPayloads.Serialize(items)));
        // A null skipIfHash never equals a hex string, so passing null always enqueues.
        if (snapshotHash == skipIfHash)
            return (0, snapshotHash);

        // Split always returns at least one chunk, so an empty stock still enqueues one part with
        // no items and headquarters sees an empty snapshot.
        var chunks = Split(items);
        var snapshotId = Guid.NewGuid();
        var now = _time.GetUtcNow();
        for (var i = 0; i < chunks.Count; i++)
        {
            // All parts share snapshotId and carry index i of chunks.Count so the receiver can
            // reassemble them.
            var part = new SyncStockSnapshotPayload(
                SyncPayloads.Version, snapshotId, now, i, chunks.Count, chunks[i]);
            db.SyncOutbox.Add(SyncOutbox.Create(active, SyncRecipients.HeadOffice, "stockSnapshot",
                SyncPayloads.Serialize(part), correlationId: snapshotId, createdAt: now));
        }

        await db.SaveChangesAsync(ct);
        return (chunks.Count, snapshotHash);
    }

    /// <summary>Split items into ≤ maxBytes chunks (conservative per-item estimate).</summary>
    public static List<List<SyncStockItem>> Split(IReadOnlyList<SyncStockItem> items, int maxBytes = SyncPayloads.MaxSnapshotPartBytes)
    {
        var chunks = new List<List<SyncStockItem>>();
        var current = new List<SyncStockItem>();
        // 256 bytes is reserved for the part envelope (ids, timestamp, counts); each item adds its
        // serialized length plus 1 for a separator.
        var size = 256;
        foreach (var item in items)
        {
            var itemSize = SyncPayloads.Serialize(item).Length + 1;
            // A single item larger than maxBytes still goes into its own chunk rather than being
            // dropped, so that chunk can exceed the limit.
            if (current.Count > 0 && size + itemSize > maxBytes)
            {
                chunks.Add(current);
                current = [];
                size = 256;
            }
            current.Add(item);
            size += itemSize;
        }
        chunks.Add(current);
        return chunks;
    }
}
