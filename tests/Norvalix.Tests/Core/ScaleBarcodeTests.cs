/*
 * Checks that ScaleBarcode.TryParse splits a weighed-item barcode into a product code and a weight
 * in kilograms, and that it returns false for a wrong shape or a zero weight.
 */
using Norvalix.Core.Business;
using Xunit;

namespace Norvalix.Tests.Core;

public class ScaleBarcodeTests
{
    [Fact]
    public void TryParse_ReadsProductCodeAndGrams()
    {
        Assert.True(ScaleBarcode.TryParse("2012345012507", out var productCode, out var weightKg));
        Assert.Equal("12345", productCode);
        // The digits 01250 that follow the product code are read as 1250 grams, which gives 1.250
        // kg.
        Assert.Equal(1.250m, weightKg);
    }

    [Fact]
    public void TryParse_RejectsWrongLengthPrefixOrNonDigits()
    {
        // The first string has twelve digits, the second a different first digit, and the third a
        // letter at the end.
        Assert.False(ScaleBarcode.TryParse("201234501250", out _, out _));
        Assert.False(ScaleBarcode.TryParse("3012345012507", out _, out _));
        Assert.False(ScaleBarcode.TryParse("201234501250X", out _, out _));
    }

    [Fact]
    public void TryParse_RejectsZeroWeight()
    {
        Assert.False(ScaleBarcode.TryParse("2012345000007", out _, out _));
    }
}
