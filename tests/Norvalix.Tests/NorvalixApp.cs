using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.JsonWebTokens;
using Norvalix.Tests.Data;
using Xunit;

// The test classes share one PostgreSQL server and the stand-ins' fixed ports, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Norvalix.Tests;

/// <summary>
/// The program as Program.cs builds it, on its own fresh database, with OTP codes echoed (the
/// program's own test option) and the licence server pointed at the local stand-in's port.
/// </summary>
public class NorvalixApp(string database) : WebApplicationFactory<Program>
{
    public const int LicenseServerPort = 5181;
    public const int TelegramPort = 5182;
    public const string AdminPassword = "Admin-Parol-123";

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:Default", TestDatabase.CreateAsync(database).GetAwaiter().GetResult());
        builder.UseSetting("Norvalix:Jwt:SigningKey", "tests-only-signing-key-0123456789abcdef");
        builder.UseSetting("Norvalix:Otp:FakeDelivery", "true");
        builder.UseSetting("Norvalix:Otp:ExposeCodeForTests", "true");
        builder.UseSetting("Norvalix:LicenseServerUrl", $"http://127.0.0.1:{LicenseServerPort}");
        builder.UseSetting("Norvalix:Backup:DataDirectory", Path.Combine(Path.GetTempPath(), "norvalix-tests", database));
    }

    private Task<(HttpClient Client, ClaimsPrincipal User)>? admin;

    /// <summary>The first admin, made once for the app through api/setup and signed in with the e-mailed code.</summary>
    public Task<(HttpClient Client, ClaimsPrincipal User)> AdminAsync() => admin ??= CreateAdminAsync();

    private async Task<(HttpClient Client, ClaimsPrincipal User)> CreateAdminAsync()
    {
        var client = CreateClient();
        var started = await Json(await client.PostAsJsonAsync("/api/setup/admin",
            new { fullName = "Baş Admin", userName = "admin", password = AdminPassword, email = "admin@example.com", phone = "+994501234567" }));
        var login = await Json(await client.PostAsJsonAsync("/api/auth/otp/verify",
            new { challengeId = started.GetProperty("challengeId").GetGuid(), code = started.GetProperty("debugCode").GetString() }));
        Bearer(client, login);
        var claims = new JsonWebTokenHandler().ReadJsonWebToken(login.GetProperty("accessToken").GetString()!).Claims;
        return (client, new ClaimsPrincipal(new ClaimsIdentity(claims, "Bearer", "name", "role")));
    }

    /// <summary>Puts the access token of a sign-in answer into the client's header.</summary>
    public static void Bearer(HttpClient client, JsonElement login) =>
        client.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", login.GetProperty("accessToken").GetString());

    /// <summary>
    /// A controller from the program's container, for writes behind the licence gate: the action
    /// runs as the routed endpoint would after the middleware.
    /// </summary>
    public async Task<TResult> Call<TController, TResult>(ClaimsPrincipal user, Func<TController, Task<TResult>> action)
        where TController : ControllerBase
    {
        using var scope = Services.CreateScope();
        var controller = ActivatorUtilities.CreateInstance<TController>(scope.ServiceProvider);
        controller.ControllerContext = new ControllerContext
        {
            HttpContext = new DefaultHttpContext { RequestServices = scope.ServiceProvider, User = user },
        };
        return await action(controller);
    }

    /// <summary>Reads a response body as JSON after checking its status.</summary>
    public static async Task<JsonElement> Json(HttpResponseMessage response, int status = 200)
    {
        var body = await response.Content.ReadAsStringAsync();
        Assert.True((int)response.StatusCode == status, $"{(int)response.StatusCode}: {body}");
        return body.Length == 0 ? default : JsonDocument.Parse(body).RootElement.Clone();
    }

    /// <summary>The code of a problem response after checking its status.</summary>
    public static async Task<string?> Code(HttpResponseMessage response, int status) =>
        (await Json(response, status)).GetProperty("code").GetString();

    /// <summary>Starts a stand-in from stubs/ on 127.0.0.1; dispose it to stop it.</summary>
    public static Stub StartStub(string script, int port, params string[] args)
    {
        var root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(SourceFile())!, "..", ".."));
        var process = Process.Start(new ProcessStartInfo("python3",
            [Path.Combine(root, "stubs", script), "--port", port.ToString(), .. args]) { RedirectStandardOutput = true })!;
        process.BeginOutputReadLine();
        for (var i = 0; i < 50; i++)
        {
            try { using var tcp = new System.Net.Sockets.TcpClient("127.0.0.1", port); return new Stub(process); }
            catch (System.Net.Sockets.SocketException) { Thread.Sleep(100); }
        }
        throw new InvalidOperationException($"{script} did not start");
    }

    /// <summary>A running stand-in; disposing it stops the process and waits until its port is free.</summary>
    public sealed class Stub(Process process) : IDisposable
    {
        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
            process.Dispose();
        }
    }

    static string SourceFile([System.Runtime.CompilerServices.CallerFilePath] string path = "") => path;
}
