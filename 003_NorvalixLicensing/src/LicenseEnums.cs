namespace Norvalix.Licensing;

/// <summary>Computed licence status (see <see cref="LicenseStateCalculator"/>).</summary>
public enum LicenseStatus
{
    /// <summary>No licence, or a time-limited plan without an expiry date.</summary>
    Unlicensed,
    Active,
    /// <summary>Less than <see cref="LicenseStateCalculator.WarningPeriod"/> left before expiry.</summary>
    ExpiringSoon,
    /// <summary>Expired, but writes are still allowed for <see cref="LicenseStateCalculator.GracePeriod"/>.</summary>
    Grace,
    /// <summary>Writes are blocked.</summary>
    ReadOnly,
}

/// <summary>Licence plan.</summary>
public enum LicensePlan
{
    /// <summary>Free trial: no grace after expiry.</summary>
    Trial,
    /// <summary>Paid time-limited licence (warning, grace, then read-only).</summary>
    Subscription,
    /// <summary>No expiry.</summary>
    Lifetime,
}
