/*
 * Flat immutable record of one money transaction, with account, category and counterparty given by
 * string names rather than ids.
 */
using Norvalix.Core.Entities;

namespace Norvalix.Api.Branches;

/// <summary>
/// Record equality compares all fourteen values.
/// </summary>
public sealed record SyncMoneyPayload(
    int V,
    Guid Id,
    MoneyTransactionKind Kind,
    DateTimeOffset DateUtc,
    decimal Amount,
    string? AccountName,
    MoneyAccountType? AccountType,
    string? CategoryName,
    string? CounterpartyName,
    string? Note,
    string? DocumentNumber,
    string? CreatedByName,
    Guid? TransferGroupId,
    bool Deleted
);
