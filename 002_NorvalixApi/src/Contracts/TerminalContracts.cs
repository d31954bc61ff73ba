/*
 * Request and response records for terminals, money accounts and expense categories; only the
 * input records carry data-annotation validation rules.
 */
using System.ComponentModel.DataAnnotations;
using Norvalix.Core.Entities;

namespace Norvalix.Api.Contracts;

public sealed record TerminalDto(
    Guid Id,
    string Code,
    string Name,
    Guid WarehouseId,
    string WarehouseName,
    Guid CashAccountId,
    string CashAccountName,
    bool IsActive);

/// <summary>
/// Code must be one to eight ASCII letters or digits, so "T01" passes while "T-01" or "ABCDEFGH9"
/// fails; Name must be 1 to 128 characters.
/// </summary>
public sealed record TerminalInput(
    [Required]
    [RegularExpression(@"^[A-Za-z0-9]{1,8}$")]
    string Code,
    [Required]
    [StringLength(128, MinimumLength = 1)]
    string Name,
    Guid WarehouseId,
    Guid CashAccountId,
    bool IsActive);

public sealed record MoneyAccountDto(
    Guid Id,
    string Name,
    MoneyAccountType Type,
    bool IsActive,
    decimal? Balance);

/// <summary>
/// Name must be 1 to 128 characters.
/// </summary>
public sealed record MoneyAccountInput(
    [Required]
    [StringLength(128, MinimumLength = 1)]
    string Name,
    MoneyAccountType Type,
    bool IsActive);

public sealed record ExpenseCategoryDto(
    Guid Id,
    string Name,
    bool IsActive);

/// <summary>
/// Name follows the same 1 to 128 character rule.
/// </summary>
public sealed record ExpenseCategoryInput(
    [Required]
    [StringLength(128, MinimumLength = 1)]
    string Name,
    bool IsActive);
