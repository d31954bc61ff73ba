using Norvalix.Core.Entities;

namespace Norvalix.Api.Branches;

/// <summary>
/// Filiallar arası transferin statusunu daşıyan sinxronizasiya mesajı.
/// </summary>
public sealed record SyncTransferStatusPayload(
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
    decimal Total,
    BranchTransferStatus Status,
    DateTimeOffset DecidedAtUtc,
    string? DecidedByName,
    string? Reason,
    string? DocumentNumber,
    string? WarehouseName,
    decimal? AcceptedTotal,
    bool HasDifference,
    IReadOnlyList<SyncTransferLine> Lines);
