using System.Security.Cryptography;

namespace Norvalix.Core.Security;

/// <summary>
/// Salted PBKDF2-SHA256 hashes in the form "pbkdf2-sha256$iterations$salt$key" (salt and key in
/// base64), so a stored hash carries its own algorithm and cost. Also hashes recovery codes.
/// </summary>
public sealed class PasswordHasher
{
    private const string Algorithm = "pbkdf2-sha256";
    private const int Iterations = 600_000;
    private const int SaltSize = 16;
    private const int KeySize = 32;
    private static readonly byte[] DummySalt = new byte[SaltSize];

    public string Hash(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var key = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, KeySize);
        return $"{Algorithm}${Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(key)}";
    }

    /// <summary>False for a wrong password and for a hash that cannot be read; never throws.</summary>
    public bool Verify(string password, string hash)
    {
        if (!TryParse(hash, out var iterations, out var salt, out var key)) return false;
        var actual = Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, key.Length);
        return CryptographicOperations.FixedTimeEquals(actual, key);
    }

    /// <summary>Does the work of one verification, so an unknown user costs as much time as a known one.</summary>
    public void SimulateVerify(string password) =>
        Rfc2898DeriveBytes.Pbkdf2(password, DummySalt, Iterations, HashAlgorithmName.SHA256, KeySize);

    /// <summary>True when the hash was made with other settings than the current ones.</summary>
    public bool NeedsRehash(string hash) =>
        !TryParse(hash, out var iterations, out _, out var key) || iterations != Iterations || key.Length != KeySize;

    private static bool TryParse(string hash, out int iterations, out byte[] salt, out byte[] key)
    {
        iterations = 0;
        salt = key = [];
        var parts = hash.Split('$');
        if (parts.Length != 4 || parts[0] != Algorithm) return false;
        if (!int.TryParse(parts[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out iterations) || iterations <= 0) return false;
        try
        {
            salt = Convert.FromBase64String(parts[2]);
            key = Convert.FromBase64String(parts[3]);
        }
        catch (FormatException)
        {
            return false;
        }
        return key.Length > 0;
    }
}
