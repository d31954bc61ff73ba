/*
 * Immutable record shapes for report responses: a stock report of rows with value totals, a debts
 * report of counterparty balances with receivable and payable totals, and a dashboard summary.
 */
using Norvalix.Core.Entities;

namespace Norvalix.Api.Contracts;

public sealed record StockReportTotals(decimal Value, decimal SaleValue, int BelowMinCount);
public sealed record StockReport(Guid? WarehouseId, IReadOnlyList<StockRow> Rows, StockReportTotals Totals);

public sealed record DebtRow(Guid CounterpartyId, string Name, CounterpartyKind Kind, string? Phone, decimal Balance);
public sealed record DebtTotals(decimal Receivable, decimal Payable);
public sealed record DebtsReport(IReadOnlyList<DebtRow> Rows, DebtTotals Totals);

public sealed record DayTotal(DateOnly Date, decimal Total);
/// <summary>
/// TodayProfit is nullable, unlike the other dashboard amounts.
/// </summary>
public sealed record DashboardDto(decimal TodaySales, int TodayReceipts, decimal AverageReceipt,
    decimal? TodayProfit, int LowStockCount, int OpenShifts, IReadOnlyList<DayTotal> Last7Days);
