using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Norvalix.Api.Auditing;
using Norvalix.Api.Business;
using Norvalix.Api.Contracts;
using Norvalix.Api.Data;
using Norvalix.Api.Infrastructure;
using Norvalix.Api.Maintenance;
using Norvalix.Core.Entities;
using Norvalix.Core.Security;

namespace Norvalix.Api.Controllers;

/// <summary>
/// Ehtiyat nüsxə: ayarlar (<c>settings.manage</c>) və kassa kompüterlərindəki agentlərin
/// endpoint-ləri (agentin öz token-i ilə).
/// </summary>
[ApiController]
[Route("api/backup")]
[Authorize(Policy = Permissions.SettingsManage)]
public sealed class BackupController(
    NorvalixDbContext db,
    BackupService backups,
    BackupKeyStore keys,
    BackupFolderStore folders,
    BackupAgentStore agents,
    BackupTrigger trigger,
    AuditLogger audit) : ControllerBase
{
    [HttpGet]
    public Task<BackupStatusResponse> Status(CancellationToken ct) => backups.GetStatusAsync(ct);

    /// <summary>
    /// Sets or changes the backup password, which arms encrypted backups; a first encrypted
    /// backup is then requested. The client refreshes its token to drop the backup_pwd claim.
    /// </summary>
    [HttpPost("password")]
    public async Task<IActionResult> SetPassword(BackupPasswordRequest request, CancellationToken ct)
    {
        // Read before the change, so the audit entry can tell a first set from a change.
        var wasSet = (await keys.GetRecordAsync(ct))?.PasswordWrap is not null;
        // The current password is passed through; any check on it happens in the key store.
        var record = await keys.SetPasswordAsync(request.NewPassword, request.CurrentPassword, ct);
        audit.Add(wasSet ? AuditActions.BackupPasswordChanged : AuditActions.BackupPasswordSet,
            entityType: "Backup", entityId: record.KeyId);
        // Saves the audit entry added above.
        await db.SaveChangesAsync(ct);
        // Requested only after the save, so the first encrypted backup uses the stored password.
        trigger.Request(BackupReason.PasswordSet);
        return Ok(await backups.GetStatusAsync(ct));
    }

    [HttpPost("run")]
    public async Task<BackupStatusResponse> Run(CancellationToken ct)
    {
        var status = await backups.RunAsync(BackupReason.Manual, ct);
        // A failed run does not throw; it comes back with LastError set and is not audited.
        if (status.LastError is null)
        {
            audit.Add(AuditActions.BackupCreated, entityType: "Backup", entityId: status.LastFile);
            await db.SaveChangesAsync(ct);
        }
        return status;
    }

    [HttpGet("alerts")]
    public async Task<BackupAlertsResponse> Alerts(CancellationToken ct) => new(await backups.GetAlertsAsync(ct));

    [HttpPut("schedule")]
    public async Task<BackupStatusResponse> Schedule(BackupScheduleRequest request, CancellationToken ct)
    {
        await backups.SetScheduleAsync(new BackupSchedule(request.KeepDaily, request.KeepMonthly), ct);
        // The whole request is stored as audit details.
        audit.Add(AuditActions.BackupSettingsUpdated, entityType: "Backup", details: request);
        await db.SaveChangesAsync(ct);
        return await backups.GetStatusAsync(ct);
    }

    [HttpGet("files")]
    public Task<IReadOnlyList<BackupFileDto>> Files(CancellationToken ct) => backups.ListFilesAsync(ct);

    [HttpPost("folders")]
    public async Task<BackupStatusResponse> AddFolder(BackupFolderRequest request, CancellationToken ct)
    {
        await folders.AddAsync(request.Path, ct);
        audit.Add(AuditActions.BackupFolderAdded, entityType: "Backup", entityId: request.Path);
        await db.SaveChangesAsync(ct);
        return await backups.GetStatusAsync(ct);
    }

    [HttpDelete("folders")]
    public async Task<BackupStatusResponse> RemoveFolder(BackupFolderRequest request, CancellationToken ct)
    {
        await folders.RemoveAsync(request.Path, ct);
        audit.Add(AuditActions.BackupFolderRemoved, entityType: "Backup", entityId: request.Path);
        await db.SaveChangesAsync(ct);
        return await backups.GetStatusAsync(ct);
    }

    [HttpGet("browse")]
    public BrowseResponse Browse([FromQuery] string? path) => FolderBrowser.Browse(path);

    /// <summary>Creates a subfolder in the browsed folder and lists it.</summary>
    [HttpPost("browse")]
    public BrowseResponse CreateFolder(CreateFolderRequest request)
    {
        // The parent goes through the same resolution as Browse, so the new folder is made where
        // the listing points. The ! assumes Browse always returns a path.
        var parent = FolderBrowser.Browse(request.Parent).Path!;
        var name = request.Name.Trim();
        // Path separators are among the invalid file-name characters, and "." and ".." are
        // refused. The name is therefore one segment, and Path.Combine stays inside the parent.
        if (name is "" or "." or ".." || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw BusinessException.BadRequest("folder_invalid", "Qovluğun adı düzgün deyil");
        var created = Path.Combine(parent, name);
        try
        {
            // If the folder already exists, CreateDirectory succeeds without error.
            Directory.CreateDirectory(created);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw BusinessException.BadRequest("folder_create_failed", "Qovluq yaradılmadı");
        }
        // Returns the listing of the new folder, not of the parent.
        return FolderBrowser.Browse(created);
    }

    // ---- Agents: admin ---------------------------------------------------

    [HttpGet("agents")]
    public Task<IReadOnlyList<BackupAgentDto>> Agents(CancellationToken ct) => agents.ListAsync(ct);

    [HttpPost("agents/{id:guid}/approve")]
    public async Task<BackupAgentDto> ApproveAgent(Guid id, CancellationToken ct)
    {
        var agent = await agents.ApproveAsync(id, ct);
        audit.Add(AuditActions.BackupAgentApproved, entityType: "BackupAgent", entityId: id.ToString(),
            details: new { agent.MachineName });
        await db.SaveChangesAsync(ct);
        return agent;
    }

    [HttpDelete("agents/{id:guid}")]
    public async Task<IActionResult> RemoveAgent(Guid id, CancellationToken ct)
    {
        // The removed agent is returned, so its MachineName is still at hand for the audit entry.
        var agent = await agents.RemoveAsync(id, ct);
        audit.Add(AuditActions.BackupAgentRemoved, entityType: "BackupAgent", entityId: id.ToString(),
            details: new { agent.MachineName });
        await db.SaveChangesAsync(ct);
        return NoContent();
    }

    // ---- Agents: the agent's own calls -------------------------------------

    [HttpPost("agents/register"), AllowAnonymous]
    public Task<AgentRegisterResponse> RegisterAgent(AgentRegisterRequest request, CancellationToken ct) =>
        agents.RegisterAsync(request, RemoteAddress, ct);

    /// <summary>
    /// The newest encrypted backup under the current key: 204 when there is none, 304 when the
    /// agent's If-None-Match already names it, otherwise the file with its id in X-Backup-Id.
    /// </summary>
    [HttpGet("agents/latest"), AllowAnonymous]
    public async Task<IActionResult> Latest(CancellationToken ct)
    {
        if (await AuthenticateAgentAsync(ct) is null) return AgentUnauthorized();

        var entry = await backups.FindLatestEncryptedAsync(ct);
        if (entry is null) return NoContent();
        // The header value must equal the quoted id exactly. A weak tag such as W/"id", or several
        // tags in one header value, does not match and the file is sent again.
        if (Request.Headers.IfNoneMatch.Any(v => v == $"\"{entry.Header.BackupId}\"")) return StatusCode(304);

        // Set before the file result, so it goes out with the response headers.
        Response.Headers["X-Backup-Id"] = entry.Header.BackupId;
        // PhysicalFile expects an absolute path to a file on disk.
        return PhysicalFile(entry.Path, "application/octet-stream");
    }

    [HttpPost("agents/confirm"), AllowAnonymous]
    public async Task<IActionResult> Confirm(AgentConfirmRequest request, CancellationToken ct)
    {
        // The agent record is needed here for its Id.
        if (await AuthenticateAgentAsync(ct) is not { } agent) return AgentUnauthorized();
        await agents.ConfirmAsync(agent.Id, request.BackupId, request.CreatedAtUtc, ct);
        return NoContent();
    }

    private string? RemoteAddress => HttpContext.Connection.RemoteIpAddress?.ToString();

    private Task<BackupAgentRecord?> AuthenticateAgentAsync(CancellationToken ct)
    {
        var header = Request.Headers.Authorization.ToString();
        // "Bearer " is 7 characters, so "Bearer abc" yields "abc". A missing header or another
        // scheme passes a null token to AuthenticateAsync.
        var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null;
        return agents.AuthenticateAsync(token, RemoteAddress, ct);
    }

    /// <summary>
    /// The same 401 body is returned whether the token is missing or rejected.
    /// </summary>
    private static ObjectResult AgentUnauthorized() =>
        ApiProblem.Create(401, "Kassa kompüterinin icazəsi yoxdur", null, "backup_agent_unauthorized", null);
}
