using Norvalix.Core.Entities;

namespace Norvalix.Api.Contracts;

/// <summary>
/// Un movimiento de traslado en el listado enriquecido (con nombres de sucursal
/// resueltos, número legible y un resumen de si llegó todo bien o hubo
/// diferencia).
/// </summary>
public sealed record BranchTransferListItem(
    Guid Id,
    string Number,
    string Direction,
    string FromBranchId,
    string? FromBranchCode,
    string? FromBranchName,
    string ToBranchId,
    string? ToBranchCode,
    string? ToBranchName,
    DateOnly Date,
    DateTimeOffset SentAtUtc,
    string? SentByName,
    BranchTransferStatus Status,
    bool HasDifference,
    decimal Total,
    decimal? AcceptedTotal,
    int LineCount,
    DateTimeOffset? DecidedAtUtc,
    string? DecidedByName,
    string? RejectReason,
    bool Returned);
