using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Norvalix.Api.Contracts;

/// <summary>
/// One closed shift per row.
/// </summary>
/// <param name="BranchId">Which branch ran the shift.</param>
/// <param name="ShiftId">The shift's own GUID.</param>
/// <param name="Number">The shift's sequential number on the client terminal.</param>
/// <param name="TerminalCode">Short terminal code on the client.</param>
/// <param name="TerminalName">Full terminal name.</param>
/// <param name="OpenedAtUtc">When the cashier opened the shift.</param>
/// <param name="ClosedAtUtc">When the shift was closed.</param>
/// <param name="ClosedByName">Cashier name at closing.</param>
/// <param name="SalesCount">How many sale receipts the shift produced.</param>
/// <param name="ReturnsCount">How many return transactions the shift produced.</param>
/// <param name="SalesTotal">Sum of sale receipt totals.</param>
/// <param name="ReturnsTotal">Sum of return receipt totals.</param>
/// <param name="DiscountTotal">Sum of the discounts on the receipts.</param>
/// <param name="CashTotal">Cash total of the shift.</param>
/// <param name="CardTotal">Card total of the shift.</param>
/// <param name="CreditTotal">Total sold on credit.</param>
/// <param name="NetTotal">Net total of the shift.</param>
/// <param name="ExpectedCash">What should be in the drawer.</param>
/// <param name="ClosingCash">What the cashier counted at close, if recorded.</param>
/// <param name="CashDifference">Difference between the counted and expected drawer, if known.</param>
public sealed record BranchShiftRow(
    string BranchId,
    Guid ShiftId,
    int Number,
    string TerminalCode,
    string TerminalName,
    DateTimeOffset OpenedAtUtc,
    DateTimeOffset ClosedAtUtc,
    string ClosedByName,
    int SalesCount,
    int ReturnsCount,
    decimal SalesTotal,
    decimal ReturnsTotal,
    decimal DiscountTotal,
    decimal CashTotal,
    decimal CardTotal,
    decimal CreditTotal,
    decimal NetTotal,
    decimal? ExpectedCash,
    decimal? ClosingCash,
    decimal? CashDifference);

/// <summary>
/// Closed-shift listing for a date range, together with the branches it covers.
/// </summary>
public sealed record BranchShiftsReport(
    DateOnly From,
    DateOnly To,
    IReadOnlyList<BranchShiftRow> Rows,
    IReadOnlyList<BranchSyncInfoDto> Branches);
