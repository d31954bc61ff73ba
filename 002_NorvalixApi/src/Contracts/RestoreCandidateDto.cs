/*
 * Immutable record describing one backup file offered for restore, its compatibility flag and lock
 * state.
 */
namespace Norvalix.Api.Contracts;

public sealed record RestoreCandidateDto(
    string Path,
    string FileName,
    string Folder,
    string BackupId,
    DateTimeOffset CreatedAtUtc,
    long SizeBytes,
    string? CompanyName,
    string AppVersion,
    string KeyId,
    bool Compatible,
    BackupLockDto Lock,
    int Copies = 1);
