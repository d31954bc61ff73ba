using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Norvalix.Api.Branches;
using Norvalix.Api.Contracts;
using Norvalix.Core.Security;

namespace Norvalix.Api.Controllers;

/// <summary>
/// Filial idarəsi: vəziyyət, şirkətin açarı, qoşulma və qoşulma sorğuları, kataloqun
/// göndərilməsi və əl ilə sinxronizasiya (bax <see cref="BranchService"/>).
/// </summary>
[ApiController]
[Route("api/branches")]
[Authorize(Policy = Permissions.SettingsManage)]
public sealed class BranchesController(
    BranchService branches, CatalogPublisher catalog, SyncWorker worker) : ControllerBase
{
    /// <summary>The panel view; refresh re-reads the identity and checks a pending join.</summary>
    [HttpGet("status")]
    public Task<BranchStatusDto> Status(bool refresh, CancellationToken ct) => branches.GetStatusAsync(refresh, ct);

    [HttpPost("org-key")]
    public Task<BranchStatusDto> CreateOrgKey(CancellationToken ct) => branches.CreateOrgKeyAsync(ct);

    [HttpPost("join")]
    public Task<BranchStatusDto> Join(CancellationToken ct) => branches.JoinAsync(ct);

    [HttpGet("join-requests")]
    public Task<IReadOnlyList<BranchJoinRequestDto>> JoinRequests(CancellationToken ct) => branches.ListJoinRequestsAsync(ct);

    [HttpPost("join-requests/{requestId}/approve")]
    public async Task<IActionResult> Approve(string requestId, CancellationToken ct)
    {
        await branches.ApproveAsync(requestId, ct);
        return NoContent();
    }

    [HttpPost("join-requests/{requestId}/reject")]
    public async Task<IActionResult> Reject(string requestId, CancellationToken ct)
    {
        await branches.RejectAsync(requestId, ct);
        return NoContent();
    }

    /// <summary>Sends the whole catalog to one branch, or to every branch when branchId is absent.</summary>
    [HttpPost("catalog/publish")]
    public async Task<CatalogPublishResultDto> Publish(string? branchId, CancellationToken ct)
    {
        var result = await catalog.PublishAsync(branchId, ct);
        return new CatalogPublishResultDto(result.Categories, result.Products, result.Prices, result.Messages);
    }

    /// <summary>Runs one sync cycle now; waits for a cycle already running.</summary>
    [HttpPost("sync")]
    public Task<SyncRunResult> SyncNow(CancellationToken ct) => worker.RunOnceAsync(ct);
}
