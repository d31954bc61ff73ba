using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Norvalix.Api.Contracts;
using Norvalix.Api.Data;
using Norvalix.Core.Entities;
using Norvalix.Licensing;
using Norvalix.Licensing.Online;

namespace Norvalix.Api.Controllers;

/// <summary>
/// Berichte über die verbundenen Filialen – nur für das Head Office.
/// </summary>
[ApiController]
[Route("api/reports/branches")]
[Authorize(Policy = "reports.view")]
public sealed partial class BranchReportsController(
    NorvalixDbContext db,
    ILicenseService lic,
    TimeProvider time,
    IOptionsMonitor<NorvalixApiOptions> opts) : ControllerBase
{
    /// <summary>Verbundene Filialen mit Synchronisations-Stand.</summary>
    [HttpGet("sync")]
    public async Task<IReadOnlyList<BranchSyncInfoDto>> Sync(CancellationToken ct)
    {
        var self = RequireHeadOffice();
        var me = lic.Me?.Me;
        var lastMessages = (await db.SyncInbox.AsNoTracking()
            .GroupBy(m => m.FromBranch)
            .Select(g => new { Branch = g.Key, Last = g.Max(m => m.CreatedAtUtc) })
            .ToListAsync(ct)).ToDictionary(x => x.Branch, x => x.Last);
        // Partial snapshots are ignored, so an interrupted upload does not refresh the time.
        var lastSnapshots = (await db.BranchStockSnapshots.AsNoTracking()
            .Where(s => s.Complete)
            .GroupBy(s => s.BranchId)
            .Select(g => new { Branch = g.Key, Last = g.Max(s => s.TakenAtUtc) })
            .ToListAsync(ct)).ToDictionary(x => x.Branch, x => x.Last);
        var now = time.GetUtcNow();
        // Clamped to at least one hour, so a zero or negative setting still gives a one-hour
        // window.
        var staleAfter = TimeSpan.FromHours(Math.Max(1, opts.CurrentValue.Sync.StaleAfterHours));

        var branches = (me?.Branches ?? Array.Empty<SyncBranchInfo>()).ToList();
        // If the licence list lacks this office, it is put first with its booking time set to now,
        // so it always shows as fresh.
        if (branches.All(b => b.BranchId != self.BranchId))
            branches.Insert(0, new SyncBranchInfo(self.BranchId, self.BranchCode, self.BranchName,
                Synced: true, TokenActive: true, LastBookingUtc: now));
        // Ordinal, matching the exclusion of unregistered senders below.
        var known = branches.Select(b => b.BranchId).ToHashSet(StringComparer.Ordinal);

        // Filialen mit Segmenten, die nicht in der Liste stehen.
        foreach (var extra in lastMessages.Keys
                     .Where(b => !known.Contains(b) && b != self.BranchId).Order(StringComparer.Ordinal))
            branches.Add(new SyncBranchInfo(extra, extra, null, Synced: false, TokenActive: true, LastBookingUtc: null));

        return branches.Select(b =>
        {
            var isSelf = b.BranchId == self.BranchId;
            DateTimeOffset? last = null;
            // Booking time counts only for the office itself; other branches rely on messages and
            // snapshots.
            if (isSelf && b.LastBookingUtc is { } own) last = own;
            // Keeps the latest of the three sources.
            if (lastMessages.TryGetValue(b.BranchId, out var m) && (last is null || m > last)) last = m;
            if (lastSnapshots.TryGetValue(b.BranchId, out var s) && (last is null || s > last)) last = s;
            // A branch with no timestamp from any source is stale, as is one whose latest exchange
            // is older than the threshold; with 24 hours, data from 30 hours ago is stale.
            var stale = last is not { } ts || now - ts > staleAfter;
            return new BranchSyncInfoDto(b.BranchId, b.BranchCode, b.BranchName,
                b.Synced || isSelf, b.TokenActive || isSelf, last, stale, b.RetirementPendingSinceUtc);
        }).ToList();
    }
}
