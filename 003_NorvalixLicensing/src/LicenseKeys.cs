namespace Norvalix.Licensing;

/// <summary>Built-in vendor public keys (PEM) that licence texts are verified against.</summary>
public static class LicenseKeys
{
    /// <summary>
    /// Empty: no signing key is held for this build, so no licence text verifies.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = [];
}
