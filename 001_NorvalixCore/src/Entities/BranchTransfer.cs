/*
 * One transfer between branches: the sender and receiver by id, code and name, the sent Total and
 * Lines, and the receiver's decision fields, which are nullable until they are filled.
 */
namespace Norvalix.Core.Entities;

/// <summary>
/// Goods sent from one branch to another. Id is the sender's outgoing document id; Lines holds
/// JSON.
/// </summary>
public class BranchTransfer
{
    public Guid Id { get; set; }
    public string Number { get; set; } = "";
    public string FromBranchId { get; set; } = "";
    public string FromBranchCode { get; set; } = "";
    public string? FromBranchName { get; set; }
    public string ToBranchId { get; set; } = "";
    public string ToBranchCode { get; set; } = "";
    public string? ToBranchName { get; set; }
    public DateOnly Date { get; set; }
    public DateTimeOffset SentAtUtc { get; set; }
    public string? SentByName { get; set; }
    public string? SourceWarehouseName { get; set; }
    public string? TargetWarehouseName { get; set; }
    public string? Note { get; set; }
    public BranchTransferStatus Status { get; set; }
    public decimal Total { get; set; }
    /// <summary>
    /// Nullable and kept apart from Total, so the sent and accepted sums are both stored;
    /// HasDifference is a separate flag.
    /// </summary>
    public decimal? AcceptedTotal { get; set; }
    public bool HasDifference { get; set; }
    public string Lines { get; set; } = "";
    public int LineCount { get; set; }
    /// <summary>
    /// Optional ids of stock documents; StockDocument.TransferId can point back to this record.
    /// </summary>
    public Guid? OutDocumentId { get; set; }
    public Guid? InDocumentId { get; set; }
    public DateTimeOffset? DecidedAtUtc { get; set; }
    public string? DecidedByName { get; set; }
    /// <summary>
    /// RejectReason, like DecidedAtUtc and DecidedByName, is nullable.
    /// </summary>
    public string? RejectReason { get; set; }
    public string? ReceiverDocumentNumber { get; set; }
    public DateTimeOffset? ReturnedAtUtc { get; set; }
    public DateTimeOffset ReceivedAtUtc { get; set; }
    public DateTimeOffset? UpdatedAtUtc { get; set; }
}
