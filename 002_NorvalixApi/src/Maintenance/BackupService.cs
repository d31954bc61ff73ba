namespace Norvalix.Api.Maintenance;

/// <summary>Bir ehtiyat nüsxə cəhdinin nəticəsi.</summary>
public sealed record BackupRecord(
    DateTimeOffset? AtUtc,
    string? File,
    long? SizeBytes,
    string? Error,
    bool Encrypted = false,
    string? BackupId = null,
    BackupReason? Reason = null,
    IReadOnlyList<string>? Copies = null,
    DateTimeOffset? ErrorAtUtc = null,
    DateTimeOffset? FirstAttemptAtUtc = null,
    DateTimeOffset? BackupCreatedAtUtc = null);

/// <summary>Ehtiyat nüsxə tarixçəsinin bir sətri.</summary>
public sealed record BackupHistoryEntry(string BackupId, DateTimeOffset AtUtc, BackupReason Reason, long SizeBytes);

/// <summary>Günlük və aylıq nüsxələrin saxlanma sayı.</summary>
public sealed record BackupSchedule(int KeepDaily, int KeepMonthly);
