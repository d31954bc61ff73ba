namespace Norvalix.Api.Telegram;

/// <summary>
/// Base type for a data-change notification. Every derived event carries the acting user,
/// the UTC instant the change was committed, and the channel that identifies its kind
/// (<see cref="Notification"/>, e.g. <c>products</c>).
/// </summary>
public abstract record TelegramEvent(string Notification, DateTimeOffset AtUtc, string? Actor);

/// <summary>A cash shift was opened.</summary>
/// <param name="ShiftId">The opened shift's identifier.</param>
/// <param name="AtUtc">When the shift was opened (UTC).</param>
/// <param name="Actor">Username of the user who opened it.</param>
public sealed record ShiftOpenedEvent(Guid ShiftId, DateTimeOffset AtUtc, string? Actor)
    : TelegramEvent("shiftOpened", AtUtc, Actor);

/// <summary>A cash shift was closed.</summary>
/// <param name="ShiftId">The closed shift's identifier.</param>
/// <param name="AtUtc">When the shift was closed (UTC).</param>
/// <param name="Actor">Username of the user who closed it.</param>
public sealed record ShiftClosedEvent(Guid ShiftId, DateTimeOffset AtUtc, string? Actor)
    : TelegramEvent("shiftClosed", AtUtc, Actor);

/// <summary>A stock document was created or cancelled.</summary>
/// <param name="DocumentId">The document's identifier.</param>
/// <param name="Cancelled">True when the document was cancelled rather than created.</param>
/// <param name="AtUtc">When the document was committed (UTC).</param>
/// <param name="Actor">Username of the user who created or cancelled it.</param>
public sealed record StockDocumentEvent(Guid DocumentId, bool Cancelled, DateTimeOffset AtUtc, string? Actor)
    : TelegramEvent("stockDocuments", AtUtc, Actor);

/// <summary>A product was removed from the catalog.</summary>
/// <param name="ProductId">Primary key of the removed product.</param>
/// <param name="Name">Product name.</param>
/// <param name="Sku">Barcode/SKU.</param>
/// <param name="SalePrice">Sale price at the instant of the deletion.</param>
/// <param name="Deleted">Whether the product was deleted.</param>
/// <param name="AtUtc">When the deletion was committed (UTC).</param>
/// <param name="Actor">Username of the user who removed the product.</param>
public sealed record ProductRemovedEvent(
    Guid ProductId,
    string Name,
    string? Sku,
    decimal SalePrice,
    bool Deleted,
    DateTimeOffset AtUtc,
    string? Actor) : TelegramEvent("products", AtUtc, Actor);

/// <summary>A product's sale price changed.</summary>
/// <param name="ProductId">Primary key of the updated product.</param>
/// <param name="Name">Product name as stored at the change instant.</param>
/// <param name="OldPrice">Sale price before the change.</param>
/// <param name="NewPrice">Sale price after the change.</param>
/// <param name="AtUtc">When the change was committed (UTC).</param>
/// <param name="Actor">Username of the user who triggered the change.</param>
public sealed record PriceChangedEvent(
    Guid ProductId,
    string Name,
    decimal OldPrice,
    decimal NewPrice,
    DateTimeOffset AtUtc,
    string? Actor) : TelegramEvent("products", AtUtc, Actor);

/// <summary>A sale was registered as a return of merchandise.</summary>
/// <param name="SaleId">The return sale's identifier.</param>
/// <param name="AtUtc">When the return sale was committed (UTC).</param>
/// <param name="Actor">Username of the user who registered it.</param>
public sealed record SaleReturnEvent(Guid SaleId, DateTimeOffset AtUtc, string? Actor)
    : TelegramEvent("returns", AtUtc, Actor);
