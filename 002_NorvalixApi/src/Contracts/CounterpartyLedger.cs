namespace Norvalix.Api.Contracts;

/// <summary>
/// Bir döneme ait cari hesap ekstresinin tam resmi.
/// </summary>
public sealed record CounterpartyLedger(
    CounterpartyDto                Counterparty,
    System.DateOnly                       From,
    System.DateOnly                       To,
    decimal                               OpeningBalance,
    decimal                               ClosingBalance,
    System.Collections.Generic.IReadOnlyList<LedgerEntryDto> Entries);
