/*
 * Resolves backup folders, key file, dump tools and limits from the live options and the host
 * environment. Every property re-reads CurrentValue, so a changed setting takes effect on its next
 * read. Blank or whitespace settings fall back to defaults under DataDirectory. Outside
 * production, some test overrides are honoured, while production always uses the built-in recovery
 * key and iteration count. Static helpers normalise and compare paths for the callers.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Norvalix.Api.Options;

namespace Norvalix.Api.Maintenance;

/// <summary>ehtiyat nüsxə faylları və qovluqları - tək yerdən.</summary>
public sealed class BackupPaths(IOptionsMonitor<NorvalixOptions> options, IHostEnvironment environment)
{
    public const string AutoFolderName = "WolkPos-Nüsxə";
    /// <summary>
    /// Built-in recovery public key, used in production and whenever no test override is set.
    /// </summary>
    private const string DefaultRecoveryPublicKeyPem = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEyo7w2yqdwJ22ZEMy9j4wo+yW0scu\nwoi/iU1Ikany/eJJbEmZBPCQ1gwBQIfVKbuT6+r7SJkTDccnDW4FKmkhEA==\n-----END PUBLIC KEY-----";
    private const int DefaultPasswordIterations = 600_000;
    /// <summary>
    /// Read through CurrentValue on each access, not cached, so reloaded configuration is seen.
    /// </summary>
    private BackupOptions Settings => options.CurrentValue.Backup;
    private bool AllowsTestSettings => !environment.IsProduction();
    public bool Enabled => Settings.Enabled;
    /// <summary>
    /// Every other default path hangs off this, so an override here moves the key file, backup
    /// folder and uploads together.
    /// </summary>
    public string DataDirectory => Clean(Settings.DataDirectory)
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WolkPos");
    public string KeyFile => Clean(Settings.KeyFile) ?? Path.Combine(DataDirectory, "backup-key.bin");
    public string LegacyDirectory => Clean(Settings.Directory) ?? Path.Combine(DataDirectory, "backups");
    /// <summary>yüklənən faylların qovluğu.</summary>
    public string UploadDirectory => Path.Combine(DataDirectory, "uploads");
    /// <summary>
    /// Passed through Full, so relative settings resolve against the current directory and trailing
    /// separators are dropped.
    /// </summary>
    public string AutoDirectory => Full(Clean(Settings.AutoDirectory) ?? DefaultAutoDirectory());
    public string PgDump => Clean(Settings.PgDumpPath) ?? "pg_dump";
    /// <summary>
    /// Example: PgDumpPath "C:\pg\bin\pg_dump.exe" with no PgRestorePath gives
    /// "C:\pg\bin\pg_restore.exe" on Windows; a bare "pg_dump" has an empty directory and falls
    /// back to "pg_restore".
    /// </summary>
    public string PgRestore => Clean(Settings.PgRestorePath)
        ?? (Clean(Settings.PgDumpPath) is string dump && Path.GetDirectoryName(dump) is { Length: > 0 } directory
            ? Path.Combine(directory, OperatingSystem.IsWindows() ? "pg_restore.exe" : "pg_restore")
            : "pg_restore");
    /// <summary>
    /// A bare tool name counts as available without checking; only a rooted path must exist on
    /// disk.
    /// </summary>
    public bool RestoreAvailable => Enabled && (!Path.IsPathRooted(PgRestore) || File.Exists(PgRestore));
    /// <summary>Windows-da açar DPAPI ilə qorunur; sınaq mühitində açıq fayla icazə verilə bilər.</summary>
    public bool ProtectKeyWithDpapi => OperatingSystem.IsWindows()
        && (!AllowsTestSettings || !Settings.PlainKeyFile);
    public bool ScanDrives => Settings.ScanDrives;
    /// <summary>
    /// Zero or negative settings become 1 minute.
    /// </summary>
    public int TimeoutMinutes => Math.Max(1, Settings.TimeoutMinutes);
    /// <summary>köhnə saxlama ayarı (gün).</summary>
    public int LegacyKeepDays => Settings.KeepDays;
    /// <summary>standart saxlama siyasəti.</summary>
    public int DefaultKeepDaily => Math.Max(0, Settings.KeepDaily);
    /// <summary>
    /// A negative count is treated as 0.
    /// </summary>
    public int DefaultKeepMonthly => Math.Max(0, Settings.KeepMonthly);
    /// <summary>
    /// Clamped to 0–600 seconds, so 900 gives 10 minutes and -5 gives zero.
    /// </summary>
    public TimeSpan ShiftDebounce => TimeSpan.FromSeconds(Math.Clamp(Settings.ShiftDebounceSeconds, 0, 600));
    public string RecoveryPublicKeyPem => AllowsTestSettings && !string.IsNullOrEmpty(Settings.RecoveryPublicKeyPem)
        ? Settings.RecoveryPublicKeyPem
        : DefaultRecoveryPublicKeyPem;
    /// <summary>
    /// Outside production a set value has a floor, so 5,000 becomes 100,000. In production the
    /// default always wins.
    /// </summary>
    public int PasswordIterations => AllowsTestSettings && Settings.PasswordIterations is int iterations
        ? Math.Max(100_000, iterations)
        : DefaultPasswordIterations;

    /// <summary>
    /// On Windows it prefers the root of a ready fixed D: drive. Drive errors are swallowed, and
    /// the fallback is the system drive root, or "C:\" if that cannot be read.
    /// </summary>
    public static string DefaultAutoDirectory()
    {
        if (OperatingSystem.IsWindows())
        {
            try
            {
                var disk = new DriveInfo("D");
                if (disk.IsReady && disk.DriveType == DriveType.Fixed)
                    return Path.Combine(disk.RootDirectory.FullName, AutoFolderName);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException) { }
            return Path.Combine(Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\", AutoFolderName);
        }
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), AutoFolderName);
    }

    public static string Full(string path)
    {
        // Example: " C:\data\ " becomes "C:\data", but "C:\" keeps its separator because it is
        // only the root.
        var full = Path.GetFullPath(path.Trim());
        var root = Path.GetPathRoot(full);
        return full.Length <= (root?.Length ?? 0)
            ? full
            : full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    /// <summary>
    /// Both sides go through Full, so "C:\Data\" and "c:\data" match on Windows; elsewhere the
    /// comparison is case-sensitive.
    /// </summary>
    public static bool SamePath(string a, string b) =>
        string.Equals(Full(a), Full(b), OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    /// <summary>
    /// Only checks the UNC-style prefix, so it expects a path already made full.
    /// </summary>
    public static bool IsNetworkPath(string fullPath) =>
        fullPath.StartsWith(@"\\", StringComparison.Ordinal) || fullPath.StartsWith("//", StringComparison.Ordinal);

    /// <summary>
    /// Maps null, empty and whitespace to null, so the ?? fallbacks above apply.
    /// </summary>
    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
