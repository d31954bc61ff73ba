/*
 * One part of a stock snapshot whose item list may be split across several payloads sharing a
 * SnapshotId.
 */
using Norvalix.Core.Entities;

namespace Norvalix.Api.Branches;

public sealed record SyncStockSnapshotPayload(
    int V,
    Guid SnapshotId,
    DateTimeOffset TakenAtUtc,
    int Part,
    int Parts,
    IReadOnlyList<SyncStockItem> Items
);

/// <summary>
/// ProductGlobalId is optional and defaults to null when omitted.
/// </summary>
public sealed record SyncStockItem(
    Guid ProductId,
    string? Name,
    string? Sku,
    string? Barcode,
    Unit Unit,
    Guid WarehouseId,
    string? WarehouseName,
    decimal Quantity,
    decimal AverageCost,
    decimal SalePrice,
    Guid? ProductGlobalId = null
);
