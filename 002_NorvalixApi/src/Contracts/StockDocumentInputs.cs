/*
 * Immutable input records for stock documents, each holding lines of product quantities, plus a
 * separate single-product adjustment; DataAnnotations attributes declare length, range and
 * required limits.
 */
using Norvalix.Core.Entities;
using System.ComponentModel.DataAnnotations;

namespace Norvalix.Api.Contracts
{
    /// <summary>
    /// UnitCost and NewSalePrice are nullable, and NewSalePrice defaults to null so positional
    /// construction may omit it.
    /// </summary>
    public sealed record StockDocumentLineInput(Guid ProductId, decimal Quantity, decimal? UnitCost, decimal? NewSalePrice = null);
    /// <summary>
    /// The Range bounds are inclusive, so a zero quantity is accepted.
    /// </summary>
    public sealed record StockAdjustmentInput(Guid ProductId, Guid WarehouseId, [Range(0, 100_000_000)] decimal Quantity, [StringLength(500)] string? Reason);

    /// <summary>
    /// Target warehouse, counterparty, payment account and branch are nullable; TargetBranchId
    /// defaults to null.
    /// </summary>
    public sealed record StockDocumentInput(
        StockDocumentType Type,
        DateOnly Date,
        Guid WarehouseId,
        Guid? TargetWarehouseId,
        Guid? CounterpartyId,
        [StringLength(1000)] string? Note,
        decimal PaidAmount,
        Guid? PaymentAccountId,
        [Required] IReadOnlyList<StockDocumentLineInput> Lines,
        [StringLength(32)] string? TargetBranchId = null);
}
