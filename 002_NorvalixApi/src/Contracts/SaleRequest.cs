/*
 * Sale request record whose annotations mark lines and payments as required with a minimum length
 * of one; customer and cash received may be null.
 */
using System.ComponentModel.DataAnnotations;

namespace Norvalix.Api.Contracts;

public sealed record SaleRequest(
    Guid Id,
    Guid TerminalId,
    Guid ShiftId,
    Guid? CustomerId,
    [Required, MinLength(1)] IReadOnlyList<SaleLineRequest> Lines,
    decimal Discount,
    [Required, MinLength(1)] IReadOnlyList<PaymentDto> Payments,
    decimal? CashReceived);
