namespace Norvalix.Api.Branches;

/// <summary>
/// Decides whether an incoming catalog record loses to the stored one, and trims timestamps so
/// stored and incoming values compare as equal.
/// </summary>
public static class CatalogVersions
{
    /// <summary>İnceleme yapılan gelen kaydın, depoda duranından daha <b>eski</b> sayılıp
    /// sayılmadığı. Depoda kayıt yoksa eski sayılmaz. Zaman eşitse sürüm numarası belirler;
    /// sürüm de aynıysa gelen eski sayılmaz.</summary>
    public static bool IsOlder(
        DateTimeOffset incomingAt, long incomingVersion,
        DateTimeOffset? storedAt, long storedVersion)
        => storedAt is { } at && (incomingAt < at
           || (incomingAt == at && incomingVersion < storedVersion));

    /// <summary>Zaman damgasını, veritabanının zaten saklayabildiği hassasiyete indirir;
    /// böylece bir karşılaştırma, eşit değerleri farklı kabul etmez.</summary>
    public static DateTimeOffset Truncate(DateTimeOffset value)
        => new(value.Ticks - value.Ticks % 10, value.Offset);
}
