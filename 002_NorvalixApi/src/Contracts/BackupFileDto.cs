/*
 * Immutable record carrying one backup's metadata, key identifier and its list of paths.
 */
namespace Norvalix.Api.Contracts;

public sealed record BackupFileDto(
    string BackupId,
    DateTimeOffset CreatedAtUtc,
    long SizeBytes,
    string? CompanyName,
    string AppVersion,
    string KeyId,
    bool CurrentKey,
    string? Reason,
    IReadOnlyList<string> Paths);
