using System.Linq;
using System.Security.Cryptography;

namespace Norvalix.Licensing.Online;

/// <summary>
/// Online license key format.
/// Body = 12 Crockford base32 chars (60-bit raw, ×5bit).
/// </summary>
public static class OnlineLicenseKey
{
    public const string Prefix = "WP";
    /// <summary>
    /// Crockford alphabet of 32 symbols without I, L, O and U, so each character carries 5 bits: 12
    /// × 5 = 60 bits.
    /// </summary>
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    private const int BodyLength = 12;

    // 60 bit entropy.
    public static string Generate()
    {
        Span<char> b = stackalloc char[BodyLength];
        for (var i = 0; i < BodyLength; i++)
        {
            // Uses a cryptographic RNG, with GetInt32 giving an unbiased pick among the 32
            // symbols.
            b[i] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)];
        }

        return Format(new string(b));
    }

    /// <summary>
    /// Normalize to canonical form from any user input.
    /// Dashes removed, uppercase, ambiguity mappings: I/L→1, O→0 (I/L/O not in alphabet).
    /// </summary>
    public static bool TryNormalize(string? input, out string key)
    {
        key = string.Empty;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        // Spaces and dashes anywhere are dropped before checking the length, so "wp 481d-..." and
        // "WP481D..." give the same key. The prefix plus 12 characters makes 14.
        var raw = new string(input.Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray()).ToUpperInvariant();
        if (raw.Length != Prefix.Length + BodyLength || !raw.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return false;
        }

        Span<char> body = stackalloc char[BodyLength];
        for (var i = 0; i < BodyLength; i++)
        {
            var c = raw[Prefix.Length + i];
            var mapped = c is 'I' or 'L' ? '1' : c == 'O' ? '0' : c;
            if (!Alphabet.Contains(mapped))
            {
                return false;
            }

            body[i] = mapped;
        }

        key = Format(new string(body));
        return true;
    }

    public static bool IsKey(string? input) => TryNormalize(input, out _);

    /// <summary>
    /// Masked display for UI/log: keeps prefix+first block, hides the rest.
    /// "WP-481D-••••-••••"
    /// </summary>
    public static string Mask(string key)
    {
        if (!TryNormalize(key, out var canonical))
        {
            return "••••";
        }

        // The canonical form is "WP-XXXX-XXXX-XXXX", so the first 7 characters are the prefix, a
        // dash and the first block.
        return canonical[..7] + "-••••-••••";
    }

    private static string Format(string body)
    {
        // Splits the 12 characters into groups of 4, 4 and 4.
        return $"{Prefix}-{body[..4]}-{body[4..8]}-{body[8..]}";
    }
}
