/*
 * Records money movements and debt entries as rows on the shared database context. It derives
 * balances by summing those rows on each query and never stores running totals. The two Add
 * methods only stage entities on the context and never save. Rows become visible to the balance
 * queries only after the caller saves its unit of work.
 */
using Microsoft.EntityFrameworkCore;
using Norvalix.Api.Data;
using Norvalix.Core.Entities;

namespace Norvalix.Api.Business;

/// <summary>
/// Vahid mühasibat ledgeri. Bütün puldan/borcdan keçən fakt bura yazılır;
/// balanslar (hesab və kontragent) hər dəfə yenidən hesablanır.
/// </summary>
public sealed class Ledger(NorvalixDbContext db)
{
    /// <summary>
    /// The context belongs to the caller. This class adds entities to it but leaves committing to
    /// whoever owns the transaction.
    /// </summary>
    private readonly NorvalixDbContext _db = db;

    /// <summary>Pul hərəkətini qeyd edir.</summary>
    public MoneyTransaction AddMoney(
        Guid accountId, decimal amount, MoneyTransactionKind kind, DateTimeOffset dateUtc, Actor actor,
        string? documentNumber = null, Guid? sourceId = null, Guid? counterpartyId = null,
        string? note = null, bool isManual = false)
    {
        // The creator's id and name are written onto the row from the actor.
        MoneyTransaction transaction = new MoneyTransaction
        {
            DateUtc = dateUtc,
            AccountId = accountId,
            Kind = kind,
            Amount = amount,
            DocumentNumber = documentNumber,
            SourceId = sourceId,
            CounterpartyId = counterpartyId,
            Note = note,
            IsManual = isManual,
            CreatedById = actor.Id,
            CreatedByName = actor.Name
        };
        // The row is only staged here. It is returned so the caller can keep working with it
        // before saving.
        _db.MoneyTransactions.Add(transaction);
        return transaction;
    }

    /// <summary>Borc qeydiyyatı; sıfır məbləğ yazılmır.</summary>
    public void AddDebt(
        Guid counterpartyId, decimal amount, DebtSource source, Guid sourceId,
        DateTimeOffset dateUtc, string? documentNumber, string? note = null)
    {
        // Only an exact zero is skipped. Negative amounts are written as given, so the caller
        // decides the sign.
        if (amount == 0m) return;
        _db.DebtEntries.Add(new DebtEntry
        {
            CounterpartyId = counterpartyId,
            Amount = amount,
            Source = source,
            SourceId = sourceId,
            DateUtc = dateUtc,
            DocumentNumber = documentNumber,
            Note = note,
        });
    }

    /// <summary>Bütün kontragentlərin borc balansları (party id → balans).</summary>
    public async Task<Dictionary<Guid, decimal>> CounterpartyBalancesAsync(CancellationToken ct)
    {
        // Parties with no debt entries are absent from the dictionary, so a lookup should treat a
        // missing key as zero.
        return await _db.DebtEntries
            .GroupBy(d => d.CounterpartyId)
            .Select(g => new { g.Key, Sum = g.Sum(d => d.Amount) })
            .ToDictionaryAsync(x => x.Key, x => x.Sum, ct);
    }

    public async Task<decimal> CounterpartyBalanceAsync(Guid counterpartyId, CancellationToken ct)
    {
        // This sums a single party's entries. With no entries, the result is 0.
        return await _db.DebtEntries.Where(d => d.CounterpartyId == counterpartyId).SumAsync(d => d.Amount, ct);
    }

    /// <summary>Bütün hesabların balansları (account id → balans), pul ledgerindən.</summary>
    public async Task<Dictionary<Guid, decimal>> AccountBalancesAsync(CancellationToken ct)
    {
        // Each account's balance is the signed sum of its transactions. For example, +100 and -30
        // give 70. Accounts without transactions are missing from the result.
        return await _db.MoneyTransactions
            .GroupBy(t => t.AccountId)
            .Select(g => new { g.Key, Sum = g.Sum(t => t.Amount) })
            .ToDictionaryAsync(x => x.Key, x => x.Sum, ct);
    }
}
