namespace Norvalix.Api.Contracts;

/// <summary>
/// Vardiya kapatma ekranındaki toplam blokları.
/// </summary>
public sealed record ShiftSummary(
    int     SalesCount,
    int     ReturnsCount,
    decimal SalesTotal,
    decimal ReturnsTotal,
    decimal DiscountTotal,
    decimal CashTotal,
    decimal CardTotal,
    decimal CreditTotal,
    decimal NetTotal,
    decimal ExpectedCash);
