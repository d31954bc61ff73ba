using Norvalix.Core.Entities;

namespace Norvalix.Api.Contracts;

/// <summary>One stock row as displayed in the central Stock Monitoring table.</summary>
public sealed record BranchStockRowDto(
    string BranchId,
    Guid ProductId,
    string ProductName,
    string? Sku,
    string? Barcode,
    Unit Unit,
    string WarehouseName,
    decimal Quantity,
    decimal AverageCost,
    decimal Value,
    decimal SalePrice,
    Guid? ProductGlobalId = null);

/// <summary>Snapshot metadata for a branch — when it was taken.</summary>
public sealed record BranchSnapshotInfo(
    string BranchId,
    DateTimeOffset? TakenAtUtc);

/// <summary>Paginated stock report spanning a single branch or multiple branches.</summary>
public sealed record BranchStockReport(
    IReadOnlyList<BranchStockRowDto> Rows,
    int Total,
    int Page,
    int PageSize,
    decimal TotalValue,
    IReadOnlyList<BranchSnapshotInfo> Snapshots,
    IReadOnlyList<BranchSyncInfoDto> Branches);

/// <summary>Document from a branch snapshot displayed in Stock Monitoring's movements tab.</summary>
public sealed record BranchDocumentRow(
    string BranchId,
    Guid Id,
    string Number,
    StockDocumentType Type,
    DocumentStatus Status,
    DateOnly Date,
    string WarehouseName,
    string? CounterpartyName,
    decimal Total,
    int LineCount,
    string? CreatedByName);
