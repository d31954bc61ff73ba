/*
 * Drives the API end to end, over HTTP clients and by calling UsersController directly, to check
 * sign-in, lockout, one-time codes, password recovery, refresh-token rotation and user and role
 * administration. AuthCoreApp adds the steps the tests share: creating users as the admin, logging
 * in, and turning controller results into JSON after a status check. AuthApp and UsersApp give
 * each test class its own database as an xUnit class fixture, so users made by one test remain for
 * the others in that class, and each test therefore picks a user name of its own. Where a test
 * needs a one-time code, it reads the code the server put in the response's debugCode field.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Norvalix.Api.Auth;
using Norvalix.Api.Contracts;
using Norvalix.Api.Controllers;
using Norvalix.Api.Data;
using Norvalix.Api.Maintenance;
using Xunit;
using static Norvalix.Tests.Api.AuthCoreApp;
using static Norvalix.Tests.NorvalixApp;

namespace Norvalix.Tests.Api;

/// <summary>The program with its first admin, and the account steps the tests share.</summary>
public abstract class AuthCoreApp(string database) : NorvalixApp(database)
{
    /// <summary>
    /// The starting password of every account made by UserAsync and the default for Login and
    /// SignedInAsync; a test that changes a password must pass the new one explicitly.
    /// </summary>
    public const string Password = "Kassa-Parol-1";
    /// <summary>An active user made by the admin through api/users.</summary>
    public async Task<Guid> UserAsync(string userName, string role = "cashier", string? email = null)
    {
        // Only the second element is used; it carries the admin's claims, because the user is
        // created by invoking the controller directly rather than over HTTP.
        var (_, user) = await AdminAsync();
        // Body requires status 201 before the id is read. The role becomes a one-element role
        // list, the phone is always the same fixed number, and the email stays null unless the
        // caller gives one.
        return Body(await Call<UsersController, IActionResult>(user, c => c.Create(
            new CreateUserRequest("Test " + userName, userName, Password, [role], email, "+994501112233"), default)), 201)
            .GetProperty("id").GetGuid();
    }

    /// <summary>A users/roles action run by the admin (writes there sit behind the licence gate).</summary>
    public async Task<IActionResult> Users(Func<UsersController, Task<IActionResult>> action) =>
        await Call<UsersController, IActionResult>((await AdminAsync()).User, action);

    /// <summary>
    /// No status check happens here; callers hand the response to Json together with the status
    /// they expect, so one helper serves both failed and successful logins.
    /// </summary>
    public static Task<HttpResponseMessage> Login(HttpClient client, string userName, string password = Password) =>
        client.PostAsJsonAsync("/api/auth/login", new { userName, password });

    /// <summary>A browser signed in as the user, its access token in the header.</summary>
    public async Task<HttpClient> SignedInAsync(string userName, string password = Password)
    {
        var client = CreateClient();
        // Bearer takes the access token from the login JSON, so this helper only suits accounts
        // whose login returns tokens directly; a fresh browser for the admin gets an otp challenge
        // instead, as the new-browser test shows.
        Bearer(client, await Json(await Login(client, userName, password)));
        return client;
    }

    /// <summary>A controller result as the JSON the client would read, after checking its status.</summary>
    public static JsonElement Body(IActionResult result, int status = 200)
    {
        // A result that reports no status code counts as 200, so a plain success passes the
        // default check while, for example, a 409 conflict passed with status 201 fails the
        // assertion.
        Assert.Equal(status, (result as IStatusCodeActionResult)?.StatusCode ?? 200);
        // Serializes with web defaults (camelCase), so tests read names like "isActive". A result
        // without a value, such as a 204, gives a default JsonElement, which must not be read
        // further.
        return result is ObjectResult { Value: { } value } ? JsonSerializer.SerializeToElement(value, JsonSerializerOptions.Web) : default;
    }

    /// <summary>
    /// GetProperty throws when the body has no "code" member, so this fits only error bodies that
    /// carry one.
    /// </summary>
    public static string? Code(JsonElement problem) => problem.GetProperty("code").GetString();
}

/// <summary>
/// The two fixtures use different database names, so user names and admins in one test class never
/// collide with the other's.
/// </summary>
public sealed class AuthApp() : AuthCoreApp("norvalix_test_auth");

public sealed class UsersApp() : AuthCoreApp("norvalix_test_users");

public class AuthTests(AuthApp app) : IClassFixture<AuthApp>
{
    [Fact]
    public async Task Wrong_passwords_lock_the_account_until_an_admin_reset_that_must_be_changed()
    {
        var id = await app.UserAsync("kilid");
        var client = app.CreateClient();
        // Four wrong passwords in a row must report attemptsLeft as 4, 3, 2 and then 1, each
        // answered with 401.
        for (var left = 4; left >= 1; left--)
        {
            Assert.Equal(left, (await Json(await Login(client, "kilid", "Sehv-parol"), 401)).GetProperty("attemptsLeft").GetInt32());
        }
        // The fifth wrong password switches the answer to 423 locked_out instead of another 401.
        Assert.Equal("locked_out", Code(await Json(await Login(client, "kilid", "Sehv-parol"), 423)));
        // Even the right password is now refused, so the lock holds regardless of which password
        // is sent.
        Assert.Equal("locked_out", Code(await Json(await Login(client, "kilid"), 423)));

        var (adminClient, _) = await app.AdminAsync();
        // The admin's user list shows the lock; the reset below both sets a temporary password and
        // clears isLockedOut.
        var listed = (await Json(await adminClient.GetAsync("/api/users"))).EnumerateArray().Single(u => u.GetProperty("id").GetGuid() == id);
        Assert.True(listed.GetProperty("isLockedOut").GetBoolean());
        var reset = Body(await app.Users(c => c.ResetPassword(id, new ResetPasswordRequest("Muveqqeti-1"), default)));
        Assert.False(reset.GetProperty("isLockedOut").GetBoolean());

        // The admin's password opens only the way to a new one.
        var signedIn = await app.SignedInAsync("kilid", "Muveqqeti-1");
        // Sign-in with the temporary password succeeds, but other endpoints answer 403
        // password_change_required until the change below is done.
        Assert.Equal("password_change_required", Code(await Json(await signedIn.GetAsync("/api/license/status"), 403)));
        // The current password is checked first: a wrong one gives 400 wrong_password and changes
        // nothing.
        Assert.Equal("wrong_password", Code(await Json(await signedIn.PostAsJsonAsync("/api/auth/change-password",
            new { currentPassword = "Sehv-parol", newPassword = "Oz-Parolum-1" }), 400)));
        var changed = await Json(await signedIn.PostAsJsonAsync("/api/auth/change-password",
            new { currentPassword = "Muveqqeti-1", newPassword = "Oz-Parolum-1" }));
        Assert.False(changed.GetProperty("user").GetProperty("mustChangePassword").GetBoolean());
        // The change response carries a new token, which replaces the header before the status
        // endpoint is called again and now succeeds.
        Bearer(signedIn, changed);
        await Json(await signedIn.GetAsync("/api/license/status"));
    }

    [Fact]
    public async Task Admin_on_a_new_browser_confirms_an_emailed_code_and_the_browser_is_then_trusted()
    {
        await app.AdminAsync();
        // A fresh client is a new device for the admin, so the password alone gives an otp
        // challenge with purpose newDevice rather than tokens.
        var browser = app.CreateClient();
        var challenge = await Json(await Login(browser, "admin", AdminPassword));
        Assert.Equal(("otp", "newDevice"), (challenge.GetProperty("status").GetString(), challenge.GetProperty("purpose").GetString()));
        var id = challenge.GetProperty("challengeId").GetGuid();
        // A wrong code costs one attempt and leaves 4, after which the correct code from debugCode
        // is still accepted.
        Assert.Equal(4, (await Json(await browser.PostAsJsonAsync("/api/auth/otp/verify", new { challengeId = id, code = "1234567" }), 400))
            .GetProperty("attemptsLeft").GetInt32());
        await Json(await browser.PostAsJsonAsync("/api/auth/otp/verify", new { challengeId = id, code = challenge.GetProperty("debugCode").GetString() }));

        // The same client, having passed the code, now logs in with status ok and no challenge.
        Assert.Equal("ok", (await Json(await Login(browser, "admin", AdminPassword))).GetProperty("status").GetString());
    }

    [Fact]
    public async Task Unverified_admin_address_can_be_changed_during_verification_and_only_the_new_code_counts()
    {
        // This admin has an email that is not yet verified, so the first login gives a verifyEmail
        // challenge that permits changing the address.
        await app.UserAsync("admin2", "admin", "ikinci@example.com");
        var browser = app.CreateClient();
        var first = await Json(await Login(browser, "admin2"));
        Assert.Equal("verifyEmail", first.GetProperty("purpose").GetString());
        Assert.True(first.GetProperty("canChangeEmail").GetBoolean());
        var id = first.GetProperty("challengeId").GetGuid();

        // Asking for a resend right after the first code is refused with 429 otp_resend_too_soon.
        Assert.Equal("otp_resend_too_soon", Code(await Json(await browser.PostAsJsonAsync("/api/auth/otp/resend", new { challengeId = id }), 429)));
        // An address already used by the first admin is refused with 409 email_taken.
        Assert.Equal("email_taken", Code(await Json(await browser.PostAsJsonAsync("/api/auth/otp/change-email",
            new { challengeId = id, email = "admin@example.com" }), 409)));
        var moved = await Json(await browser.PostAsJsonAsync("/api/auth/otp/change-email", new { challengeId = id, email = "yeni@example.com" }));
        // The mask keeps the first letter of the local part and the domain, hiding the rest behind
        // ***.
        Assert.Equal("y***@example.com", moved.GetProperty("emailMasked").GetString());

        // After the address change, the first code, sent to the old address, is rejected with 400.
        await Json(await browser.PostAsJsonAsync("/api/auth/otp/verify", new { challengeId = id, code = first.GetProperty("debugCode").GetString() }), 400);
        var login = await Json(await browser.PostAsJsonAsync("/api/auth/otp/verify", new { challengeId = id, code = moved.GetProperty("debugCode").GetString() }));
        Assert.Equal("yeni@example.com", login.GetProperty("user").GetProperty("email").GetString());
        Assert.True(login.GetProperty("user").GetProperty("emailVerified").GetBoolean());
        // Verifying the new address completes the login, marks the email verified and hands out a
        // 19-character recovery code.
        Assert.Equal(19, login.GetProperty("recoveryCode").GetString()!.Length);
    }

    [Fact]
    public async Task Forgotten_password_is_reset_with_a_code_sent_to_the_verified_address_only()
    {
        await app.UserAsync("unutqan");
        var anonymous = app.CreateClient();
        // No verified address yet: the answer looks the same, but no code exists that fits it.
        var blind = await Json(await anonymous.PostAsJsonAsync("/api/auth/forgot-password/email", new { userNameOrEmail = "unutqan" }));
        Assert.False(blind.TryGetProperty("debugCode", out _));
        Assert.Equal("otp_invalid", Code(await Json(await anonymous.PostAsJsonAsync("/api/auth/forgot-password/reset",
            new { challengeId = blind.GetProperty("challengeId").GetGuid(), code = "000000", newPassword = "Yeni-Parol-5" }), 400)));

        var account = await app.SignedInAsync("unutqan");
        // Saving a new email leaves it unverified; verify-email then starts a challenge that the
        // ordinary otp/verify endpoint completes.
        var me = await Json(await account.PutAsJsonAsync("/api/auth/me/contact", new { email = "unutqan@example.com", phone = "050 111 22 33" }));
        Assert.False(me.GetProperty("emailVerified").GetBoolean());
        var verify = await Json(await account.PostAsync("/api/auth/me/verify-email", null));
        Assert.True((await Json(await account.PostAsJsonAsync("/api/auth/otp/verify", new
        {
            challengeId = verify.GetProperty("challengeId").GetGuid(), code = verify.GetProperty("debugCode").GetString(),
        }))).GetProperty("user").GetProperty("emailVerified").GetBoolean());

        // The address is given in a different case from the one saved and still matches the
        // account.
        var started = await Json(await anonymous.PostAsJsonAsync("/api/auth/forgot-password/email", new { userNameOrEmail = "UNUTQAN@example.com" }));
        var challengeId = started.GetProperty("challengeId").GetGuid();
        // A wrong code does not end the challenge; the right code afterwards resets the password
        // with 204.
        await Json(await anonymous.PostAsJsonAsync("/api/auth/forgot-password/reset", new { challengeId, code = "000000", newPassword = "Yeni-Parol-5" }), 400);
        await Json(await anonymous.PostAsJsonAsync("/api/auth/forgot-password/reset",
            new { challengeId, code = started.GetProperty("debugCode").GetString(), newPassword = "Yeni-Parol-5" }), 204);

        // The old password now fails with 401 and the new one signs in.
        await Json(await Login(anonymous, "unutqan"), 401);
        await Json(await Login(anonymous, "unutqan", "Yeni-Parol-5"));
    }

    [Fact]
    public async Task Recovery_code_sets_a_new_password_once_and_language_is_kept()
    {
        await app.UserAsync("berpa");
        var account = await app.SignedInAsync("berpa");
        // Making a recovery code requires the current password.
        var code = (await Json(await account.PostAsJsonAsync("/api/auth/me/recovery-code", new { currentPassword = Password })))
            .GetProperty("recoveryCode").GetString()!;
        // An unknown language is refused with 400; "RU" is accepted and read back as "ru".
        Assert.Equal("unsupported_language", Code(await Json(await account.PutAsJsonAsync("/api/auth/me/language", new { language = "xx" }), 400)));
        await Json(await account.PutAsJsonAsync("/api/auth/me/language", new { language = "RU" }), 204);
        var me = await Json(await account.GetAsync("/api/auth/me"));
        Assert.Equal(("ru", true), (me.GetProperty("preferredLanguage").GetString(), me.GetProperty("hasRecoveryCode").GetBoolean()));

        var anonymous = app.CreateClient();
        // The recovery code is accepted in lower case; the answer carries a new recovery code that
        // differs from the one just used.
        var recovered = await Json(await anonymous.PostAsJsonAsync("/api/auth/recover",
            new { userName = "berpa", recoveryCode = code.ToLowerInvariant(), newPassword = "Berpa-Parol-1" }));
        Assert.NotEqual(code, recovered.GetProperty("recoveryCode").GetString());
        // The used code is refused afterwards with invalid_recovery_code, so each code works once.
        Assert.Equal("invalid_recovery_code", Code(await Json(await anonymous.PostAsJsonAsync("/api/auth/recover",
            new { userName = "berpa", recoveryCode = code, newPassword = "Basqa-Parol-1" }), 400)));
        await Json(await Login(anonymous, "berpa", "Berpa-Parol-1"));
    }

    [Fact]
    public async Task Refresh_rotates_the_cookie_and_a_replay_after_the_grace_ends_every_session()
    {
        await app.UserAsync("sessiya");
        var (a, b) = (app.CreateClient(), app.CreateClient());
        // The raw value of the first refresh cookie is kept for the replays below.
        var first = RefreshCookie(await Login(a, "sessiya"));
        // A second, separate session for the same user, used to show that a detected replay ends
        // sessions other than the replayed one.
        await Json(await Login(b, "sessiya"));
        // This refresh rotates a's cookie, revoking the value held in first.
        await Json(await a.PostAsync("/api/auth/refresh", null));
        // A second tab refreshing with the same cookie at the same moment still passes.
        await Json(await Replay(first));

        // The same cookie half a minute after its rotation is a stolen one: every session ends.
        using (var scope = app.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<NorvalixDbContext>();
            // Tokens are stored as hashes, so the row is found by hashing the raw cookie value
            // with TokenService.HashRefreshToken.
            var token = await db.RefreshTokens.SingleAsync(t => t.TokenHash == TokenService.HashRefreshToken(first));
            // Moving the revocation time back 31 seconds puts the rotation outside the grace
            // without making the test wait.
            token.RevokedAtUtc -= TimeSpan.FromSeconds(31);
            await db.SaveChangesAsync();
        }
        Assert.Equal("session_expired", Code(await Json(await Replay(first), 401)));
        // Session b, which was never replayed, now fails to refresh too, and so does a's rotated
        // session.
        await Json(await b.PostAsync("/api/auth/refresh", null), 401);
        await Json(await a.PostAsync("/api/auth/refresh", null), 401);
    }

    [Fact]
    public async Task Changing_the_password_ends_the_other_sessions_and_logout_ends_this_one()
    {
        await app.UserAsync("parol");
        var other = app.CreateClient();
        await Json(await Login(other, "parol"));
        var account = await app.SignedInAsync("parol");
        // Setting the current password again is refused with 400 same_password.
        Assert.Equal("same_password", Code(await Json(await account.PostAsJsonAsync("/api/auth/change-password",
            new { currentPassword = Password, newPassword = Password }), 400)));
        await Json(await account.PostAsJsonAsync("/api/auth/change-password", new { currentPassword = Password, newPassword = "Yeni-Parol-7" }));

        // The other session's refresh fails after the change, while this session still refreshes
        // and its rotated cookie is kept for the replay.
        await Json(await other.PostAsync("/api/auth/refresh", null), 401);
        var cookie = RefreshCookie(await account.PostAsync("/api/auth/refresh", null));
        await Json(await account.PostAsync("/api/auth/logout", null), 204);
        // After logout, refreshing this session fails with 401.
        await Json(await account.PostAsync("/api/auth/refresh", null), 401);
        // The logged-out cookie is not taken back inside the rotation grace either.
        await Json(await Replay(cookie), 401);
        // The old password no longer signs in.
        await Json(await Login(other, "parol"), 401);
    }

    /// <summary>
    /// Finds the Set-Cookie header that starts with the cookie name and "=", cuts it at the first
    /// ";" to drop the attributes, and skips the name and "=". For "name=abc; path=/" this gives
    /// "abc". First throws when no such cookie was set.
    /// </summary>
    private static string RefreshCookie(HttpResponseMessage login) =>
        login.Headers.GetValues("Set-Cookie").First(c => c.StartsWith(Norvalix.Api.Auth.RefreshCookie.Name + "="))
            .Split(';')[0][(Norvalix.Api.Auth.RefreshCookie.Name.Length + 1)..];

    private Task<HttpResponseMessage> Replay(string cookie)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/auth/refresh");
        request.Headers.Add("Cookie", $"{Norvalix.Api.Auth.RefreshCookie.Name}={cookie}");
        // A client with HandleCookies off sends exactly the given Cookie header instead of a
        // cookie jar's current value, so a value that has already been rotated can be presented
        // again.
        return app.CreateClient(new WebApplicationFactoryClientOptions { HandleCookies = false }).SendAsync(request);
    }
}

public class UsersTests(UsersApp app) : IClassFixture<UsersApp>
{
    [Fact]
    public async Task Registration_waits_for_approval_and_a_rejected_one_is_gone()
    {
        var (adminClient, _) = await app.AdminAsync();
        var anonymous = app.CreateClient();
        // Self-registration answers 201 with status pending; the account cannot sign in until
        // approved.
        Assert.Equal("pending", (await Json(await anonymous.PostAsJsonAsync("/api/auth/register",
            new { fullName = "Yeni İşçi", userName = "yeni", password = Password, phone = "+994551234567" }), 201)).GetProperty("status").GetString());
        await Json(await anonymous.PostAsJsonAsync("/api/auth/register",
            new { fullName = "Rədd", userName = "redd", password = Password, phone = "+994551234568" }), 201);
        Assert.Equal("pending_approval", Code(await Json(await Login(anonymous, "yeni"), 403)));
        // User names are compared case-insensitively: "YENI" collides with "yeni".
        Assert.Equal("username_taken", Code(await Json(await anonymous.PostAsJsonAsync("/api/auth/register",
            new { fullName = "Başqa", userName = "YENI", password = Password, phone = "+994551234569" }), 409)));

        var users = (await Json(await adminClient.GetAsync("/api/users"))).EnumerateArray().ToList();
        // Looks ids up in the list fetched once above, so only users that existed at that moment
        // can be found.
        Guid Id(string name) => users.Single(u => u.GetProperty("userName").GetString() == name).GetProperty("id").GetGuid();
        Assert.True(users.Single(u => u.GetProperty("userName").GetString() == "yeni").GetProperty("isPendingApproval").GetBoolean());

        Assert.True(Body(await app.Users(c => c.Approve(Id("yeni"), new ApproveUserRequest(["cashier"]), default))).GetProperty("isActive").GetBoolean());
        // Approving the same user a second time gives 409 not_pending.
        Assert.Equal("not_pending", Code(Body(await app.Users(c => c.Approve(Id("yeni"), new ApproveUserRequest(["cashier"]), default)), 409)));
        // The role chosen at approval appears in the login response.
        Assert.Equal("cashier", (await Json(await Login(anonymous, "yeni"))).GetProperty("user").GetProperty("roles")[0].GetProperty("code").GetString());

        // Rejecting answers 204, and afterwards the name signs in like an unknown one, with
        // invalid_credentials.
        Body(await app.Users(c => c.Reject(Id("redd"), default)), 204);
        Assert.Equal("invalid_credentials", Code(await Json(await Login(anonymous, "redd"), 401)));
    }

    [Fact]
    public async Task Admin_edits_users_but_cannot_drop_themselves_or_the_last_admin()
    {
        var (_, admin) = await app.AdminAsync();
        // The admin's id comes from the "sub" claim and is parsed to the Guid the controller
        // takes.
        var adminId = admin.FindFirst("sub")!.Value;
        var id = await app.UserAsync("isci");
        var session = app.CreateClient();
        await Json(await Login(session, "isci"));

        Assert.Equal("username_taken", Code(Body(await app.Users(c => c.Create(
            new CreateUserRequest("Eyni", "ISCI", Password, ["cashier"], null, "+994501112233"), default)), 409)));
        Assert.Equal("unknown_role", Code(Body(await app.Users(c => c.Create(
            new CreateUserRequest("Rolsuz", "rolsuz", Password, ["yoxdur"], null, "+994501112233"), default)), 400)));
        // Setting isActive false on one's own account is refused with cannot_deactivate_self.
        Assert.Equal("cannot_deactivate_self", Code(Body(await app.Users(c => c.Update(Guid.Parse(adminId),
            new UpdateUserRequest("Baş Admin", false, ["admin"], null, "admin@example.com", "+994501234567"), default)), 400)));
        // Dropping the admin role from the only admin is refused with last_admin.
        Assert.Equal("last_admin", Code(Body(await app.Users(c => c.Update(Guid.Parse(adminId),
            new UpdateUserRequest("Baş Admin", true, ["cashier"], null, "admin@example.com", "+994501234567"), default)), 400)));

        var edited = Body(await app.Users(c => c.Update(id,
            new UpdateUserRequest("İşçi Əliyev", false, ["cashier"], null, null, "+994501112233"), default)));
        Assert.Equal(("İşçi Əliyev", false), (edited.GetProperty("fullName").GetString(), edited.GetProperty("isActive").GetBoolean()));
        // A deactivated user is refused at login with 403 account_disabled, and the existing
        // session can no longer refresh either.
        Assert.Equal("account_disabled", Code(await Json(await Login(session, "isci"), 403)));
        await Json(await session.PostAsync("/api/auth/refresh", null), 401);
    }

    [Fact]
    public async Task Forgot_password_request_shows_to_the_admin_until_dismissed()
    {
        var (adminClient, _) = await app.AdminAsync();
        var id = await app.UserAsync("xahis");
        // Both requests answer 202, whether or not the user name exists.
        await Json(await app.CreateClient().PostAsJsonAsync("/api/auth/forgot-password", new { userName = "xahis" }), 202);
        await Json(await app.CreateClient().PostAsJsonAsync("/api/auth/forgot-password", new { userName = "hec-kim" }), 202);

        var listed = (await Json(await adminClient.GetAsync("/api/users"))).EnumerateArray().Single(u => u.GetProperty("id").GetGuid() == id);
        // The request time shows as a string in the admin's list and is null after it is
        // dismissed.
        Assert.Equal(JsonValueKind.String, listed.GetProperty("passwordResetRequestedAtUtc").ValueKind);
        var dismissed = Body(await app.Users(c => c.DismissResetRequest(id, default)));
        Assert.Equal(JsonValueKind.Null, dismissed.GetProperty("passwordResetRequestedAtUtc").ValueKind);
    }

    [Fact]
    public async Task Role_permissions_are_replaced_except_the_admin_role_and_reach_the_next_sign_in()
    {
        var (adminClient, _) = await app.AdminAsync();
        var roles = (await Json(await adminClient.GetAsync("/api/roles"))).EnumerateArray()
            .ToDictionary(r => r.GetProperty("code").GetString()!, r => r.GetProperty("permissions").GetArrayLength());
        // The admin role holds every permission in Permissions.All.
        Assert.Equal(Norvalix.Core.Security.Permissions.All.Count, roles["admin"]);

        // The admin role cannot be edited at all, which gives 409 role_locked.
        Assert.Equal("role_locked", Code(Body(await app.Users(c => c.UpdateRole("admin", new UpdateRoleRequest(["pos.sell"]), default)), 409)));
        // One unknown permission rejects the whole list with validation_failed.
        Assert.Equal("validation_failed", Code(Body(await app.Users(c => c.UpdateRole("cashier", new UpdateRoleRequest(["pos.sell", "hec.ne"]), default)), 400)));
        // Duplicates are removed and the list is sorted: reports.view, pos.sell, pos.sell is
        // stored as pos.sell, reports.view.
        var updated = Body(await app.Users(c => c.UpdateRole("cashier", new UpdateRoleRequest(["reports.view", "pos.sell", "pos.sell"]), default)));
        Assert.Equal(new[] { "pos.sell", "reports.view" }, updated.GetProperty("permissions").EnumerateArray().Select(p => p.GetString()!));

        await app.UserAsync("hesabat");
        var login = await Json(await Login(app.CreateClient(), "hesabat"));
        // A user made after the change gets the new cashier permissions at login; Order makes the
        // check independent of the order the login lists them in.
        Assert.Equal(new[] { "pos.sell", "reports.view" }, login.GetProperty("user").GetProperty("permissions").EnumerateArray().Select(p => p.GetString()!).Order());
    }

    [Fact]
    public async Task Reset_password_verb_prints_a_temporary_password_and_a_missing_phone_is_asked_at_sign_in()
    {
        var id = await app.UserAsync("konsol");
        // Switched off without contact details, as an old account could be.
        Body(await app.Users(c => c.Update(id, new UpdateUserRequest("Konsol", false, ["cashier"], null), default)));

        // The command returns 2 without a user name, 1 for a name that does not exist, and 0 on
        // success.
        Assert.Equal(2, await ResetPasswordCommand.RunAsync(app.Services, ["reset-password"]));
        Assert.Equal(1, await ResetPasswordCommand.RunAsync(app.Services, ["reset-password", "hec-kim"]));
        var output = new StringWriter();
        var console = Console.Out;
        // Console.Out is swapped to capture the printed password and restored in finally, so a
        // failing assertion cannot leave later output going to the StringWriter.
        Console.SetOut(output);
        try
        {
            // The name is given in upper case and still finds the account.
            Assert.Equal(0, await ResetPasswordCommand.RunAsync(app.Services, ["reset-password", "KONSOL"]));
        }
        finally
        {
            Console.SetOut(console);
        }
        // The single line with the fixed prefix holds the password; Trim also removes a trailing
        // carriage return left by splitting on '\n'.
        var password = output.ToString().Split('\n').Single(l => l.StartsWith("Müvəqqəti parol: "))["Müvəqqəti parol: ".Length..].Trim();

        var browser = app.CreateClient();
        var profile = await Json(await Login(browser, "konsol", password));
        // The account has no phone, so login answers with status profile and a profileToken
        // instead of signing in.
        Assert.Equal("profile", profile.GetProperty("status").GetString());
        var token = profile.GetProperty("profileToken").GetString();
        var login = await Json(await browser.PostAsJsonAsync("/api/auth/complete-profile", new { profileToken = token, phone = "050 123 45 67" }));
        // The phone is saved in the +994 form, and mustChangePassword is true because the password
        // was a temporary one.
        Assert.Equal(("+994501234567", true), (login.GetProperty("user").GetProperty("phone").GetString(), login.GetProperty("user").GetProperty("mustChangePassword").GetBoolean()));
        // The profile token works only once: a second use gives 401 profile_token_invalid.
        Assert.Equal("profile_token_invalid", Code(await Json(await browser.PostAsJsonAsync("/api/auth/complete-profile", new { profileToken = token, phone = "050 123 45 67" }), 401)));
    }
}
