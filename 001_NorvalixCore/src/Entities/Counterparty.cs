/*
 * A counterparty of the kind given by Kind, and its ledger. Each DebtEntry adds a signed Amount to
 * one counterparty and points back to what caused it through Source and SourceId.
 */
namespace Norvalix.Core.Entities;

public class Counterparty
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public CounterpartyKind Kind { get; set; }
    public string? Phone { get; set; }
    public string? TaxId { get; set; }
    public string? Address { get; set; }
    public string? Note { get; set; }
    /// <summary>
    /// There is no initializer here, so a new Counterparty starts with IsActive false unless it is
    /// set, unlike Warehouse and MoneyAccount.
    /// </summary>
    public bool IsActive { get; set; }
    public DateTimeOffset CreatedAtUtc { get; set; }
}

/// <summary>One signed change of a counterparty's balance.</summary>
public class DebtEntry
{
    /// <summary>
    /// A long key; the balance is the sum of Amount over one counterparty's entries.
    /// </summary>
    public long Id { get; set; }
    public Guid CounterpartyId { get; set; }
    public decimal Amount { get; set; }
    public DebtSource Source { get; set; }
    /// <summary>The document, sale or money row that caused it.</summary>
    public Guid SourceId { get; set; }
    public DateTimeOffset DateUtc { get; set; }
    public string? DocumentNumber { get; set; }
    public string? Note { get; set; }
}
