using Norvalix.Core.Entities;

namespace Norvalix.Api.Contracts;

/// <summary>
/// Input for rejecting an IN_TRANSIT branch transfer — the reason is required
/// and capped at 500 characters.
/// </summary>
public sealed record BranchTransferRejectInput(
    [param: System.ComponentModel.DataAnnotations.Required]
    [param: System.ComponentModel.DataAnnotations.StringLength(500, MinimumLength = 1)]
    string Reason);

/// <summary>Status-bucket counts for the slimmed report header.</summary>
public sealed record BranchTransferCounts(
    int InTransit,
    int Accepted,
    int WithDifference,
    int Rejected);

/// <summary>
/// Descriptor + aggregated numbers for the slimmed branch transfers report.
/// </summary>
public sealed record BranchTransfersReport(
    DateOnly From,
    DateOnly To,
    IReadOnlyList<BranchTransferListItem> Rows,
    BranchTransferCounts Counts,
    decimal InTransitTotal,
    IReadOnlyList<BranchSyncInfoDto> Branches);

/// <summary>Stock gauge for one branch on the stock-per-branch page.</summary>
public sealed record BranchStockByBranch(
    string BranchId,
    decimal Quantity,
    decimal Value);

/// <summary>
/// One product row for the stock-per-branch page: one cell per branch
/// under <see cref="Branches"/>.
/// </summary>
public sealed record BranchStockProductRow(
    string Key,
    Guid? ProductGlobalId,
    string ProductName,
    string Sku,
    string Barcode,
    Unit Unit,
    decimal Quantity,
    decimal Value,
    IReadOnlyList<BranchStockByBranch> Branches);
