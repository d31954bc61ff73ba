namespace Norvalix.Licensing.Backup;

/// <summary>What the app knows about the database being backed up; it goes into the header.</summary>
public sealed record BackupMetadata(
    string AppVersion, string? MigrationsApplied, string? CompanyName, string LicenseMachineId);
