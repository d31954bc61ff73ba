using System.Globalization;
using System.Text.RegularExpressions;

namespace Norvalix.Api.Maintenance;

/// <summary>
/// Naming, parsing, and GFS-style tiering for on-demand encrypted backups on the
/// POS server. Pure logic (no IO) so the policy is unit-testable with fixed clocks.
/// </summary>
public static partial class BackupRetention
{
    public const string FilePrefix = "wolkpos-";
    public const string FileExtension = ".wolkbak";

    /// <summary>"wolkpos-yyyyMMdd-HHmmss.wolkbak" — sort order is lexicographic,
    /// so names MUST sort oldest→newest as chronological text.</summary>
    public static string FileName(DateTime local) =>
        FilePrefix + local.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + FileExtension;

    [GeneratedRegex(@"^wolkpos-(\d{8})-(\d{6})\.wolkbak$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex NamePattern();

    /// <summary>Parses the LOCAL wall-clock stamp out of a backup file name; rejects
    /// non-conforming names (so nothing else in the directory is ever touched).</summary>
    public static bool TryParse(string fileName, out DateTime local)
    {
        // Set before matching so out is defined when parsing fails.
        local = default;
        var m = NamePattern().Match(fileName);
        // The regex only checks digit counts; TryParseExact still rejects impossible stamps such
        // as month 13 or hour 25.
        return m.Success && DateTime.TryParseExact(
            m.Groups[1].Value + m.Groups[2].Value, "yyyyMMddHHmmss",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out local);
    }

    /// <summary>
    /// Which backups to DELETE so that every recently-unlockable point survives:
    /// the newest backup is always kept; everything ≤24h is kept; otherwise the
    /// newest backup per calendar day for <paramref name="keepDaily"/> days and the
    /// oldest per month for <paramref name="keepMonthly"/> months (every month when 0);
    /// everything else is returned for deletion. Pure: callers pass the clock.
    /// </summary>
    public static IReadOnlyList<T> SelectForDeletion<T>(
        IEnumerable<T> items, Func<T, DateTime> localTime, DateTime nowLocal,
        int keepDaily, int keepMonthly)
    {
        // Sorted newest first, so index 0 is the newest and GroupBy keeps that order inside each
        // group: First() is a group's newest, Last() its oldest.
        var list = items.OrderByDescending(localTime).ToList();
        // A keepDaily of zero or less turns pruning off entirely, and a lone backup is never
        // deleted.
        if (keepDaily <= 0 || list.Count <= 1)
            return [];

        var keep = new HashSet<int> { 0 }; // newest always survives
        // A stamp later than nowLocal gives a negative span, so it is kept too.
        for (var i = 0; i < list.Count; i++)
            if (nowLocal - localTime(list[i]) < TimeSpan.FromHours(24))
                keep.Add(i);

        // Today counts as the first day: keepDaily 7 keeps calendar days from six days before
        // today's date.
        var dailyFrom = nowLocal.Date.AddDays(-(keepDaily - 1));
        foreach (var g in Enumerable.Range(0, list.Count).GroupBy(i => localTime(list[i]).Date))
            if (g.Key >= dailyFrom) keep.Add(g.First()); // newest of that day

        // Example: keepMonthly 3 in May gives monthsBack 2, so months from March 1 on are kept.
        // Zero is clamped to 1 here, but every month is then kept by the check below.
        var monthsBack = Math.Max(keepMonthly, 1) - 1;
        var monthFrom = new DateTime(nowLocal.Year, nowLocal.Month, 1).AddMonths(-monthsBack);
        foreach (var g in Enumerable.Range(0, list.Count)
                     .GroupBy(i => new DateTime(localTime(list[i]).Year, localTime(list[i]).Month, 1)))
            if (keepMonthly == 0 || g.Key >= monthFrom) keep.Add(g.Last()); // oldest of that month

        // Indices in keep refer to the sorted list, not the input order.
        return list.Where((_, i) => !keep.Contains(i)).ToList();
    }
}

/// <summary>Brute-force throttle state for backup decryption: consecutive failed
/// attempts, the lockout expiry, and whether unlocking is blocked.</summary>
public sealed record BackupUnlockRecord(
    int Failures, DateTimeOffset? LockedUntilUtc, bool Blocked);

/// <summary>Result of unlocking a backup — the cleartext master key, the backup path
/// and header, how it was unlocked, and the token that refers to it until it expires.</summary>
public sealed record UnlockedBackup(
    string Token, byte[] MasterKey, string Path,
    Norvalix.Licensing.Backup.BackupHeader Header, string Via, DateTimeOffset ExpiresAtUtc);
