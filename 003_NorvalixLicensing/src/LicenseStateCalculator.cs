/*
 * Turns a license and the current time into a LicenseState. Calculate maps a missing license to
 * Unlicensed and passes the rest to CalculateByPlan for the expiry logic of each plan. A
 * maintenance renewal date that has passed then overrides any licensed status with ReadOnly.
 */
namespace Norvalix.Licensing;

public static class LicenseStateCalculator
{
    /// <summary>Warn when less than 7 days remain.</summary>
    public static readonly TimeSpan WarningPeriod = TimeSpan.FromDays(7);

    /// <summary>Grace period from expiry to write-block: 7 days.</summary>
    public static readonly TimeSpan GracePeriod = TimeSpan.FromDays(7);

    /// <summary>Warning period before the maintenance renewal date: 7 days.</summary>
    public static readonly TimeSpan RenewalWarningPeriod = TimeSpan.FromDays(7);

    public static LicenseState Calculate(LicenseInfo? license, DateTimeOffset now)
    {
        if (license is null)
        {
            return new LicenseState(LicenseStatus.Unlicensed, null, null, null, null);
        }

        var state = CalculateByPlan(license, now);

        // Maintenance renewal date: once passed, any licensed state becomes read-only.
        if (license.RenewBeforeUtc is { } renewBefore)
        {
            state = state with { RenewBeforeUtc = renewBefore };
            // Unlicensed is left unchanged, so a dated plan with no expiry stays Unlicensed rather
            // than becoming ReadOnly. The renewal instant itself already counts as overdue.
            if (now >= renewBefore && state.Status != LicenseStatus.Unlicensed)
            {
                // Maintenance expired → read-only, regardless of license type
                state = state with { Status = LicenseStatus.ReadOnly, DaysLeft = null, RenewalOverdue = true };
            }
        }

        return state;
    }

    private static LicenseState CalculateByPlan(LicenseInfo license, DateTimeOffset now)
    {
        if (license.Plan == LicensePlan.Lifetime)
        {
            // Lifetime: no expiry.
            return new LicenseState(LicenseStatus.Active, license.Plan, null, null, null);
        }

        // A plan that is neither Lifetime nor dated yields Unlicensed but keeps its plan.
        if (license.ExpiresAtUtc is not { } expiresAt)
        {
            return new LicenseState(LicenseStatus.Unlicensed, license.Plan, null, null, null);
        }

        // Trial: no grace — block writes immediately on expiry.
        if (license.Plan == LicensePlan.Trial)
        {
            // Trials set GraceEndsAtUtc to the expiry itself, so there is no grace window.
            if (now >= expiresAt)
            {
                return new LicenseState(
                    LicenseStatus.ReadOnly, license.Plan, expiresAt, expiresAt, null);
            }

            return new LicenseState(
                LicenseStatus.Active, license.Plan, expiresAt, expiresAt, DaysUntil(now, expiresAt));
        }

        var graceEnds = expiresAt + GracePeriod;

        // With expiry at day 20, the status is Active before day 13, ExpiringSoon from day 13 to
        // day 20, Grace from day 20 to day 27, then ReadOnly. Each lower bound is inclusive.
        if (now < expiresAt - WarningPeriod)
        {
            return new LicenseState(
                LicenseStatus.Active, license.Plan, expiresAt, graceEnds, null);
        }

        if (now < expiresAt)
        {
            return new LicenseState(
                LicenseStatus.ExpiringSoon, license.Plan, expiresAt, graceEnds, DaysUntil(now, expiresAt));
        }

        // In Grace, DaysLeft counts toward the end of grace, not toward expiry.
        if (now < graceEnds)
        {
            return new LicenseState(
                LicenseStatus.Grace, license.Plan, expiresAt, graceEnds, DaysUntil(now, graceEnds));
        }

        return new LicenseState(
            LicenseStatus.ReadOnly, license.Plan, expiresAt, graceEnds, null);
    }

    /// <summary>
    /// Rounds up, so 2.1 days remaining reports 3, and any positive remainder reports at least 1.
    /// </summary>
    private static int DaysUntil(DateTimeOffset now, DateTimeOffset target)
        => (int)Math.Ceiling((target - now).TotalDays);
}
