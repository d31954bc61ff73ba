/*
 * Parses 13-digit codes starting with '2': digits 3–7 are the product code, and digits 8–12
 * divided by 1000 give kilograms (00750 → 0.75 kg); zero weight fails.
 */
namespace Norvalix.Core.Business;

public static class ScaleBarcode
{
    public static bool TryParse(string code, out string productCode, out decimal weightKg)
    {
        productCode = string.Empty;
        weightKg = 0;
        if (code.Length != 13 || code[0] != '2' || !code.All(char.IsAsciiDigit)) return false;
        productCode = code.Substring(2, 5);
        weightKg = int.Parse(code.AsSpan(7, 5), System.Globalization.NumberStyles.Integer) / 1000m;
        return weightKg > 0;
    }
}
