using System.Text.Json;

namespace Norvalix.Api.Maintenance;

/// <summary>
/// Agentin faylı: yazılarkən fayl yarım qalmasın deyə əvvəl <c>.tmp</c>-yə yazılır, sonra
/// əsl faylın yerinə keçirilir.
/// </summary>
public sealed class BackupAgentConfigFile(string path)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.General)
    {
        WriteIndented = true,
    };

    public string Path { get; } = path;

    public BackupAgentConfig Load()
    {
        if (!File.Exists(Path))
        {
            return new BackupAgentConfig();
        }

        try
        {
            // A file holding JSON null also comes back as defaults rather than null, so callers
            // never check for null.
            return JsonSerializer.Deserialize<BackupAgentConfig>(File.ReadAllText(Path), Json)
                ?? new BackupAgentConfig();
        }
        catch (JsonException)
        {
            // Yarım qalmış və ya pozulmuş fayl — boş konfiqurasiya ilə davam edirik.
            return new BackupAgentConfig();
        }
    }

    public void Save(BackupAgentConfig config)
    {
        // GetFullPath makes sure a bare file name still yields a directory to create.
        var directory = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path));
        if (directory is not null)
        {
            Directory.CreateDirectory(directory);
        }

        // Eyni qovluqda ki, yerdəyişmə eyni diskdə olsun; oxuyan yarım yazılanı görməsin.
        var temp = Path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(config, Json));
        // Overwrite replaces the old file in one rename; without the temp file a crash mid-write
        // would leave truncated JSON, which Load turns into an empty config.
        File.Move(temp, Path, overwrite: true);
    }
}
