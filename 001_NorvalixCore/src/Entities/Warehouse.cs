/*
 * Warehouses and the POS terminals tied to them; each terminal has one warehouse and one cash
 * MoneyAccount.
 */
namespace Norvalix.Core.Entities;

public class Warehouse
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string? Address { get; set; }
    public bool IsActive { get; set; } = true;
}

public class PosTerminal
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>Upper-cased and unique.</summary>
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public Guid WarehouseId { get; set; }
    public Warehouse Warehouse { get; set; } = null!;
    /// <summary>
    /// A non-nullable Guid, so every terminal refers to a cash account.
    /// </summary>
    public Guid CashAccountId { get; set; }
    public MoneyAccount CashAccount { get; set; } = null!;
    public bool IsActive { get; set; } = true;
}
