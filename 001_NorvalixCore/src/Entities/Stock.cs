/*
 * Stock documents with their lines, the signed StockMovement rows, and a StockBalance per product
 * and warehouse. A document names one warehouse and, optionally, a target warehouse and a
 * counterparty. Its lines give a quantity and, optionally, a cost, an expected count and a new
 * sale price. Movements point back to their document through DocumentId and DocumentNumber.
 */
namespace Norvalix.Core.Entities;

public class StockDocument
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Number { get; set; } = "";
    public StockDocumentType Type { get; set; }
    public DocumentStatus Status { get; set; }
    public DateOnly Date { get; set; }
    public Guid WarehouseId { get; set; }
    public Warehouse Warehouse { get; set; } = null!;
    /// <summary>
    /// Null unless the document names a second warehouse.
    /// </summary>
    public Guid? TargetWarehouseId { get; set; }
    public Warehouse? TargetWarehouse { get; set; }
    public Guid? CounterpartyId { get; set; }
    public Counterparty? Counterparty { get; set; }
    public decimal Total { get; set; }
    /// <summary>
    /// PaidAmount and PaymentAccountId record a payment made with the document; the account has no
    /// navigation here.
    /// </summary>
    public decimal PaidAmount { get; set; }
    public Guid? PaymentAccountId { get; set; }
    public string? Note { get; set; }
    public DateTimeOffset CreatedAtUtc { get; set; }
    public Guid? CreatedById { get; set; }
    public string? CreatedByName { get; set; }
    public DateTimeOffset? PostedAtUtc { get; set; }
    public DateTimeOffset? CancelledAtUtc { get; set; }
    /// <summary>The other branch of a branch transfer.</summary>
    public string? PeerBranchId { get; set; }
    public string? PeerBranchName { get; set; }
    /// <summary>
    /// Links to a BranchTransfer, whose OutDocumentId and InDocumentId can point back.
    /// </summary>
    public Guid? TransferId { get; set; }
    public List<StockDocumentLine> Lines { get; set; } = [];
}

public class StockDocumentLine
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid DocumentId { get; set; }
    public int LineNo { get; set; }
    public Guid ProductId { get; set; }
    public Product Product { get; set; } = null!;
    public decimal Quantity { get; set; }
    /// <summary>
    /// Null when the line carries no cost.
    /// </summary>
    public decimal? UnitCost { get; set; }
    /// <summary>The book quantity an inventory count was compared with.</summary>
    public decimal? ExpectedQuantity { get; set; }
    /// <summary>
    /// Null when the line sets no new sale price.
    /// </summary>
    public decimal? NewSalePrice { get; set; }
}

/// <summary>One signed change of stock, traced to its document.</summary>
public class StockMovement
{
    /// <summary>
    /// A long key, unlike the Guid ids of documents.
    /// </summary>
    public long Id { get; set; }
    public DateTimeOffset DateUtc { get; set; }
    public Guid ProductId { get; set; }
    public Guid WarehouseId { get; set; }
    public decimal Quantity { get; set; }
    /// <summary>
    /// Not nullable here, although StockDocumentLine.UnitCost is.
    /// </summary>
    public decimal UnitCost { get; set; }
    public MovementSource Source { get; set; }
    public Guid DocumentId { get; set; }
    public string DocumentNumber { get; set; } = "";
}

/// <summary>Stock on hand of one product in one warehouse; may go negative.</summary>
public class StockBalance
{
    /// <summary>
    /// One row per product and warehouse pair.
    /// </summary>
    public Guid ProductId { get; set; }
    public Guid WarehouseId { get; set; }
    public decimal Quantity { get; set; }
}
