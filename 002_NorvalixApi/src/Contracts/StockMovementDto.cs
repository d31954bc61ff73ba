/*
 * Records one quantity change for a product at a warehouse, tied to its document by id and number.
 */
using Norvalix.Core.Entities;

namespace Norvalix.Api.Contracts;

/// <summary>
/// UnitCost is nullable, so a movement can carry no cost.
/// </summary>
public sealed record StockMovementDto(
    long           Id,
    DateTimeOffset Date,
    Guid           ProductId,
    string         ProductName,
    Unit           Unit,
    Guid           WarehouseId,
    string         WarehouseName,
    decimal        Quantity,
    decimal?       UnitCost,
    MovementSource Source,
    Guid           DocumentId,
    string         DocumentNumber);
