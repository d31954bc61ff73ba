/*
 * Records that carry a sale's payments (method and amount) and product lines (product, quantity
 * and discount).
 */
using Norvalix.Core.Entities;

namespace Norvalix.Api.Contracts;

public sealed record PaymentDto(PaymentMethod Method, decimal Amount);

public sealed record SaleLineRequest(Guid ProductId, decimal Quantity, decimal Discount);
