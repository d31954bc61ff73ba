/*
 * Point-of-sale records. A Sale owns its Lines and Payments, refers to its shift and terminal, and
 * for a return can point at the sale it returns through OriginalSaleId. A Shift numbers the
 * cash-desk sessions of one terminal and keeps their opening and closing cash; a sale refers to
 * its shift only by ShiftId, with no navigation.
 */
namespace Norvalix.Core.Entities;

/// <summary>A receipt or a return. Id comes from the request, so a retried sale is not saved twice.</summary>
public class Sale
{
    public Guid Id { get; set; }
    public string Number { get; set; } = "";
    public SaleType Type { get; set; }
    public Guid TerminalId { get; set; }
    /// <summary>
    /// The null! only silences the nullable warning; the value is there only once the terminal is
    /// loaded or assigned.
    /// </summary>
    public PosTerminal Terminal { get; set; } = null!;
    public Guid ShiftId { get; set; }
    public Guid WarehouseId { get; set; }
    /// <summary>
    /// CashierName is kept beside the nullable CashierId, so a sale can show a name with no user
    /// id.
    /// </summary>
    public Guid? CashierId { get; set; }
    public string? CashierName { get; set; }
    public Guid? CustomerId { get; set; }
    public Counterparty? Customer { get; set; }
    public DateTimeOffset CreatedAtUtc { get; set; }
    public decimal Subtotal { get; set; }
    public decimal DiscountTotal { get; set; }
    public decimal Total { get; set; }
    public decimal VatTotal { get; set; }
    public decimal CostTotal { get; set; }
    public decimal? CashReceived { get; set; }
    public decimal? Change { get; set; }
    /// <summary>
    /// For a return, the sale it returns; null otherwise.
    /// </summary>
    public Guid? OriginalSaleId { get; set; }
    public Sale? OriginalSale { get; set; }
    public List<SaleLine> Lines { get; set; } = [];
    public List<SalePayment> Payments { get; set; } = [];
}

public class SaleLine
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid SaleId { get; set; }
    /// <summary>
    /// LineNo orders the lines within a sale, while Id is a fresh Guid for each line.
    /// </summary>
    public int LineNo { get; set; }
    public Guid ProductId { get; set; }
    public string Name { get; set; } = "";
    public Unit Unit { get; set; }
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal Discount { get; set; }
    public decimal Total { get; set; }
    public decimal VatRate { get; set; }
    public decimal VatAmount { get; set; }
    public decimal UnitCost { get; set; }
    /// <summary>
    /// ReturnedQuantity on a sold line and OriginalLineId on a return line link the two sides of a
    /// return.
    /// </summary>
    public decimal ReturnedQuantity { get; set; }
    public Guid? OriginalLineId { get; set; }
}

public class SalePayment
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid SaleId { get; set; }
    public PaymentMethod Method { get; set; }
    public decimal Amount { get; set; }
}

/// <summary>A cashier shift on one terminal; open while ClosedAtUtc is null.</summary>
public class Shift
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TerminalId { get; set; }
    public PosTerminal Terminal { get; set; } = null!;
    public int Number { get; set; }
    public DateTimeOffset OpenedAtUtc { get; set; }
    public Guid? OpenedById { get; set; }
    public string? OpenedByName { get; set; }
    public decimal OpeningCash { get; set; }
    public DateTimeOffset? ClosedAtUtc { get; set; }
    public Guid? ClosedById { get; set; }
    public string? ClosedByName { get; set; }
    public decimal? ClosingCash { get; set; }
    /// <summary>
    /// Nullable, like ClosedAtUtc, since an open shift has none of these yet.
    /// </summary>
    public decimal? ExpectedCash { get; set; }
}
