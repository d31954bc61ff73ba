/*
 * Checks how branch sync behaves in a database that has no licence key. The status endpoint names
 * the reason, and HTTP writes stop at the read-only gate. Controller actions called directly
 * through app.Call get past that gate and raise BusinessException with a mapped status and code.
 * The relay client is tried first with nothing listening and then against the licence-server stub,
 * whose refusal keeps its status and reason. Transfers and branch reports come back empty or
 * refused, and a refused branch-transfer-out document leaves no stock document behind.
 */
using Microsoft.Extensions.DependencyInjection;
using Norvalix.Api.Branches;
using Norvalix.Api.Business;
using Norvalix.Api.Contracts;
using Norvalix.Api.Controllers;
using Norvalix.Core.Entities;
using Norvalix.Licensing.Online;
using Xunit;

namespace Norvalix.Tests.Api;

/// <summary>
/// A database of its own, so documents made by other fixtures never reach the stock-document count
/// checked below.
/// </summary>
public sealed class BranchesApp() : NorvalixApp("norvalix_test_branches");

/// <summary>
/// Branches without a licence: no licence key, so no sync identity; the relay (the licence-server
/// stand-in) refuses every sync call.
/// </summary>
public class BranchesTests(BranchesApp app) : IClassFixture<BranchesApp>
{
    [Fact]
    public async Task Branch_admin_without_a_licence_shows_noKey_and_refuses_with_the_mapped_codes()
    {
        var (client, user) = await app.AdminAsync();

        // Status names the reason; a refresh makes no relay call, so it carries no refresh error.
        var status = await NorvalixApp.Json(await client.GetAsync("/api/branches/status?refresh=true"));
        Assert.Equal("unavailable", status.GetProperty("mode").GetString());
        // noKey names the missing licence key as the cause.
        Assert.Equal("noKey", status.GetProperty("unavailableReason").GetString());
        Assert.Null(status.GetProperty("refreshError").GetString());
        // No branches are listed.
        Assert.Equal(0, status.GetProperty("branches").GetArrayLength());

        // Writes are behind the read-only gate over HTTP.
        var gated = await NorvalixApp.Json(await client.PostAsync("/api/branches/join", null), 403);
        // Over HTTP the join is stopped with 403 license_not_activated, a different answer from
        // the one the controller gives when called directly below.
        Assert.Equal("license_not_activated", gated.GetProperty("code").GetString());

        // Behind the gate: the relay operations need the licence key, the head-office ones an identity.
        async Task Refused(int code, string error, Func<BranchesController, Task> action)
        {
            // Calls the controller directly, past the HTTP gate, so the action's own refusal
            // shows; the action is wrapped to return true because Call needs a result type.
            var ex = await Assert.ThrowsAsync<BusinessException>(() =>
                app.Call<BranchesController, bool>(user, async c => { await action(c); return true; }));
            // Status and code are compared as one tuple, so a failed check shows both values.
            Assert.Equal((code, error), (ex.Status, ex.Code));
        }
        // Join needs the licence key and fails with 400.
        await Refused(400, "license_no_key", c => c.Join(default));
        // Publish fails at the head-office check with 403.
        await Refused(403, "sync_not_head_office", c => c.Publish(null, default));

        // Sync now: the cycle does not run and records nothing.
        var run = await app.Call<BranchesController, SyncRunResult>(user, c => c.SyncNow(default));
        // SyncNow returns instead of throwing, with Ran false and no error code.
        Assert.False(run.Ran);
        Assert.Null(run.ErrorCode);
        // Reading the status again shows no error was stored for the skipped run.
        status = await NorvalixApp.Json(await client.GetAsync("/api/branches/status"));
        Assert.Equal(System.Text.Json.JsonValueKind.Null, status.GetProperty("sync").GetProperty("lastErrorCode").ValueKind);
    }

