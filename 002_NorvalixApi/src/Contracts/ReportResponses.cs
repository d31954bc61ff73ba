/*
 * Immutable response records for two reports over a From–To date range: sales rows grouped by a
 * chosen key, and per-product rows, with each report carrying its own totals.
 */
using Norvalix.Core.Entities;

namespace Norvalix.Api.Contracts;

public sealed record SalesReportRow(
    string Key,
    string Label,
    int SalesCount,
    int ReturnsCount,
    decimal SalesTotal,
    decimal ReturnsTotal,
    decimal DiscountTotal,
    decimal NetTotal);

public sealed record SalesReport(
    DateOnly From,
    DateOnly To,
    SalesGroupBy GroupBy,
    IReadOnlyList<SalesReportRow> Rows,
    SalesReportTotals Totals);

public sealed record ProductSalesRow(
    Guid ProductId,
    string Name,
    Unit Unit,
    decimal Quantity,
    decimal Revenue,
    decimal Cost,
    decimal Profit);

/// <summary>
/// Holds only money columns, with no quantity total, because each row's Quantity is measured in
/// that row's own Unit.
/// </summary>
public sealed record ProductSalesTotals(
    decimal Revenue,
    decimal Cost,
    decimal Profit);

public sealed record ProductSalesReport(
    DateOnly From,
    DateOnly To,
    IReadOnlyList<ProductSalesRow> Rows,
    ProductSalesTotals Totals);
