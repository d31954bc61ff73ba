/*
 * Enumerates five manual transaction kinds; Expense is zero, so it is the default.
 */
using System.ComponentModel.DataAnnotations;

namespace Norvalix.Api.Contracts;

/// <summary>Əl ilə əməliyyat növü.</summary>
public enum ManualTransactionKind
{
    Expense,
    Income,
    SupplierPayment,
    CustomerPayment,
    Transfer,
}