    [Fact]
    public async Task Relay_refusals_become_the_mapped_business_errors()
    {
        // The relay client comes straight from the container, so its refusals arrive as exceptions
        // rather than HTTP answers.
        var relay = app.Services.GetRequiredService<SyncRelayClient>();
        var auth = new SyncAuthRequest("none", "machine");

        // No relay listening: unreachable.
        var down = await Assert.ThrowsAsync<BusinessException>(() => relay.MeAsync(auth, default));
        // A failed connection maps to 503 license_server_unreachable.
        Assert.Equal((503, "license_server_unreachable"), (down.Status, down.Code));

        var dir = Directory.CreateTempSubdirectory("norvalix-branches").FullName;
        // The stub listens on the licence-server port until the test ends; this check must come
        // after the unreachable one, which needs nothing listening.
        using var stub = NorvalixApp.StartStub("license_server.py", NorvalixApp.LicenseServerPort, "--mailbox", dir);
        // The stand-in's refusal passes through with its status and reason.
        var denied = await Assert.ThrowsAsync<BusinessException>(() => relay.MeAsync(auth, default));
        Assert.Equal((403, "sync_not_allowed"), (denied.Status, denied.Code));
        // The reason behind the refusal is carried in Extra.
        Assert.Equal("no_subscription", denied.Extra!["reason"]);
    }

    [Fact]
    public async Task Branch_transfers_without_a_joined_branch_are_empty_and_refused()
    {
        var (client, user) = await app.AdminAsync();

        // No transfer targets are listed.
        Assert.Equal(0, (await NorvalixApp.Json(await client.GetAsync("/api/branch-transfers/targets"))).GetArrayLength());
        // The paging values are echoed back even with nothing to list: page 2, size 10, total 0.
        var list = await NorvalixApp.Json(await client.GetAsync("/api/branch-transfers?page=2&pageSize=10"));
        Assert.Equal((0, 0, 2, 10), (list.GetProperty("items").GetArrayLength(), list.GetProperty("total").GetInt32(),
            list.GetProperty("page").GetInt32(), list.GetProperty("pageSize").GetInt32()));
        // An unknown transfer id gives 404 transfer_not_found.
        var missing = await NorvalixApp.Json(await client.GetAsync($"/api/branch-transfers/{Guid.NewGuid()}"), 404);
        Assert.Equal("transfer_not_found", missing.GetProperty("code").GetString());

        // The first warehouse listed is used as the receiving warehouse.
        var warehouse = (await NorvalixApp.Json(await client.GetAsync("/api/warehouses")))[0].GetProperty("id").GetGuid();
        // Accepting a transfer is refused because the branch module is inactive.
        var accept = await Assert.ThrowsAsync<BusinessException>(() => app.Call<BranchTransfersController, BranchTransferDto>(user,
            c => c.Accept(Guid.NewGuid(), new BranchTransferAcceptInput(warehouse, [], null), default)));
        Assert.Equal("branch_module_inactive", accept.Code);

        // Sending goes through a branch-transfer-out document: refused, and nothing is saved.
        var send = await Assert.ThrowsAsync<BusinessException>(() => app.Call<InventoryController, StockDocumentDto>(user,
            c => c.Create(new StockDocumentInput(StockDocumentType.BranchTransferOut, new DateOnly(2025, 1, 10), warehouse,
                null, null, null, 0, null, [], "BR2"), default)));
        // Creating the outgoing document is refused with the same code and status 409.
        Assert.Equal((409, "branch_module_inactive"), (send.Status, send.Code));
        var docs = await NorvalixApp.Json(await client.GetAsync("/api/stock-documents"));
        // The total counts every stock document in this database, and the class's other tests
        // create none, so 0 shows the refused document was not kept.
        Assert.Equal(0, docs.GetProperty("total").GetInt32());
    }

    [Fact]
    public async Task Branch_reports_list_no_branches_and_refuse_the_rest_outside_a_head_office()
    {
        var (client, _) = await app.AdminAsync();

        var list = await NorvalixApp.Json(await client.GetAsync("/api/reports/branches"));
        Assert.Equal(0, list.GetProperty("branches").GetArrayLength());
        // Even an empty branch list carries staleAfterHours, here 3.
        Assert.Equal(3, list.GetProperty("staleAfterHours").GetInt32());

        // Per-branch sales are refused outside a head office.
        var refused = await NorvalixApp.Json(await client.GetAsync("/api/reports/branches/sales"), 403);
        Assert.Equal("sync_not_head_office", refused.GetProperty("code").GetString());
    }
}
