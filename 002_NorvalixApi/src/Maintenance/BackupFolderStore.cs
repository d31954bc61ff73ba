using Norvalix.Api.Business;

namespace Norvalix.Api.Maintenance;

/// <summary>One backup destination and its health after the last runs.</summary>
public sealed record BackupFolderRecord(
    string Path,
    bool IsAuto,
    DateTimeOffset? LastOkAtUtc = null,
    DateTimeOffset? LastErrorAtUtc = null,
    string? LastError = null,
    DateTimeOffset? FailingSinceUtc = null);

/// <summary>
/// Nüsxə qovluqlarının sıralı siyahısı (backup:folders). Avtomatik qovluq
/// (<see cref="BackupPaths.AutoDirectory"/>) həmişə siyahıdadır.
/// </summary>
public sealed class BackupFolderStore(SettingsJson settings, BackupPaths paths, TimeProvider time)
{
    public const string SettingKey = "backup:folders";

    /// <summary>A folder (or the last backup) this long in trouble raises an alert; above the daily MaxAge.</summary>
    public static readonly TimeSpan AlertAfter = TimeSpan.FromHours(48);

    private readonly SemaphoreSlim _gate = new(1, 1);

    public async Task<IReadOnlyList<BackupFolderRecord>> GetAllAsync(CancellationToken ct) => await LoadAsync(ct);

    /// <summary>Stores each folder's outcome: null means written and verified, text is the error.</summary>
    public Task RecordAsync(Dictionary<string, string?> resultsByFolderPath, CancellationToken ct) =>
        UpdateAsync(folders =>
        {
            var now = time.GetUtcNow();
            for (var i = 0; i < folders.Count; i++)
            {
                if (!resultsByFolderPath.TryGetValue(folders[i].Path, out var error)) continue;
                folders[i] = error is null
                    ? folders[i] with { LastOkAtUtc = now, LastErrorAtUtc = null, LastError = null, FailingSinceUtc = null }
                    : folders[i] with { LastErrorAtUtc = now, LastError = error, FailingSinceUtc = folders[i].FailingSinceUtc ?? now };
            }
        }, ct);

    /// <summary>Appends a local folder; one already in the list is left where it is.</summary>
    public Task AddAsync(string path, CancellationToken ct)
    {
        var full = Normalize(path);
        return UpdateAsync(folders =>
        {
            if (!folders.Any(f => BackupPaths.SamePath(f.Path, full)))
                folders.Add(new BackupFolderRecord(full, false));
        }, ct);
    }

    /// <summary>Removes a folder the user added; the automatic folder cannot be removed.</summary>
    public Task RemoveAsync(string path, CancellationToken ct)
    {
        var full = Normalize(path);
        return UpdateAsync(folders =>
        {
            if (folders.RemoveAll(f => !f.IsAuto && BackupPaths.SamePath(f.Path, full)) == 0)
                throw BusinessException.NotFound("backup_folder_not_found", "Qovluq siyahıda yoxdur");
        }, ct);
    }

    /// <summary>The full form of a local, absolute folder path; anything else is refused with the given code.</summary>
    internal static string Normalize(string path, string code = "backup_folder_invalid")
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path.Trim()))
            throw BusinessException.BadRequest(code, "Qovluğun tam yolunu daxil edin");
        var full = BackupPaths.Full(path);
        if (BackupPaths.IsNetworkPath(full)) throw BackupErrors.NetworkPathNotAllowed(code);
        return full;
    }

    private async Task<List<BackupFolderRecord>> LoadAsync(CancellationToken ct)
    {
        var folders = await settings.GetAsync<List<BackupFolderRecord>>(SettingKey, ct) ?? [];
        // The automatic folder follows the configuration: it is put first when missing and
        // re-pointed when the configured path has changed.
        var auto = paths.AutoDirectory;
        var index = folders.FindIndex(f => f.IsAuto);
        if (index < 0) folders.Insert(0, new BackupFolderRecord(auto, true));
        else if (!BackupPaths.SamePath(folders[index].Path, auto)) folders[index] = new BackupFolderRecord(auto, true);
        return folders;
    }

    private async Task UpdateAsync(Action<List<BackupFolderRecord>> change, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var folders = await LoadAsync(ct);
            change(folders);
            await settings.SetAsync(SettingKey, folders, ct);
        }
        finally
        {
            _gate.Release();
        }
    }
}
