namespace Norvalix.Core.Business;

/// <summary>Rounding and splitting of money, quantities and costs; every rounding is half away from zero.</summary>
public static class Money
{
    /// <summary>Money to cents.</summary>
    public static decimal Round2(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>Quantities to three places.</summary>
    public static decimal Round3(decimal value) => Math.Round(value, 3, MidpointRounding.AwayFromZero);

    /// <summary>Unit costs and purchase prices to four places.</summary>
    public static decimal Round4(decimal value) => Math.Round(value, 4, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Splits an amount in cents over the weights (also in cents) in proportion. The parts add up to
    /// the amount exactly and none is above its weight while the amount is not above their sum: each
    /// share is floored to cents, then the cents left go one by one to the largest remainders (ties
    /// to the earlier weight). Zero weights give zero parts.
    /// </summary>
    public static decimal[] Allocate(decimal amount, IReadOnlyList<decimal> weights)
    {
        var parts = new decimal[weights.Count];
        var total = weights.Sum();
        if (total == 0) return parts;
        var remainders = new decimal[weights.Count];
        for (var i = 0; i < parts.Length; i++)
        {
            var exact = amount * weights[i] / total;
            parts[i] = Math.Floor(exact * 100) / 100;
            remainders[i] = exact - parts[i];
        }
        var centsLeft = (int)((amount - parts.Sum()) * 100);
        // OrderByDescending is stable, so equal remainders keep the order of the weights.
        foreach (var i in Enumerable.Range(0, parts.Length).OrderByDescending(i => remainders[i]).Take(centsLeft))
        {
            parts[i] += 0.01m;
        }
        return parts;
    }

    /// <summary>The VAT contained in an amount that includes it; the rate is a percentage (e.g. 18).</summary>
    public static decimal VatIncluded(decimal amount, decimal ratePercent) =>
        Round2(amount * ratePercent / (100 + ratePercent));

    /// <summary>
    /// Moving weighted average cost after a receipt, to four places. With no stock on hand (or
    /// negative stock) the receipt's unit cost becomes the average.
    /// </summary>
    public static decimal NewAverageCost(decimal qtyBefore, decimal avgBefore, decimal qtyIn, decimal costIn) =>
        qtyBefore <= 0 ? costIn : Round4((qtyBefore * avgBefore + qtyIn * costIn) / (qtyBefore + qtyIn));
}
