using Norvalix.Core.Entities;

namespace Norvalix.Api.Branches;

/// <summary>One line of a sale coming from a branch.</summary>
public sealed record SyncSaleLine(
    int LineNo, Guid ProductId, string? Name, string? Sku, string? Barcode, Unit Unit,
    decimal Quantity, decimal UnitPrice, decimal Discount, decimal Total, decimal VatRate, decimal VatAmount, decimal UnitCost,
    Guid? ProductGlobalId = null);

/// <summary>One payment leg of a sale.</summary>
public sealed record SyncPayment(PaymentMethod Method, decimal Amount);
