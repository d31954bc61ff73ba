using System.ComponentModel.DataAnnotations;

namespace Norvalix.Api.Branches;

/// <summary>
/// بيانات وردية واحدة للمزامنة.
/// </summary>
public sealed record SyncShiftPayload(
    int V, Guid Id, int Number, string TerminalCode, string TerminalName,
    DateTimeOffset OpenedAtUtc, string OpenedByName, DateTimeOffset ClosedAtUtc, string ClosedByName,
    decimal OpeningCash, decimal? ClosingCash, decimal? ExpectedCash,
    int SalesCount, int ReturnsCount, decimal SalesTotal, decimal ReturnsTotal,
    decimal DiscountTotal, decimal CashTotal, decimal CardTotal, decimal CreditTotal, decimal NetTotal);
