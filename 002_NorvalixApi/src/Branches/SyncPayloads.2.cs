using Norvalix.Core.Entities;

namespace Norvalix.Api.Branches;

/// <summary>A stock transfer from one branch to another, as sent to the receiving branch.</summary>
public sealed record SyncTransferPayload(
    int V,
    Guid TransferId,
    string Number,
    string FromBranchId,
    string FromBranchCode,
    string FromBranchName,
    string ToBranchId,
    string ToBranchCode,
    string ToBranchName,
    DateOnly Date,
    DateTimeOffset SentAtUtc,
    string? SentByName,
    string? WarehouseName,
    string? Note,
    decimal Total,
    IReadOnlyList<SyncTransferLine> Lines);

/// <summary>
/// One product line of a transfer. AcceptedQuantity defaults to null, so a line can be built before
/// the receiving branch has recorded an accepted amount; Quantity and UnitCost carry the sent
/// amount and its cost.
/// </summary>
public sealed record SyncTransferLine(
    int LineNo,
    Guid ProductGlobalId,
    string Name,
    string Sku,
    string? Barcode,
    Norvalix.Core.Entities.Unit Unit,
    decimal Quantity,
    decimal UnitCost,
    decimal? AcceptedQuantity = null);

/// <summary>One branch-specific price for a product.</summary>
public sealed record SyncPriceItem(
    Guid ProductGlobalId,
    string BranchId,
    decimal? Price,
    DateTimeOffset UpdatedAtUtc);
