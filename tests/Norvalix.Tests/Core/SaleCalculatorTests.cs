/*
 * Tests SaleCalculator.Calculate with hand-worked figures. A receipt-wide discount is split over
 * the lines in proportion to each line's amount after its own discount, and VAT is taken per line.
 * Shares must add up exactly, and no line total may go below zero. Invalid input is refused with
 * an ArgumentException whose ParamName names the argument at fault.
 */
using Norvalix.Core.Business;
using Xunit;

namespace Norvalix.Tests.Core;

public class SaleCalculatorTests
{
    [Fact]
    public void Calculate_SpreadsReceiptDiscountOverLines_AndTakesVatPerLine()
    {
        // Line 2: 3 x 1.255 = 3.765 rounds half away from zero to 3.77, less a 0.77 line discount.
        // The 1.00 receipt discount splits 10 : 3 as 0.77 / 0.23.
        var result = SaleCalculator.Calculate(
        [
            new SaleLineInput(1m, 10m, 0m, 18m),
            new SaleLineInput(3m, 1.255m, 0.77m, 0m),
        ], 1m);

        // The first line gets 0.77 of the receipt discount and ends at 9.23. Its expected VAT of
        // 1.41 fits 9.23 × 18 / 118 ≈ 1.408, which is VAT taken out of a price that already
        // includes it.
        Assert.Equal(new SaleLineResult(10m, 0.77m, 9.23m, 1.41m), result.Lines[0]);
        // The discount is 1.00 here: the 0.77 line discount plus the 0.23 share of the receipt
        // discount, which leaves 3.77 − 1.00 = 2.77.
        Assert.Equal(new SaleLineResult(3.77m, 1.00m, 2.77m, 0m), result.Lines[1]);
        // 13.77 = 10 + 3.77, 1.77 = 0.77 + 1.00, and 13.77 − 1.77 = 12.00. Only the first line
        // carries VAT.
        Assert.Equal((13.77m, 1.77m, 12.00m, 1.41m), (result.Subtotal, result.DiscountTotal, result.Total, result.VatTotal));
    }

    [Fact]
    public void Calculate_ReceiptDiscountOverTinyLines_AddsUpAndKeepsEveryLineNonNegative()
    {
        // Rounding each share on its own would give 0.01 to five lines and -0.02 to the last.
        var lines = Enumerable.Repeat(new SaleLineInput(1m, 0.01m, 0m, 0m), 6).ToList();

        // Each share would be 0.005 exactly, so the split has to hand out whole cents that still
        // sum to 0.03.
        var result = SaleCalculator.Calculate(lines, 0.03m);

        Assert.Equal(0.03m, result.DiscountTotal);
        Assert.All(result.Lines, l => Assert.InRange(l.Total, 0m, 0.01m));
    }

    [Fact]
    public void Calculate_RejectsNegativeReceiptDiscount()
    {
        // A negative receipt discount is reported against the receiptDiscount argument.
        var ex = Assert.Throws<ArgumentException>(() => SaleCalculator.Calculate([new SaleLineInput(1m, 5m, 0m, 0m)], -1m));
        Assert.Equal("receiptDiscount", ex.ParamName);
    }

    [Fact]
    public void Calculate_RejectsNonPositiveQuantity()
    {
        // A zero quantity is a fault in a line, so it is reported against the lines argument.
        var ex = Assert.Throws<ArgumentException>(() => SaleCalculator.Calculate([new SaleLineInput(0m, 5m, 0m, 0m)], 0m));
        Assert.Equal("lines", ex.ParamName);
    }

    [Fact]
    public void Calculate_RejectsLineDiscountAboveGross()
    {
        // Gross is 2 × 1 = 2.00, so a line discount of 2.01 is over by one cent.
        var ex = Assert.Throws<ArgumentException>(() => SaleCalculator.Calculate([new SaleLineInput(2m, 1m, 2.01m, 0m)], 0m));
        Assert.Equal("lines", ex.ParamName);
    }

    [Fact]
    public void Calculate_RejectsReceiptDiscountAboveTotal()
    {
        // After its own discount the line is 5 − 1 = 4.00, so 4.01 is one cent too much.
        var ex = Assert.Throws<ArgumentException>(() => SaleCalculator.Calculate([new SaleLineInput(1m, 5m, 1m, 0m)], 4.01m));
        Assert.Equal("receiptDiscount", ex.ParamName);
    }
}
