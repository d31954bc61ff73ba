namespace Norvalix.Licensing;

/// <summary>
/// Computed licence state. GraceEndsAtUtc equals ExpiresAtUtc for trials, and DaysLeft is null
/// except in ExpiringSoon, Grace and an unexpired trial.
/// </summary>
public sealed record LicenseState(
    LicenseStatus Status,
    LicensePlan? Plan,
    DateTimeOffset? ExpiresAtUtc,
    DateTimeOffset? GraceEndsAtUtc,
    int? DaysLeft,
    DateTimeOffset? RenewBeforeUtc = null,

    /// <summary>Maintenance renewal date has passed; the state is then read-only.</summary>
    bool RenewalOverdue = false)
{
    /// <summary>
    /// Whether data writes are allowed (Active, ExpiringSoon or Grace).
    /// </summary>
    public bool IsWriteAllowed => Status is LicenseStatus.Active
        or LicenseStatus.ExpiringSoon or LicenseStatus.Grace;

    /// <summary>
    /// Compares Plan only, so a lifetime plan stays lifetime even when RenewalOverdue has made it
    /// read-only.
    /// </summary>
    public bool IsLifetime => Plan == LicensePlan.Lifetime;
}
