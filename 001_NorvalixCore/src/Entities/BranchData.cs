/*
 * Flat head-office records of branch sales, shifts, stock documents, money rows and stock
 * snapshots. They hold names and totals as plain values rather than links to local entities. Each
 * one carries the MessageId of the sync message it came in and the time ReceivedAtUtc it was
 * stored. A snapshot is split in two: a BranchStockSnapshot header gives the number of Parts and
 * lists the ReceivedParts, while each BranchStockRow row carries the Part number it belongs to.
 */
namespace Norvalix.Core.Entities;

// Head-office copies of what branches send over sync. Each row is keyed by the sending branch
// plus the branch's own id, so two branches may reuse an id. Lines/Payments hold JSON.

public class BranchSale
{
    public string BranchId { get; set; } = "";
    public Guid Id { get; set; }
    public string Number { get; set; } = "";
    public SaleType Type { get; set; }
    public DateTimeOffset CreatedAtUtc { get; set; }
    public Guid ShiftId { get; set; }
    public string? TerminalCode { get; set; }
    public string? WarehouseName { get; set; }
    public string? CashierName { get; set; }
    public string? CustomerName { get; set; }
    public decimal Subtotal { get; set; }
    public decimal DiscountTotal { get; set; }
    /// <summary>
    /// The totals, including Profit, are stored as sent and are not computed from Lines here.
    /// </summary>
    public decimal Total { get; set; }
    public decimal VatTotal { get; set; }
    public decimal CostTotal { get; set; }
    public decimal Profit { get; set; }
    /// <summary>
    /// Cash, card and credit amounts are plain columns next to the Payments JSON, so they can be
    /// summed without parsing it.
    /// </summary>
    public decimal CashAmount { get; set; }
    public decimal CardAmount { get; set; }
    public decimal CreditAmount { get; set; }
    /// <summary>
    /// Set for a return: the id and number of the sale it returns, as the branch knows them.
    /// </summary>
    public Guid? OriginalSaleId { get; set; }
    public string? OriginalSaleNumber { get; set; }
    public string Payments { get; set; } = "";
    public string Lines { get; set; } = "";
    public Guid MessageId { get; set; }
    public DateTimeOffset ReceivedAtUtc { get; set; }
}

public class BranchShift
{
    public string BranchId { get; set; } = "";
    public Guid Id { get; set; }
    public int Number { get; set; }
    public string? TerminalCode { get; set; }
    public string? TerminalName { get; set; }
    public DateTimeOffset OpenedAtUtc { get; set; }
    public string? OpenedByName { get; set; }
    /// <summary>
    /// Unlike Shift.ClosedAtUtc this is not nullable, so this record only fits a shift that has a
    /// closing time.
    /// </summary>
    public DateTimeOffset ClosedAtUtc { get; set; }
    public string? ClosedByName { get; set; }
    public decimal OpeningCash { get; set; }
    /// <summary>
    /// ClosingCash and ExpectedCash stay null when the branch sent no value.
    /// </summary>
    public decimal? ClosingCash { get; set; }
    public decimal? ExpectedCash { get; set; }
    public int SalesCount { get; set; }
    public int ReturnsCount { get; set; }
    public decimal SalesTotal { get; set; }
    public decimal ReturnsTotal { get; set; }
    public decimal DiscountTotal { get; set; }
    public decimal CashTotal { get; set; }
    public decimal CardTotal { get; set; }
    public decimal CreditTotal { get; set; }
    public decimal NetTotal { get; set; }
    public Guid MessageId { get; set; }
    public DateTimeOffset ReceivedAtUtc { get; set; }
}

public class BranchDocument
{
    public string BranchId { get; set; } = "";
    public Guid Id { get; set; }
    public string Number { get; set; } = "";
    public StockDocumentType Type { get; set; }
    public DocumentStatus Status { get; set; }
    public DateOnly Date { get; set; }
    public string? WarehouseName { get; set; }
    public string? TargetWarehouseName { get; set; }
    public string? CounterpartyName { get; set; }
    public decimal Total { get; set; }
    public decimal PaidAmount { get; set; }
    public string? Note { get; set; }
    public string? CreatedByName { get; set; }
    public DateTimeOffset? PostedAtUtc { get; set; }
    public DateTimeOffset? CancelledAtUtc { get; set; }
    /// <summary>
    /// LineCount is stored apart from the Lines JSON, and LinesOmitted is a separate flag, so the
    /// count does not depend on the JSON.
    /// </summary>
    public int LineCount { get; set; }
    public string Lines { get; set; } = "";
    public bool LinesOmitted { get; set; }
    public Guid MessageId { get; set; }
    public DateTimeOffset ReceivedAtUtc { get; set; }
}

public class BranchMoney
{
    public string BranchId { get; set; } = "";
    public Guid Id { get; set; }
    public MoneyTransactionKind Kind { get; set; }
    public DateTimeOffset DateUtc { get; set; }
    public decimal Amount { get; set; }
    public string? AccountName { get; set; }
    public MoneyAccountType? AccountType { get; set; }
    public string? CategoryName { get; set; }
    public string? CounterpartyName { get; set; }
    public string? Note { get; set; }
    public string? DocumentNumber { get; set; }
    public string? CreatedByName { get; set; }
    /// <summary>
    /// Mirrors MoneyTransaction.TransferGroupId, which the two rows of a transfer between accounts
    /// share.
    /// </summary>
    public Guid? TransferGroupId { get; set; }
    /// <summary>
    /// A flag, so a money row can be marked as removed while its data stays.
    /// </summary>
    public bool Deleted { get; set; }
    public Guid MessageId { get; set; }
    public DateTimeOffset ReceivedAtUtc { get; set; }
}

/// <summary>Header of a branch stock snapshot that arrives in parts; Complete once all parts are in.</summary>
public class BranchStockSnapshot
{
    public string BranchId { get; set; } = "";
    public Guid SnapshotId { get; set; }
    public DateTimeOffset TakenAtUtc { get; set; }
    public int Parts { get; set; }
    /// <summary>
    /// Part numbers received so far; comparing them with Parts shows whether every part is in.
    /// </summary>
    public List<int> ReceivedParts { get; set; } = [];
    public bool Complete { get; set; }
    public DateTimeOffset ReceivedAtUtc { get; set; }
}

/// <summary>One product/warehouse line of a snapshot part.</summary>
public class BranchStockRow
{
    /// <summary>
    /// Each row has a long Id of its own, while BranchId, SnapshotId and Part tie it to its header
    /// and the part it came in.
    /// </summary>
    public long Id { get; set; }
    public string BranchId { get; set; } = "";
    public Guid SnapshotId { get; set; }
    public int Part { get; set; }
    public Guid ProductId { get; set; }
    /// <summary>
    /// ProductId is the branch's id; ProductGlobalId is the head-office catalog link, nullable like
    /// Product.GlobalId.
    /// </summary>
    public Guid? ProductGlobalId { get; set; }
    public string ProductName { get; set; } = "";
    public string? Sku { get; set; }
    public string? Barcode { get; set; }
    public Unit Unit { get; set; }
    public Guid WarehouseId { get; set; }
    public string WarehouseName { get; set; } = "";
    public decimal Quantity { get; set; }
    public decimal AverageCost { get; set; }
    public decimal SalePrice { get; set; }
}
