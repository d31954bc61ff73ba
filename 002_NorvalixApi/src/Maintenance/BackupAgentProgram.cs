/*
 * Runs the backup agent as a hosted Windows service. RunAsync first works out where the agent's
 * JSON file lives. It then registers that file, the system clock, the runner and a named HTTP
 * client as singletons, adds the worker that drives the runner, and blocks until the host stops.
 */
using System.Net.Http.Headers;
using Norvalix.Api.Infrastructure;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Norvalix.Api.Maintenance;

/// <summary>
/// Proqramın <c>backup-agent</c> əmri ilə işləyən nüsxə agenti.
/// </summary>
public static class BackupAgentProgram
{
    public const string Command = "backup-agent";

    /// <summary>Windows xidmətinin adı (məs. <c>sc start</c> üçün).</summary>
    public const string ServiceName = "DaldaBexNusxe";

    public const string ConfigEnvironmentVariable = "DALDABEX_AGENT_CONFIG";

    public static string DefaultConfigPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "DaldaBex",
            "agent.json");

    /// <summary>Konfiqurasiya faylının yolunu (<c>--config</c>, mühit dəyişəni və ya standart yol)
    /// müəyyən edir və agenti Windows xidməti kimi işə salır.</summary>
    public static async Task<int> RunAsync(string[] args)
    {
        // A --config value beats the environment variable, which beats the default path. A
        // --config given as the last argument, with nothing after it, is ignored, and the
        // environment variable is tried instead.
        var config = DefaultConfigPath;
        var index = Array.IndexOf(args, "--config");
        if (index >= 0 && index + 1 < args.Length)
        {
            // Relative paths are turned into full paths here, against the current directory at
            // startup.
            config = Path.GetFullPath(args[index + 1]);
        }
        else
        {
            var value = Environment.GetEnvironmentVariable(ConfigEnvironmentVariable);
            if (value is { Length: > 0 })
            {
                config = Path.GetFullPath(value);
            }
        }

        // Empty Args keeps the agent's own flags, such as --config, out of the host configuration.
        // The content root is the executable's folder, not the current directory.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = [],
            ContentRootPath = AppContext.BaseDirectory,
        });

        builder.Services.AddWindowsService(options => options.ServiceName = ServiceName);

        builder.Services.AddSingleton(TimeProvider.System);
        builder.Services.AddSingleton(new BackupAgentConfigFile(config));
        builder.Services.AddSingleton<BackupAgentRunner>();

        builder.Services.AddHttpClient(BackupAgentRunner.HttpClientName, client =>
        {
            // Each request through this client may take up to thirty minutes.
            client.Timeout = TimeSpan.FromMinutes(30);
            client.DefaultRequestHeaders.UserAgent.ParseAdd(
                "DaldaBex-Agent/" + AppInfo.Version);
        });

        builder.Services.AddHostedService<BackupAgentWorker>();

        using var host = builder.Build();
        // Returns only after the host shuts down, and then always with exit code 0.
        await host.RunAsync();
        return 0;
    }
}
