using Norvalix.Licensing.Backup;

namespace Norvalix.Api.Maintenance;

/// <summary>
/// Aşkarlanmış .wolkbak faylı: tam yol, oxunmuş header və faylın ölçüsü.
/// </summary>
public sealed record BackupFileEntry(string Path, BackupHeader Header, long SizeBytes);

/// <summary>
/// Folder-ləri skan edib .wolkbak fayllarının header-lərini oxuyur; eyni fayl iki dəfə siyahıya düşmür.
/// </summary>
public static class BackupCatalog
{
    /// <summary>Faylın header-ini oxuyur; oxuna bilməyən və ya formatı səhv olan fayl üçün null qaytarır.</summary>
    public static async Task<BackupFileEntry?> TryReadAsync(string path, CancellationToken ct)
    {
        try
        {
            await using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.Asynchronous);
            BackupHeader header = await BackupFile.ReadHeaderAsync(stream, ct);

            // The full path is stored so entries match the dedup keys. The size is the stream
            // length of the file that was opened.
            return new BackupFileEntry(Path: Path.GetFullPath(path), Header: header, SizeBytes: stream.Length);
        }
        catch (Exception e) when (e is BackupFormatException or IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>Verilmiş folder-ləri skan edib yedək siyahısına</summary>
    public static async Task<List<BackupFileEntry>> ReadFoldersAsync(IEnumerable<string> folders, CancellationToken ct)
    {
        List<BackupFileEntry> result = [];
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);

        foreach (string folder in folders)
        {
            foreach (string file in SafeEnumerate(folder))
            {
                // Paths are compared as full paths, ignoring case, so a folder given twice or by
                // another spelling is read only once. A path is marked seen before reading, so an
                // unreadable file is not retried.
                if (!seen.Add(Path.GetFullPath(file)))
                {
                    continue;
                }

                if (await TryReadAsync(file, ct) is { } entry)
                {
                    result.Add(entry);
                }
            }
        }

        return result;
    }

    /// <summary>Folder yoxdursa və ya əlçatmazdırsa boş siyahı qaytarır.</summary>
    private static IEnumerable<string> SafeEnumerate(string folder)
    {
        try
        {
            // ToList runs the enumeration inside the try, so errors raised while listing are
            // caught here and not later at the caller's loop.
            return Directory.Exists(folder)
                ? Directory.EnumerateFiles(folder, "*.wolkbak", new EnumerationOptions { IgnoreInaccessible = true }).ToList()
                : [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return [];
        }
    }
}
