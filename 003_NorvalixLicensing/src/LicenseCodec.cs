using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Norvalix.Licensing.Online;

namespace Norvalix.Licensing;

/// <summary>
/// Licence text: <c>WPL1.&lt;base64url(JSON payload)&gt;.&lt;base64url(signature)&gt;</c>.
/// The signature is ECDSA P-256 / SHA-256 (IEEE P1363) over the ASCII bytes of <c>WPL1.&lt;payload&gt;</c>.
/// Whitespace anywhere in the text is ignored.
/// </summary>
public static class LicenseCodec
{
    const string Prefix = "WPL1.";

    /// <summary>
    /// Verifies <paramref name="text"/> against each key in <paramref name="publicKeyPems"/>; valid if any
    /// key verifies. Never throws: a failure gives <c>false</c> and a short reason in <paramref name="error"/>.
    /// </summary>
    public static bool TryVerify(string text, IReadOnlyList<string> publicKeyPems,
        out LicenseDocument? document, out string? error)
    {
        document = null;
        var compact = new string([.. text.Where(c => !char.IsWhiteSpace(c))]);
        var parts = compact.Split('.');
        if (parts.Length != 3 || !compact.StartsWith(Prefix, StringComparison.Ordinal))
        {
            error = "format";
            return false;
        }

        byte[] payload, signature;
        try
        {
            payload = Base64Url.DecodeFromChars(parts[1]);
            signature = Base64Url.DecodeFromChars(parts[2]);
        }
        catch (FormatException)
        {
            error = "format";
            return false;
        }

        var signed = Encoding.ASCII.GetBytes(compact[..compact.LastIndexOf('.')]);
        if (!publicKeyPems.Any(pem => Verifies(pem, signed, signature)))
        {
            error = "signature";
            return false;
        }

        try
        {
            document = JsonSerializer.Deserialize<LicenseDocument>(payload, OnlineProtocol.Json);
        }
        catch (JsonException)
        {
            document = null;
        }
        // A signed payload still has to name the licence and its machine.
        if (document is not { Id: not null, MachineId: not null })
        {
            document = null;
            error = "payload";
            return false;
        }

        error = null;
        return true;
    }

    static bool Verifies(string publicKeyPem, byte[] data, byte[] signature)
    {
        try
        {
            using var key = ECDsa.Create();
            key.ImportFromPem(publicKeyPem);
            return key.VerifyData(data, signature, HashAlgorithmName.SHA256);
        }
        catch (Exception e) when (e is ArgumentException or CryptographicException)
        {
            // A key that is not an EC public key in PEM verifies nothing.
            return false;
        }
    }
}
