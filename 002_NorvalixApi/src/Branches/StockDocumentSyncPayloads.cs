/*
 * Immutable positional records carry a stock document's header fields and its product lines, with
 * the lines nested in the document's Lines list.
 */
namespace Norvalix.Api.Branches;

/// <summary>
/// Record equality compares Lines by list reference, not by its contents.
/// </summary>
public sealed record SyncStockDocumentPayload(
    int V,
    Guid Id,
    string Number,
    Norvalix.Core.Entities.StockDocumentType DocType,
    Norvalix.Core.Entities.DocumentStatus Status,
    DateOnly Date,
    string? WarehouseName,
    string? TargetWarehouseName,
    string? CounterpartyName,
    decimal Total,
    decimal PaidAmount,
    string? Note,
    string? CreatedByName,
    DateTimeOffset? PostedAtUtc,
    DateTimeOffset? CancelledAtUtc,
    int LineCount,
    bool LinesOmitted,
    IReadOnlyList<SyncDocumentLine> Lines);

/// <summary>
/// ProductGlobalId defaults to null, so callers may leave it out as the last constructor argument.
/// </summary>
public sealed record SyncDocumentLine(
    int LineNo,
    Guid ProductId,
    string Name,
    string? Sku,
    string? Barcode,
    Norvalix.Core.Entities.Unit Unit,
    decimal Quantity,
    decimal? UnitCost,
    decimal? ExpectedQuantity,
    Guid? ProductGlobalId = null);
