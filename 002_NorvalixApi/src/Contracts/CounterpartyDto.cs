/*
 * Immutable positional record carrying a counterparty's identity, kind, optional contact and tax
 * details, active flag and a decimal balance.
 */
using Norvalix.Core.Entities;

namespace Norvalix.Api.Contracts;

public sealed record CounterpartyDto(
    Guid Id,
    string Name,
    CounterpartyKind Kind,
    string? Phone,
    string? TaxId,
    string? Address,
    string? Note,
    bool IsActive,
    decimal Balance);
