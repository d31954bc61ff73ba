using System.ComponentModel.DataAnnotations;
using Norvalix.Core.Entities;

namespace Norvalix.Api.Contracts;

/// <summary>Universal money-movement row joined for display.</summary>
public sealed record MoneyTransactionDto(
    Guid Id,
    DateTimeOffset Date,
    Guid AccountId,
    string AccountName,
    MoneyTransactionKind Kind,
    decimal Amount,
    Guid? CounterpartyId,
    string? CounterpartyName,
    Guid? ExpenseCategoryId,
    string? ExpenseCategoryName,
    string? Note,
    string? DocumentNumber,
    string? CreatedByName,
    bool IsManual);

/// <summary>Manual money movement.</summary>
public sealed record MoneyTransactionInput(
    ManualTransactionKind Kind,
    DateOnly Date,
    Guid AccountId,
    Guid? TargetAccountId,
    [Range(0.01, 100_000_000)] decimal Amount,
    Guid? CounterpartyId,
    Guid? ExpenseCategoryId,
    [StringLength(500)] string? Note);

/// <summary>Expense total for one category.</summary>
public sealed record ExpenseByCategory(
    Guid? CategoryId,
    string? CategoryName,
    decimal Amount);

/// <summary>Request to record a return against an original sale.</summary>
public sealed record ReturnRequest(
    Guid Id,
    Guid OriginalSaleId,
    Guid TerminalId,
    Guid ShiftId,
    PaymentMethod RefundMethod,
    [Required][MinLength(1)] IReadOnlyList<ReturnLineRequest> Lines);
