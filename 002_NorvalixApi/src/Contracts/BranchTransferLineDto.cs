using Norvalix.Core.Entities;

namespace Norvalix.Api.Contracts;

/// <summary>Single item inside a branch-to-branch transfer payload.</summary>
public sealed record BranchTransferLineDto(
    int LineNo,
    Guid ProductGlobalId,
    Guid? ProductId,
    string Name,
    string? Sku,
    string? Barcode,
    Unit Unit,
    decimal Quantity,
    decimal UnitCost,
    decimal Amount,
    decimal? AcceptedQuantity);
