/*
 * Lists either the ready drives or the direct subfolders of one absolute local folder, together
 * with the existing home, desktop and documents folders as shortcuts. A typed path goes through
 * BackupFolderStore.Normalize with its own error code, so relative and network paths are refused
 * before any disk access. I/O and permission errors become a business error when reading a folder,
 * but are skipped per drive when listing drives.
 */
using Norvalix.Api.Business;
using Norvalix.Api.Contracts;

namespace Norvalix.Api.Maintenance;

/// <summary>Qovluq seçicisi: disklər və ya bir qovluğun alt qovluqları.</summary>
public static class FolderBrowser
{
    public const string DriveKind = "drive";
    public const string FolderKind = "folder";

    /// <summary>
    /// With no path, the ready drives (Path null); otherwise the subfolders of that local folder.
    /// Shortcuts are the user's home, desktop and documents folders that exist.
    /// </summary>
    public static BrowseResponse Browse(string? path)
    {
        // Environment.GetFolderPath gives an empty string for a folder the system lacks, and
        // Distinct drops special folders that resolve to the same path. The display name is the
        // last path segment.
        var shortcuts = new[] { Environment.SpecialFolder.UserProfile, Environment.SpecialFolder.Desktop, Environment.SpecialFolder.MyDocuments }
            .Select(Environment.GetFolderPath)
            .Where(p => p.Length > 0 && Directory.Exists(p))
            .Distinct()
            .Select(p => new BrowseEntryDto(Path.GetFileName(p), p, FolderKind))
            .ToList();

        if (string.IsNullOrWhiteSpace(path))
        {
            return new BrowseResponse(null, null, Drives(), shortcuts);
        }

        // Normalize throws with the code folder_invalid here, so the picker's errors differ from
        // the backup-folder list's errors.
        var full = BackupFolderStore.Normalize(path, "folder_invalid");
        if (!Directory.Exists(full)) throw BusinessException.NotFound("folder_not_found", "Qovluq tapılmadı");

        List<BrowseEntryDto> entries;
        try
        {
            // IgnoreInaccessible skips subfolders that cannot be opened instead of failing the
            // whole listing, and names are sorted case-insensitively in the current culture.
            entries = new DirectoryInfo(full)
                .EnumerateDirectories("*", new EnumerationOptions { IgnoreInaccessible = true })
                .OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(d => new BrowseEntryDto(d.Name, d.FullName, FolderKind))
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw BusinessException.BadRequest("folder_unreadable", "Qovluq oxunmur");
        }

        // Parent comes from Path.GetDirectoryName, so a drive root such as C:\ gives null, and
        // C:\Data gives C:\.
        return new BrowseResponse(full, Path.GetDirectoryName(full), entries, shortcuts);
    }

    private static List<BrowseEntryDto> Drives()
    {
        var list = new List<BrowseEntryDto>();
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                // Same drive kinds as the restore scan; a drive that vanishes mid-listing is skipped.
                if (!drive.IsReady || drive.DriveType is not (DriveType.Fixed or DriveType.Removable or DriveType.Network)) continue;
                var root = drive.RootDirectory.FullName;
                // Roots flagged by BackupPaths.IsNetworkPath are dropped, the same test Normalize
                // applies, so the picker does not offer a drive that browsing would then refuse.
                if (!Directory.Exists(root) || BackupPaths.IsNetworkPath(root)) continue;
                // An empty volume label is sent as null, and the free and total sizes are read at
                // listing time.
                list.Add(new BrowseEntryDto(drive.Name, root, DriveKind,
                    string.IsNullOrEmpty(drive.VolumeLabel) ? null : drive.VolumeLabel,
                    drive.AvailableFreeSpace, drive.TotalSize));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return list;
    }
}
