using System.Security.Cryptography;

namespace Norvalix.Core.Security;

/// <summary>
/// One-time account recovery codes: 16 characters from an alphabet without look-alikes (no 0/O,
/// 1/I/L, U), shown in groups of four, e.g. "ABCD-EFGH-JKMN-PQRS".
/// </summary>
public static class RecoveryCode
{
    private const string Alphabet = "ABCDEFGHJKMNPQRSTVWXYZ23456789";
    private const int Length = 16;

    public static string Generate()
    {
        var code = RandomNumberGenerator.GetString(Alphabet, Length);
        return string.Join('-', code.Chunk(4).Select(c => new string(c)));
    }

    /// <summary>The form that is hashed and compared: spaces and dashes dropped, upper case.</summary>
    public static string Normalize(string input) =>
        new(input.Where(c => !char.IsWhiteSpace(c) && c != '-').Select(char.ToUpperInvariant).ToArray());

    public static bool IsWellFormed(string normalized) =>
        normalized.Length == Length && normalized.All(Alphabet.Contains);
}
