namespace Norvalix.Core.Business;

/// <summary>EAN barcodes made in the store.</summary>
public static class Ean
{
    /// <summary>
    /// In-store EAN-8: prefix 2 (restricted circulation), the sequence number in six digits and the
    /// check digit, e.g. 1 gives "20000011". The caller keeps n within 0..999999.
    /// </summary>
    public static string InternalEan8(long n)
    {
        var body = "2" + n.ToString("D6");
        var sum = 0;
        for (var i = 0; i < body.Length; i++)
        {
            // Weights 3,1,3,... from the left for the seven data digits.
            sum += (body[i] - '0') * (i % 2 == 0 ? 3 : 1);
        }
        return body + (10 - sum % 10) % 10;
    }
}
