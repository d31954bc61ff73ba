using Norvalix.Core.Entities;

namespace Norvalix.Api.Contracts;

/// <summary>
/// Profit (P&amp;L) statement for a period.
/// </summary>
public sealed record ProfitReport(
    DateOnly From,
    DateOnly To,
    decimal Revenue,
    decimal Returns,
    decimal NetRevenue,
    decimal CostOfGoods,
    decimal GrossProfit,
    decimal Expenses,
    decimal OtherIncome,
    decimal NetProfit,
    decimal VatCollected,
    IReadOnlyList<ExpenseByCategory> ExpensesByCategory);

/// <summary>
/// Per-account opening / inflow / outflow / closing totals over a period.
/// </summary>
public sealed record CashflowRow(
    Guid AccountId,
    string AccountName,
    MoneyAccountType Type,
    decimal Opening,
    decimal Inflow,
    decimal Outflow,
    decimal Closing);

/// <summary>
/// Report over a From–To date range with one row per money account. Each row carries its own
/// opening and closing amounts for that period, so the rows are not totals to be chained across
/// accounts.
/// </summary>
public sealed record CashflowReport(
    DateOnly From,
    DateOnly To,
    IReadOnlyList<CashflowRow> Rows);

/// <summary>
/// Sales vs returns breakdown for a period.
/// </summary>
public sealed record SalesReportTotals(
    int SalesCount,
    int ReturnsCount,
    decimal SalesTotal,
    decimal ReturnsTotal,
    decimal DiscountTotal,
    decimal NetTotal);
