using System.ComponentModel.DataAnnotations;
using System.Text;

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

/// <summary>Active backup warnings.</summary>
public sealed record BackupAlertsResponse(IReadOnlyList<BackupAlertDto> Alerts);

/// <summary>Request to change how many daily and monthly cloud snapshots are retained.</summary>
public sealed record BackupScheduleRequest(
    [Range(0, 3650)] int KeepDaily,
    [Range(0, 1200)] int KeepMonthly);

/// <summary>Listing for the Backup page's Browse-folder picker.</summary>
public sealed record BrowseResponse(string? Path, string? Parent, IReadOnlyList<BrowseEntryDto> Entries, IReadOnlyList<BrowseEntryDto> Shortcuts, IReadOnlyList<RestoreCandidateDto>? Backups = null);
/// <summary>
/// Byte counts are long because drive sizes can exceed the int range.
/// </summary>
public sealed record BrowseEntryDto(string Name, string Path, string Kind, string? Label = null, long? FreeBytes = null, long? TotalBytes = null);

/// <summary>Folder chosen in the folder picker.</summary>
public sealed record BackupFolderRequest([Required, StringLength(400)] string Path);

/// <summary>Backup password rotation request. NewPassword is the new backup password; CurrentPassword and AccountPassword are optional. None of the values are written out by ToString.</summary>
public sealed record BackupPasswordRequest(
    [Required, StringLength(256)] string NewPassword,
    [StringLength(256)] string? CurrentPassword = null,
    [StringLength(256)] string? AccountPassword = null)
{
    /// <summary>
    /// Records route ToString through PrintMembers, so this replaces the default listing and keeps
    /// all three passwords out of logs and exception text. Any property added to this record will
    /// not appear in ToString unless it is appended here.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("NewPassword = ***, CurrentPassword = ***, AccountPassword = ***");
        // Returning true tells ToString that members were written, so it adds the separating space
        // before the closing brace.
        return true;
    }
}
