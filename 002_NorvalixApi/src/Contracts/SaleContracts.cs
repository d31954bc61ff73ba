using Norvalix.Core.Entities;

namespace Norvalix.Api.Contracts;

/// <summary>Una forma de pago de la venta. Suman la venta completa.</summary>
public sealed record PaymentRequest(PaymentMethod Method, decimal Amount);

/// <summary>Cobro de una venta a crédito pendiente (registrar el pago de la deuda): método y monto pagado ahora.</summary>
public sealed record PayCreditRequest(PaymentMethod Method, decimal Amount);

/// <summary>
/// Una línea del canje de puntos: producto del catálogo (catálogo de premios) cuya venta crece el balance al pago total
/// con el descuento Canje puntos. El backend arma la venta con el descuento dado por las reglas de precio del programa.
/// </summary>
public sealed record LoyaltyLineRequest(Guid ProductVariantId, decimal Quantity);

/// <summary>
/// Crear una venta. El punto de venta la inserta cifrada; el backend descuenta el stock, imputa las
/// líneas al turno abierto y recalcula totales y vuelto. No devuelve confirmación.
/// Devolución: lleva AMBAS (OriginalSaleId + OriginalSaleNumber) — el backend exige el id; el número es la traza legible.
/// CorrelationId: id de negocio fuera de línea (colas): el backend inserta o reencuela las ventas con el mismo,
/// sin duplicados — un reintento de la cola nunca inserta dos veces.
/// </summary>
public sealed record CreateSaleRequest(
    SaleType Type,
    Guid TerminalId,
    IReadOnlyList<SaleLineRequest> Lines,
    IReadOnlyList<PaymentRequest> Payments,
    Guid? CustomerId = null,
    decimal? CashReceived = null,
    Guid? OriginalSaleId = null,
    string? OriginalSaleNumber = null,
    IReadOnlyList<LoyaltyLineRequest>? LoyaltyLines = null,
    string? CorrelationId = null);

/// <summary>
/// Una venta completa con sus líneas y pagos.
/// </summary>
public sealed record SaleDto(
    Guid Id,
    string Number,
    SaleType Type,
    Guid TerminalId,
    string TerminalCode,
    Guid ShiftId,
    string CashierName,
    Guid? CustomerId,
    string? CustomerName,
    DateTimeOffset CreatedAt,
    decimal Subtotal,
    decimal DiscountTotal,
    decimal Total,
    decimal VatTotal,
    decimal? CashReceived,
    decimal? Change,
    Guid? OriginalSaleId,
    string? OriginalSaleNumber,
    IReadOnlyList<SaleLineDto> Lines,
    IReadOnlyList<PaymentDto> Payments);

/// <summary>
/// Fila del historial de ventas: cabecera con los medios de cobro pero sin líneas.
/// </summary>
public sealed record SaleListItem(
    Guid Id,
    string Number,
    SaleType Type,
    DateTimeOffset CreatedAt,
    string CashierName,
    string TerminalCode,
    string? CustomerName,
    decimal Total,
    IReadOnlyList<PaymentMethod> PaymentMethods);

/// <summary>
/// Devolver una línea: las unidades que el cliente devuelve.
/// </summary>
public sealed record ReturnLineRequest(Guid SaleLineId, decimal Quantity);
