using Norvalix.Licensing;

namespace Norvalix.Api.Licensing;

/// <summary>Lisenziya tələbi haqqında məlumat.</summary>
public sealed record LicenseRequestInfo(string Id, DateTimeOffset RequestedAtUtc, bool Rejected);

/// <summary>Son onlayn yoxlamanın vəziyyəti.</summary>
public sealed record OnlineCheckInfo(string Status, DateTimeOffset? LastCheckAtUtc, string? LastError);

/// <summary>
/// Diskdə saxlanan lisenziya vəziyyəti: mətn, sənəd, açar, tələb və onlayn yoxlama məlumatı.
/// </summary>
public sealed record StoredLicense(string? Text, LicenseDocument? Document, string? Key,
                                   LicenseRequestInfo? Request, OnlineCheckInfo? Online)
{
    /// <summary>Diskdə lisenziya olmayan ilk görünüş.</summary>
    public static readonly StoredLicense Empty = new(null, null, null, null, null);

    /// <summary>
    /// Only text and document change; key, request and online-check data are kept.
    /// </summary>
    public StoredLicense WithLicense(string text, LicenseDocument document)
        => this with { Text = text, Document = document };

    /// <summary>
    /// Clears the licence itself but keeps the key, request and online-check state for a later
    /// reactivation.
    /// </summary>
    public StoredLicense WithoutLicense() => this with { Text = null, Document = null };
}
