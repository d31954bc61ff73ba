/*
 * Drives the backup and restore endpoints end to end against a test host that has backups switched
 * on and writes its folders under a temporary directory named after the database. BackupApp holds
 * the steps the tests share. It arms the first admin once per fixture by setting the backup
 * password and swapping in a refreshed token, and it runs a backup that must come out encrypted
 * with no error. BackupTests uses that armed client to list a backup and have the agent pull it,
 * to walk the unlock counter from lock to block, and to refuse a bad upload. RestoreApp replaces
 * the restarter with one that only records the reason, so RestoreTests can restore and then resume
 * in the same process.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Norvalix.Api.Maintenance;
using Xunit;

namespace Norvalix.Tests.Api;

/// <summary>
/// The program with backups on: data and automatic folders under a temp dir, pg_dump and
/// pg_restore from PATH.
/// </summary>
public class BackupApp(string database) : NorvalixApp(database)
{
    /// <summary>
    /// Used both as the password set while arming and as the correct password in the unlock checks;
    /// the restore test later replaces it with a new one.
    /// </summary>
    public const string BackupPassword = "Nusxe-Parolu-1";
    /// <summary>
    /// Keyed by the database name, so the two fixtures in this file keep their automatic, upload,
    /// agent and mail folders apart.
    /// </summary>
    public readonly string Root = Path.Combine(Path.GetTempPath(), "norvalix-tests", database);
    /// <summary>
    /// Holds the arming task rather than its result, so the password is set once per fixture
    /// however many tests ask for the client.
    /// </summary>
    private Task<HttpClient>? admin;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        // Runs each time the host is built and wipes files from an earlier run, so the empty
        // uploads folder and the single agent file checked later start from nothing.
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
        builder.UseSetting("Norvalix:Backup:Enabled", "true");
        // Automatic backups land in Root/auto, beside the agent and mail folders the tests create
        // under the same root.
        builder.UseSetting("Norvalix:Backup:AutoDirectory", Path.Combine(Root, "auto"));
    }

    /// <summary>
    /// The first admin, held at the backup password until one is set, then on a refreshed token.
    /// </summary>
    public Task<HttpClient> ArmedAdminAsync() => admin ??= ArmAsync();

    private async Task<HttpClient> ArmAsync()
    {
        // Reuses the admin client from the base fixture; the user it also returns is not needed
        // here.
        var (client, _) = await AdminAsync();
        // Before any password is set, the backup area answers 403 with this code, which confirms
        // the fixture starts unarmed.
        Assert.Equal("backup_password_required", await Code(await client.GetAsync("/api/backup"), 403));
        await Json(await client.PostAsJsonAsync("/api/backup/password", new { newPassword = BackupPassword }));
        // The bearer token from the refresh response replaces the client's old one, and every
        // later call runs on it.
        Bearer(client, await Json(await client.PostAsync("/api/auth/refresh", null)));
        return client;
    }

    /// <summary>A fresh encrypted backup made through api/backup/run; returns its file.</summary>
    public static async Task<string> RunBackupAsync(HttpClient admin)
    {
        // The status returned by the run call already describes the backup just made, so its last
        // fields are checked at once, with no polling.
        var status = await Json(await admin.PostAsync("/api/backup/run", null));
        // The whole status is passed as the message, so a failed check shows the server's full
        // answer.
        Assert.True(status.GetProperty("lastEncrypted").GetBoolean(), status.ToString());
        Assert.Equal(JsonValueKind.Null, status.GetProperty("lastError").ValueKind);
        // lastFile is a path on the server's disk; the tests can read it directly because the host
        // runs in this process.
        return status.GetProperty("lastFile").GetString()!;
    }
}

/// <summary>
/// Its own database name also gives it its own Root, apart from the restore fixture.
/// </summary>
public sealed class BackupFlowApp() : BackupApp("norvalix_test_backup");

/// <summary>
/// Shares one BackupFlowApp across its tests, so they all see the same armed admin and each other's
/// backups.
/// </summary>
public class BackupTests(BackupFlowApp app) : IClassFixture<BackupFlowApp>
{
    [Fact]
    public async Task Backup_is_listed_and_pulled_by_the_agent_once_approved()
    {
        var admin = await app.ArmedAdminAsync();
        var file = await BackupApp.RunBackupAsync(admin);
        // Each listed entry carries an array of paths; the entry holding the new file is picked,
        // and Single fails if no entry or several entries hold it.
        var listed = (await NorvalixApp.Json(await admin.GetAsync("/api/backup/files"))).EnumerateArray()
            .Single(f => f.GetProperty("paths").EnumerateArray().Any(p => p.GetString() == file));
        Assert.True(listed.GetProperty("currentKey").GetBoolean());

        // The backup-agent's round against this server: registers, waits for approval, pulls, confirms.
        var folder = Path.Combine(app.Root, "agent");
        // The runner is given the config file object, so the server URL and target folder are
        // saved to it first.
        var config = new BackupAgentConfigFile(Path.Combine(folder, "agent.json"));
        config.Save(new BackupAgentConfig { ServerUrl = admin.BaseAddress!.ToString(), Directory = folder });
        var agent = new BackupAgentRunner(config, TimeProvider.System, NullLogger<BackupAgentRunner>.Instance);
        // The agent gets a plain client from the test host that carries no admin token.
        var http = app.CreateClient();
        // On its first run an unknown agent registers and is told Pending.
        Assert.Equal(AgentRunResult.Pending, await agent.RunOnceAsync(http, default));
        // Single holds because this agent is the only one registered in this database.
        var pending = (await NorvalixApp.Json(await admin.GetAsync("/api/backup/agents"))).EnumerateArray().Single();
        Assert.Equal("pending", pending.GetProperty("status").GetString());
        await NorvalixApp.Json(await admin.PostAsync($"/api/backup/agents/{pending.GetProperty("id").GetGuid()}/approve", null));

        // After approval, the same runner downloads the backup on its next run.
        Assert.Equal(AgentRunResult.Downloaded, await agent.RunOnceAsync(http, default));
        // The first entry of the file list is taken as the newest backup, the one the agent should
        // have pulled and confirmed.
        var newest = (await NorvalixApp.Json(await admin.GetAsync("/api/backup/files")))[0];
        var confirmed = (await NorvalixApp.Json(await admin.GetAsync("/api/backup/agents"))).EnumerateArray().Single();
        Assert.Equal(newest.GetProperty("backupId").GetString(), confirmed.GetProperty("lastBackupId").GetString());
        // The agent's copy must match the server file byte for byte, and Single also proves the
        // agent wrote exactly one .wolkbak file into its folder.
        Assert.Equal(await File.ReadAllBytesAsync(newest.GetProperty("paths")[0].GetString()!),
            await File.ReadAllBytesAsync(Directory.GetFiles(folder, "*.wolkbak").Single()));
        // A third run with nothing new reports the agent as already current.
        Assert.Equal(AgentRunResult.UpToDate, await agent.RunOnceAsync(http, default));
    }

    [Fact]
    public async Task Wrong_passwords_lock_then_block_the_backup_and_recovery_is_refused_by_the_licence_server()
    {
        var admin = await app.ArmedAdminAsync();
        var path = await BackupApp.RunBackupAsync(admin);
        // A client without the admin token is refused even the inspect step.
        Assert.Equal("backup_restore_not_allowed",
            await BackupApp.Code(await app.CreateClient().PostAsJsonAsync("/api/restore/inspect", new { path }), 403));
        // keyId names the key the backup was made under; the unlock counter is stored per key, and
        // the direct settings write below relies on that.
        var keyId = (await NorvalixApp.Json(await admin.PostAsJsonAsync("/api/restore/inspect", new { path })))
            .GetProperty("keyId").GetString()!;

        Task<HttpResponseMessage> Unlock(string password) =>
            admin.PostAsJsonAsync("/api/restore/unlock", new { path, password });
        Task<HttpResponseMessage> Recovery() => admin.PostAsJsonAsync("/api/restore/recovery", new { path });

        // One wrong password leaves 4 tries, so the lock comes on the fifth failure in a row.
        Assert.Equal(4, (await NorvalixApp.Json(await Unlock("yanlis-parol"), 400)).GetProperty("attemptsLeft").GetInt32());
        // With i running 2, 3 and 4, these are failures two to four.
        for (var i = 2; i < 5; i++) await NorvalixApp.Json(await Unlock("yanlis-parol"), 400);
        // The fifth failure returns the time the lock ends instead of a count.
        Assert.True((await NorvalixApp.Json(await Unlock("yanlis-parol"), 400)).TryGetProperty("lockedUntilUtc", out _));
        // While the key is locked, even the right password gets 429.
        Assert.Equal("backup_unlock_locked", await BackupApp.Code(await Unlock(BackupApp.BackupPassword), 429));
        // Recovery applies only to a blocked key, so a key that is only locked answers 409.
        Assert.Equal("backup_not_blocked", await BackupApp.Code(await Recovery(), 409));

        // Two 15-minute locks later: fourteen failures, no lock running; the fifteenth blocks the key.
        await app.Services.GetRequiredService<SettingsJson>().SetAsync(
            BackupUnlockService.SettingPrefix + keyId, new BackupUnlockRecord(14, null, false), default);
        // The record holds 14 failures and no running lock, so this one wrong password is the
        // fifteenth and sets blocked.
        Assert.True((await NorvalixApp.Json(await Unlock("yanlis-parol"), 400)).GetProperty("blocked").GetBoolean());
        // Once the key is blocked, the right password is refused with 403, unlike the 429 returned
        // during a lock.
        Assert.Equal("backup_unlock_blocked", await BackupApp.Code(await Unlock(BackupApp.BackupPassword), 403));

        // The licence-server stub runs only for the rest of this test; the using statement stops
        // it, and its mail goes under Root/mail.
        using var server = NorvalixApp.StartStub("license_server.py", NorvalixApp.LicenseServerPort,
            "--mailbox", Path.Combine(app.Root, "mail"));
        // Even with the stub running, recovery fails with 503 backup_recovery_unavailable.
        Assert.Equal("backup_recovery_unavailable", await BackupApp.Code(await Recovery(), 503));
        // No recovery request was recorded, so the state for this backup is none.
        Assert.Equal("none", (await NorvalixApp.Json(await admin.PostAsJsonAsync("/api/restore/recovery/state", new { path })))
            .GetProperty("status").GetString());
    }

    [Fact]
    public async Task An_upload_that_is_not_a_backup_is_refused_and_not_kept()
    {
        var admin = await app.ArmedAdminAsync();
        // The upload body is a few text bytes that are not a backup file.
        Assert.Equal("backup_file_invalid", await BackupApp.Code(
            await admin.PostAsync("/api/restore/upload", new ByteArrayContent("bu nüsxə deyil"u8.ToArray())), 400));
        // The uploads folder under Root must hold no file, so the refused upload was not left on
        // disk.
        Assert.Empty(Directory.GetFiles(Path.Combine(app.Root, "uploads")));
    }
}

/// <summary>Restores in-process: the restart after a restore would end the test run, so it is only recorded.</summary>
public sealed class RestoreApp() : BackupApp("norvalix_test_backup_restore")
{
    /// <summary>
    /// Set by the recording restarter when a restore finishes, and null until then.
    /// </summary>
    public string? RestartReason;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // The BackupApp setup runs first, then ConfigureTestServices replaces the IAppRestarter
        // registration with the recording one.
        base.ConfigureWebHost(builder);
        builder.ConfigureTestServices(s => s.AddSingleton<IAppRestarter>(new Restarter(this)));
    }

    private sealed class Restarter(RestoreApp app) : IAppRestarter
    {
        /// <summary>
        /// Stores the reason on the fixture instead of restarting the host.
        /// </summary>
        public void Restart(string reason) => app.RestartReason = reason;
    }
}

public class RestoreTests(RestoreApp app) : IClassFixture<RestoreApp>
{
    [Fact]
    public async Task Restore_of_an_uploaded_backup_swaps_the_data_back_behind_the_gate()
    {
        var admin = await app.ArmedAdminAsync();
        var file = await BackupApp.RunBackupAsync(admin);
        // Uploads the bytes of the server's own backup, so the restore works from the uploaded
        // copy's path rather than the original file.
        var path = (await NorvalixApp.Json(await admin.PostAsync("/api/restore/upload",
            new ByteArrayContent(await File.ReadAllBytesAsync(file))))).GetProperty("path").GetString()!;
        // A change made after the backup, which the restore must undo.
        var keepDaily = (await NorvalixApp.Json(await admin.GetAsync("/api/backup"))).GetProperty("keepDaily").GetInt32();
        // Raising keepDaily by one after the backup gives a change the restore must undo;
        // keepMonthly 1 is sent with it.
        Assert.Equal(keepDaily + 1, (await NorvalixApp.Json(await admin.PutAsJsonAsync("/api/backup/schedule",
            new { keepDaily = keepDaily + 1, keepMonthly = 1 }))).GetProperty("keepDaily").GetInt32());

        // Inspect must report the uploaded file as compatible before the unlock.
        Assert.True((await NorvalixApp.Json(await admin.PostAsJsonAsync("/api/restore/inspect", new { path })))
            .GetProperty("compatible").GetBoolean());
        // Unlocking with the backup password returns a token, and the run call takes that token
        // instead of the path.
        var token = (await NorvalixApp.Json(await admin.PostAsJsonAsync("/api/restore/unlock",
            new { path, password = BackupApp.BackupPassword }))).GetProperty("unlockToken").GetString();
        // The run also sets a new backup password, which is checked against the key store at the
        // end.
        var run = await NorvalixApp.Json(await admin.PostAsJsonAsync("/api/restore/run",
            new { unlockToken = token, newPassword = "Yeni-Nusxe-Parolu" }));
        // The run answers that it is restarting, and the recording restarter has been called.
        Assert.True(run.GetProperty("restarting").GetBoolean());
        Assert.NotNull(app.RestartReason);
        // Until the service resumes, the backup area answers 503 backup_restore_in_progress while
        // health still answers 200.
        Assert.Equal("backup_restore_in_progress", await BackupApp.Code(await admin.GetAsync("/api/backup"), 503));
        await NorvalixApp.Json(await admin.GetAsync("/api/health"));

        // As after the restart: the admin from the backup is there, the later change is gone,
        // and the backup key is now under the new password.
        app.Services.GetRequiredService<BackupRestoreService>().ResumeAfterRestartForTests();
        // The admin's existing token still works after the data swap, and the user is admin as
        // stored in the backup.
        Assert.Equal("admin", (await NorvalixApp.Json(await admin.GetAsync("/api/auth/me"))).GetProperty("userName").GetString());
        // keepDaily is back at its value from before the change.
        Assert.Equal(keepDaily, (await NorvalixApp.Json(await admin.GetAsync("/api/backup"))).GetProperty("keepDaily").GetInt32());
        // The backup key now opens with the password given to the run.
        Assert.True(await app.Services.GetRequiredService<BackupKeyStore>().VerifyPasswordAsync("Yeni-Nusxe-Parolu", default));
    }
}
