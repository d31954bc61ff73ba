namespace Norvalix.Api.Contracts;

/// <summary>
/// One ordered backup destination: its status and whether the folder exists.
/// <paramref name="FreeBytes"/> may be null.
/// </summary>
public sealed record BackupFolderDto(
    string Path,
    bool IsAuto,
    bool Exists,
    DateTimeOffset? LastOkAtUtc,
    DateTimeOffset? LastErrorAtUtc,
    string? LastError,
    DateTimeOffset? FailingSinceUtc,
    bool Alert,
    long? FreeBytes);

/// <summary>An admin backup alert, optionally tied to a destination path.</summary>
public sealed record BackupAlertDto(string Kind, string? Path = null, DateTimeOffset? SinceUtc = null);

/// <summary>Current automated-backup state.</summary>
public sealed record BackupStatusResponse(
    bool Enabled,
    string Directory,
    int KeepDays,
    DateTimeOffset? LastBackupAtUtc,
    string? LastFile,
    long? LastSizeBytes,
    string? LastError,
    bool PasswordSet = false,
    DateTimeOffset? PasswordSetAtUtc = null,
    string? KeyId = null,
    bool LastEncrypted = false,
    // The most recent run's reason, so a skip can be told apart from a failure.
    string? LastReason = null,
    DateTimeOffset? LastErrorAtUtc = null,
    // Retention model: keep recent + daily + monthly.
    int KeepDaily = 30,
    int KeepMonthly = 12,
    // Multi-destination status.
    IReadOnlyList<BackupFolderDto>? Folders = null,
    // Active admin alerts.
    IReadOnlyList<BackupAlertDto>? Alerts = null,
    bool RestoreAvailable = false,
    bool Running = false);
