/*
 * Starts a fresh program on its own database and checks that health answers ok and setup is needed
 * at first. After AdminAsync creates and signs in the first admin, setup status turns false and a
 * second admin posted anonymously to /api/setup/admin is refused with 409.
 */
using System.Net.Http.Json;
using Xunit;

namespace Norvalix.Tests.Api;

public class StartAndSetupTests
{
    [Fact]
    public async Task Program_starts_migrated_and_the_first_admin_signs_in_with_the_emailed_code()
    {
        using var app = new NorvalixApp("norvalix_test_setup");
        var anonymous = app.CreateClient();
        Assert.Equal("ok", (await NorvalixApp.Json(await anonymous.GetAsync("/api/health"))).GetProperty("status").GetString());
        Assert.True((await NorvalixApp.Json(await anonymous.GetAsync("/api/setup/status"))).GetProperty("needsSetup").GetBoolean());

        var (client, _) = await app.AdminAsync();
        var me = await NorvalixApp.Json(await client.GetAsync("/api/auth/me"));
        Assert.Equal("admin", me.GetProperty("userName").GetString());
        // The same anonymous client is used, so the change comes from the stored admin and not
        // from the caller being signed in.
        Assert.False((await NorvalixApp.Json(await anonymous.GetAsync("/api/setup/status"))).GetProperty("needsSetup").GetBoolean());
        await NorvalixApp.Json(await anonymous.PostAsJsonAsync("/api/setup/admin",
            new { fullName = "İkinci", userName = "ikinci", password = "Parol-12345", email = "b@example.com" }), 409);
    }
}
