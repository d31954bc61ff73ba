/*
 * Prices a sale receipt in two passes. The first pass rounds each line's quantity × unit price
 * with Money.Round2 and subtracts the rounded line discount. Money.Allocate then splits the
 * rounded receipt discount over those post-discount amounts. The second pass turns each line's
 * remainder into its net and VAT, and the results are summed into receipt totals.
 */
namespace Norvalix.Core.Business;

public readonly record struct SaleLineInput(decimal Quantity, decimal UnitPrice, decimal LineDiscount, decimal VatRate);
public readonly record struct SaleLineResult(decimal Gross, decimal Discount, decimal Total, decimal Vat);
public sealed record SaleCalculation(
    IReadOnlyList<SaleLineResult> Lines,
    decimal Subtotal,
    decimal DiscountTotal,
    decimal Total,
    decimal VatTotal);

public static class SaleCalculator
{
    public static SaleCalculation Calculate(IReadOnlyList<SaleLineInput> lines, decimal receiptDiscount)
    {
        if (receiptDiscount < 0) throw new ArgumentException("Çek endirimi mənfi ola bilməz.", nameof(receiptDiscount));
        var after = new decimal[lines.Count];
        var grosses = new decimal[lines.Count];
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            if (line.Quantity <= 0) throw new ArgumentException("Miqdar müsbət olmalıdır.", nameof(lines));
            grosses[i] = Money.Round2(line.Quantity * line.UnitPrice);
            // A line discount equal to the gross is allowed and leaves a zero line; the check uses
            // the discount before rounding.
            if (line.LineDiscount < 0 || line.LineDiscount > grosses[i]) throw new ArgumentException("Sətir endirimi düzgün deyil.", nameof(lines));
            after[i] = grosses[i] - Money.Round2(line.LineDiscount);
        }
        var afterTotal = after.Sum();
        // The receipt discount may not exceed the sum left after line discounts, so no line can be
        // driven negative by it.
        if (Money.Round2(receiptDiscount) > afterTotal) throw new ArgumentException("Çek endirimi cəmdən çox ola bilməz.", nameof(receiptDiscount));
        var allocated = Money.Allocate(Money.Round2(receiptDiscount), after);
        var results = new List<SaleLineResult>(lines.Count);
        for (var i = 0; i < lines.Count; i++)
        {
            var net = after[i] - allocated[i];
            // Discount here is gross minus net, so it holds both the line discount and this line's
            // share of the receipt discount.
            results.Add(new SaleLineResult(grosses[i], grosses[i] - net, net, Money.VatIncluded(net, lines[i].VatRate)));
        }
        // Because each line's Discount is gross minus net, Subtotal minus DiscountTotal always
        // equals Total.
        return new SaleCalculation(results, grosses.Sum(), results.Sum(r => r.Discount), results.Sum(r => r.Total), results.Sum(r => r.Vat));
    }
}
