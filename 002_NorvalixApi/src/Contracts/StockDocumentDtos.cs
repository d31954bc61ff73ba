/*
 * Immutable records that carry a stock document and its lines over the API, with the document
 * record holding warehouse, counterparty, payment and timestamp fields alongside its line list.
 */
using Norvalix.Core.Entities;

namespace Norvalix.Api.Contracts;

/// <summary>
/// The last two prices default to null, so callers that omit them still compile.
/// </summary>
public sealed record StockDocumentLineDto(
    Guid Id,
    Guid ProductId,
    string ProductName,
    Unit Unit,
    decimal Quantity,
    decimal? UnitCost,
    decimal? Amount,
    decimal? ExpectedQuantity,
    decimal? NewSalePrice = null,
    decimal? CurrentSalePrice = null);

/// <summary>
/// Total and LineCount are set independently of Lines, so whoever builds this record must keep them
/// consistent.
/// </summary>
public sealed record StockDocumentDto(
    Guid Id,
    string Number,
    StockDocumentType Type,
    DocumentStatus Status,
    DateOnly Date,
    Guid WarehouseId,
    string WarehouseName,
    Guid? TargetWarehouseId,
    string? TargetWarehouseName,
    Guid? CounterpartyId,
    string? CounterpartyName,
    decimal Total,
    int LineCount,
    string CreatedByName,
    string? Note,
    decimal PaidAmount,
    Guid? PaymentAccountId,
    DateTimeOffset CreatedAt,
    DateTimeOffset? PostedAt,
    IReadOnlyList<StockDocumentLineDto> Lines,
    string? PeerBranchId = null,
    string? PeerBranchName = null,
    Guid? TransferId = null,
    DateTimeOffset? CancelledAt = null);
