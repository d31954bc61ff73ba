namespace Norvalix.Api.Contracts;

/// <summary>Satış hesabatının qruplaşma ölçüsü.</summary>
public enum SalesGroupBy
{
    /// <summary>
    /// Each member is one grouping dimension of the sales report. The numeric values follow
    /// declaration order.
    /// </summary>
    Day,
    Cashier,
    Terminal,
    Payment,
}
