using System.Security.Cryptography;
using System.Text;

namespace Norvalix.Licensing;

/// <summary>
/// This machine's id, "XXXX-XXXX-XXXX-XXXX" (16 hex): the first 8 bytes of SHA-256 over a label and the
/// operating system's machine id (Windows: MachineGuid in the registry; Linux: /etc/machine-id).
/// </summary>
public static class MachineFingerprint
{
    const string Label = "norvalix-machine-id-v1:";

    /// <summary>Computes this machine's id in the <see cref="Format"/> form.</summary>
    public static string Compute()
    {
        var source = ReadMachineId() ?? Environment.MachineName;
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(Label + source.Trim().ToLowerInvariant()));
        return Format(Convert.ToHexString(hash, 0, 8));
    }

    /// <summary>Upper case without dashes or whitespace, so formatting differences do not matter.</summary>
    public static string Normalize(string id) =>
        new([.. id.Where(c => c != '-' && !char.IsWhiteSpace(c)).Select(char.ToUpperInvariant)]);

    /// <summary>Whether <paramref name="id"/> is 16 hex digits once normalized.</summary>
    public static bool IsWellFormed(string id)
    {
        var n = Normalize(id);
        return n.Length == 16 && n.All(char.IsAsciiHexDigit);
    }

    /// <summary>The canonical "XXXX-XXXX-XXXX-XXXX" form of a well-formed id.</summary>
    public static string Format(string id)
    {
        var n = Normalize(id);
        return $"{n[..4]}-{n[4..8]}-{n[8..12]}-{n[12..16]}";
    }

    static string? ReadMachineId()
    {
        if (OperatingSystem.IsWindows())
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string;
        }

        foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
        {
            if (File.Exists(path) && File.ReadAllText(path).Trim() is { Length: > 0 } id)
                return id;
        }
        return null;
    }
}
