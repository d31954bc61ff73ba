namespace Norvalix.Licensing;

/// <summary>
/// Licence facts that LicenseStateCalculator turns into a state; only Plan, ExpiresAtUtc and
/// RenewBeforeUtc affect that state, the other fields are carried along as metadata.
/// </summary>
public sealed record LicenseInfo(
    LicensePlan Plan,
    DateTimeOffset? ExpiresAtUtc,

    // ---- Metadata (limit / identification) ----

    /// <summary>Customer/company name — the "ID card" for license management.</summary>
    string? CustomerName = null,

    /// <summary>Allowed terminal count. Single-terminal (1) unless otherwise specified.</summary>
    int MaxTerminals = 1,

    // ---- Software update (maintenance) ----

    /// <summary>Date until which free updates are covered.</summary>
    DateTimeOffset? UpdatesUntilUtc = null,

    /// <summary>
    /// Maintenance renewal date: once this passes, the license state becomes read-only.
    /// </summary>
    DateTimeOffset? RenewBeforeUtc = null,

    /// <summary>
    /// Allowed user count. Null = unlimited/ignored.
    /// </summary>
    int? MaxUsers = null);
