/*
 * Flattens one stock document into a list row, pairing each id with a display name and carrying a
 * precomputed total and line count.
 */
using Norvalix.Core.Entities;

namespace Norvalix.Api.Contracts;

/// <summary>
/// Target warehouse, counterparty and peer branch are nullable id/name pairs, so a row may have
/// none of them.
/// </summary>
public sealed record StockDocumentListItem(
    Guid           Id,
    string         Number,
    StockDocumentType Type,
    DocumentStatus Status,
    DateOnly       Date,
    Guid           WarehouseId,
    string         WarehouseName,
    Guid?          TargetWarehouseId,
    string?        TargetWarehouseName,
    Guid?          CounterpartyId,
    string?        CounterpartyName,
    decimal        Total,
    int            LineCount,
    string         CreatedByName,
    string?        PeerBranchId,
    string?        PeerBranchName);
