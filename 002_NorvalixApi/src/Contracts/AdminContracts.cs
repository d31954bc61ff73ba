/*
 * Immutable records that carry a branch sales report for a date range: sales figures per branch, a
 * totals row, daily figures per branch, payment amounts by method and branch sync details.
 */
namespace Norvalix.Api.Contracts;

public sealed record BranchSalesRow(
    string BranchId, int SalesCount, decimal SalesTotal, int ReturnsCount,
    decimal ReturnsTotal, decimal DiscountTotal, decimal NetTotal, decimal AverageReceipt,
    decimal CostTotal, decimal Profit, decimal Expenses);

public sealed record BranchDayRow(DateOnly Date, string BranchId, int SalesCount,
    decimal NetTotal, decimal Profit);

public sealed record BranchPaymentRow(string BranchId, Norvalix.Core.Entities.PaymentMethod Method,
    decimal Amount);

/// <summary>
/// Totals reuses the per-branch row shape, so it has the same fields as each entry in Rows.
/// </summary>
public sealed record BranchSalesReport(
    DateOnly From, DateOnly To,
    IReadOnlyList<BranchSalesRow> Rows,
    BranchSalesRow Totals,
    IReadOnlyList<BranchDayRow> Days,
    IReadOnlyList<BranchPaymentRow> Payments,
    IReadOnlyList<BranchSyncInfoDto> Branches
);
