using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Norvalix.Api.Licensing;
using Xunit;
using static Norvalix.Tests.NorvalixApp;

namespace Norvalix.Tests.Api;

/// <summary>
/// The program with no licence, its licence server on a port of this class's own, so a test can
/// have the refusing stand-in up or down without meeting another run's stand-in.
/// </summary>
public sealed class LicenseApp() : NorvalixApp("norvalix_test_license")
{
    public const int ServerPort = 5191;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        builder.UseSetting("Norvalix:LicenseServerUrl", $"http://127.0.0.1:{ServerPort}");
    }
}

public sealed class LicenseApiTests(LicenseApp app) : IClassFixture<LicenseApp>
{
    [Fact]
    public async Task Status_trial_activate_and_check_pass_on_the_servers_refusals_and_store_nothing()
    {
        var (client, _) = await app.AdminAsync();
        var status = await NorvalixApp.Json(await client.GetAsync("/api/license/status"));
        Assert.Equal("unlicensed", status.GetProperty("status").GetString());
        Assert.False(status.GetProperty("isWriteAllowed").GetBoolean());
        Assert.True(status.GetProperty("onlineEnabled").GetBoolean());
        Assert.False(string.IsNullOrEmpty(status.GetProperty("machineId").GetString()));
        Assert.Equal(1, status.GetProperty("activeUsers").GetInt32());

        // Server down: the trial answers "unreachable", not a server error.
        Assert.Equal("license_server_unreachable", await Code(await client.PostAsync("/api/license/trial", null), 503));

        using (NorvalixApp.StartStub("license_server.py", LicenseApp.ServerPort,
            "--mailbox", Path.Combine(Path.GetTempPath(), "norvalix-tests", "license-mail")))
        {
            Assert.Equal("trial_used", await Code(await client.PostAsync("/api/license/trial", null), 409));
            // A key typed in lower case with spaces still goes online as a key.
            Assert.Equal("license_key_not_found", await Code(await client.PostAsJsonAsync("/api/license/activate",
                new { licenseText = "wp-481d 7k2m-9qxz" }), 404));
            Assert.Equal("license_no_key", await Code(await client.PostAsync("/api/license/check", null), 400));
        }

        var after = await NorvalixApp.Json(await client.GetAsync("/api/license/status"));
        Assert.Equal("unlicensed", after.GetProperty("status").GetString());
        Assert.True(Absent(after, "licenseKey") && Absent(after, "pendingRequest") && Absent(after, "lastCheckAtUtc"));
        Assert.Equal(401, (int)(await app.CreateClient().PostAsync("/api/license/trial", null)).StatusCode);
    }

    [Fact]
    public async Task Activate_refuses_short_non_keys_and_unsigned_licence_texts_without_asking_the_server()
    {
        // The server is down here: any of these sent online would answer 503.
        var (client, _) = await app.AdminAsync();
        Assert.Equal("license_key_invalid", await Activate(client, "WP-1234", 400));
        Assert.Equal("license_invalid", await Activate(client, "wpl1.abc", 400));
        Assert.Equal("license_invalid", await Activate(client, new string('A', 33), 400));
    }

    [Fact]
    public async Task Without_a_licence_writes_outside_the_exempt_prefixes_get_403_and_the_rest_pass()
    {
        var (client, _) = await app.AdminAsync();
        var refused = await client.PostAsJsonAsync("/api/users", new { });
        Assert.Equal("application/problem+json", refused.Content.Headers.ContentType?.MediaType);
        var problem = await NorvalixApp.Json(refused, 403);
        Assert.Equal("license_not_activated", problem.GetProperty("code").GetString());
        Assert.Equal("Lisenziya aktivləşdirilməyib", problem.GetProperty("title").GetString());
        Assert.Equal("license_not_activated", await Code(await client.DeleteAsync($"/api/users/{Guid.NewGuid()}"), 403));
        // Prefixes match whole segments: /api/licenses is not /api/license.
        Assert.Equal("license_not_activated", await Code(await client.PostAsync("/api/licenses", null), 403));

        await NorvalixApp.Json(await client.GetAsync("/api/users"));
        // Exempt prefixes and writes outside /api reach routing (here: no such route).
        foreach (var path in new[] { "/api/license", "" })
            Assert.Equal(404, (int)(await client.PostAsync($"{path}/no-such-route", null)).StatusCode);
    }

    [Fact]
    public async Task Check_worker_runs_from_the_start_and_without_a_key_waits_six_hours_and_records_no_check()
    {
        var (client, _) = await app.AdminAsync();
        var worker = app.Services.GetRequiredService<LicenseCheckWorker>();
        Assert.False(worker.ExecuteTask!.IsCompleted);
        // No key is stored: the worker keeps the six-hour schedule, not the 2-minute or 30-minute one.
        Assert.Equal(LicenseCheckWorker.Interval, await worker.RunOnceAsync(CancellationToken.None));
        Assert.True(Absent(await NorvalixApp.Json(await client.GetAsync("/api/license/status")), "lastCheckAtUtc"));
    }

    static async Task<string?> Activate(HttpClient client, string text, int status) =>
        await Code(await client.PostAsJsonAsync("/api/license/activate", new { licenseText = text }), status);

    static bool Absent(JsonElement body, string name) =>
        !body.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null;
}
