/*
 * Immutable positional record holding one numbered branch-transfer line's product, quantity, unit
 * cost and optional accepted quantity.
 */
using Norvalix.Core.Entities;

namespace Norvalix.Api.Branches;

public sealed record BranchTransferLineData(
    int LineNo,
    Guid ProductGlobalId,
    string Name,
    string? Sku,
    string? Barcode,
    Unit Unit,
    decimal Quantity,
    decimal UnitCost,
    decimal? AcceptedQuantity);
