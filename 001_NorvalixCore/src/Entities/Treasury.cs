/*
 * Money accounts, expense categories and signed money transactions. A transaction belongs to one
 * account and may name a counterparty, an expense category and, through SourceId, the row that
 * caused it.
 */
namespace Norvalix.Core.Entities;

public class MoneyAccount
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public MoneyAccountType Type { get; set; }
    /// <summary>
    /// Defaults to true, as it does for ExpenseCategory, so new rows start active.
    /// </summary>
    public bool IsActive { get; set; } = true;
}

public class ExpenseCategory
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public bool IsActive { get; set; } = true;
}

/// <summary>Amount is signed: outflows are negative.</summary>
public class MoneyTransaction
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTimeOffset DateUtc { get; set; }
    public Guid AccountId { get; set; }
    public MoneyAccount Account { get; set; } = null!;
    public MoneyTransactionKind Kind { get; set; }
    public decimal Amount { get; set; }
    public string? DocumentNumber { get; set; }
    public Guid? SourceId { get; set; }
    public Guid? CounterpartyId { get; set; }
    public Counterparty? Counterparty { get; set; }
    public Guid? ExpenseCategoryId { get; set; }
    public ExpenseCategory? ExpenseCategory { get; set; }
    public string? Note { get; set; }
    /// <summary>
    /// A flag that sets hand-entered rows apart; CreatedById and CreatedByName record who added the
    /// row.
    /// </summary>
    public bool IsManual { get; set; }
    public Guid? CreatedById { get; set; }
    public string? CreatedByName { get; set; }
    /// <summary>Shared by the two rows of a transfer between accounts.</summary>
    public Guid? TransferGroupId { get; set; }
}
