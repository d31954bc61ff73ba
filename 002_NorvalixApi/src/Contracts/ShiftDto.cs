/*
 * Shift data returned to clients, plus requests to open and close a shift whose cash amounts are
 * range-checked by validation attributes.
 */
using System.ComponentModel.DataAnnotations;
using Norvalix.Core.Entities;

namespace Norvalix.Api.Contracts;

/// <summary>
/// The closing time, closer, closing cash, difference and Summary are nullable, unlike the opening
/// fields.
/// </summary>
public sealed record ShiftDto(
    Guid Id,
    int Number,
    Guid TerminalId,
    string TerminalCode,
    string TerminalName,
    DateTimeOffset OpenedAt,
    string OpenedByName,
    decimal OpeningCash,
    DateTimeOffset? ClosedAt,
    string? ClosedByName,
    decimal? ClosingCash,
    decimal? CashDifference,
    ShiftSummary? Summary);

/// <summary>
/// Range accepts cash amounts from 0 to 100000000 inclusive, so negative amounts fail validation.
/// </summary>
public sealed record OpenShiftRequest(Guid TerminalId, [Range(0, 100000000)] decimal OpeningCash);

public sealed record CloseShiftRequest([Range(0, 100000000)] decimal ClosingCash);
