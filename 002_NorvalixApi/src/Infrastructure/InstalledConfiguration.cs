/*
 * In Production only, adds a JSON configuration file taken from the path in an environment
 * variable, or from a fixed location under the common application data folder. The file source is
 * inserted directly before the last environment-variable source that has no prefix. As a result,
 * environment variables still override the file's values, and the file overrides earlier sources.
 * Without such a source, the file is appended and overrides everything before it.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;

namespace Norvalix.Api.Infrastructure;

public static class InstalledConfiguration
{
    public const string EnvironmentVariable = "DALDABEX_CONFIG";

    public static string DefaultPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "DaldaBex", "daldabex.json");

    public static void Add(WebApplicationBuilder builder)
    {
        if (!builder.Environment.IsProduction()) return;

        var explicitPath = Environment.GetEnvironmentVariable(EnvironmentVariable);
        var path = string.IsNullOrWhiteSpace(explicitPath) ? DefaultPath : Path.GetFullPath(explicitPath.Trim());
        // A missing default file is skipped silently, but a missing file at an explicitly given
        // path stops startup.
        if (!File.Exists(path))
        {
            if (!string.IsNullOrWhiteSpace(explicitPath))
                throw new FileNotFoundException($"{EnvironmentVariable} mühit dəyişənindəki konfiqurasiya faylı tapılmadı: {path}", path);
            return;
        }

        var source = new Microsoft.Extensions.Configuration.Json.JsonConfigurationSource
        {
            Path = path,
            Optional = false,
            ReloadOnChange = false
        };
        // Sets the source's file provider from the absolute path so it can read the file.
        source.ResolveFileProvider();

        var sources = builder.Configuration.Sources;
        var environmentIndex = -1;
        // The loop keeps overwriting the index, so the last unprefixed environment source wins.
        for (var index = 0; index < sources.Count; index++)
            if (sources[index] is Microsoft.Extensions.Configuration.EnvironmentVariables.EnvironmentVariablesConfigurationSource env
                && string.IsNullOrEmpty(env.Prefix))
                environmentIndex = index;

        if (environmentIndex >= 0) sources.Insert(environmentIndex, source);
        else sources.Add(source);
    }
}
