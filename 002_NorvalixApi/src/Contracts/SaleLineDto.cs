/*
 * Immutable record for one sale line: product, unit, quantity, pricing, discount, VAT and quantity
 * returned.
 */
namespace Norvalix.Api.Contracts;

public sealed record SaleLineDto(
    Guid Id,
    Guid ProductId,
    string Name,
    Norvalix.Core.Entities.Unit Unit,
    decimal Quantity,
    decimal UnitPrice,
    decimal Discount,
    decimal Total,
    decimal VatRate,
    decimal VatAmount,
    decimal ReturnedQuantity);
