/*
 * Serves branch-to-branch stock transfers over HTTP. It lists the live branches and head office
 * that can receive a transfer, pages through transfers that involve the local branch, returns one
 * transfer in detail, and accepts or rejects a transfer. Accepting and rejecting go through
 * BranchTransferService, and the changed entity comes back as the same detail DTO that Get
 * returns. Every view is computed relative to the local branch id taken from SyncIdentity. That id
 * sets each transfer's direction and decides which transfers a caller may see.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Norvalix.Api.Branches;
using Norvalix.Api.Business;
using Norvalix.Api.Contracts;
using Norvalix.Api.Data;
using Norvalix.Core.Business;
using Norvalix.Core.Entities;

namespace Norvalix.Api.Controllers;

/// <summary>
/// Şube ↔ şube stok sevkiyatı (bkz. <see cref="BranchTransferService"/>).
/// </summary>
[ApiController]
[Route("api/branch-transfers")]
[Authorize(Policy = "warehouse.view")]
public sealed class BranchTransfersController(
    NorvalixDbContext db,
    BranchTransferService transfers,
    SyncIdentity identity) : ControllerBase
{
    /// <summary>Canlı yönlendirilebilir şube/merkez listesi.</summary>
    [HttpGet("targets")]
    public async Task<IReadOnlyList<BranchTargetDto>> Targets(CancellationToken ct)
        => [.. (await transfers.FreshTargetsAsync(ct)).Select(b => new BranchTargetDto(b.BranchId, b.Code, b.Name, b.IsHeadOffice, b.LastSeenAtUtc))];

    /// <summary>Gönderilenler (direction=outgoing), gelenler (direction=incoming), diğer değerlerde ikisi birden.</summary>
    [HttpGet]
    public async Task<Paged<BranchTransferListItem>> List(
        string? direction,
        BranchTransferStatus? status,
        int? page,
        int? pageSize,
        CancellationToken ct)
    {
        // Yerel şube tanınmamışsa boş liste döner.
        var self = identity.Active?.BranchId;
        // With no local branch there is nothing to filter by, so an empty page comes back with the
        // normalized page values and keeps the usual response shape.
        if (self is null)
        {
            var (normalizedPage, normalizedPageSize) = Paging.Normalize(page, pageSize);
            return new([], 0, normalizedPage, normalizedPageSize);
        }

        // Only "incoming" and "outgoing" narrow the query. A null or any other direction matches
        // transfers on either side.
        var query = db.BranchTransfers.AsNoTracking();
        query = direction switch
        {
            "incoming" => query.Where(t => t.ToBranchId == self),
            "outgoing" => query.Where(t => t.FromBranchId == self),
            _ => query.Where(t => t.ToBranchId == self || t.FromBranchId == self),
        };
        // The status filter is only applied when the caller sends one; otherwise every status is
        // returned.
        if (status is { } s)
            query = query.Where(t => t.Status == s);

        // Newest sends come first. Each row gets its direction from the local branch id, so the
        // same transfer reads "outgoing" at the sender and "incoming" at the receiver.
        return await query
            .OrderByDescending(t => t.SentAtUtc)
            .ToPagedAsync(page, pageSize, t => ToListItem(t, self), ct);
    }

    /// <summary>
    /// Bir sevkiyat ayrıntısı. Şube yalnız kendi gönderdiği ya da aldığı sevkiyatı görür; merkez tümünü görür.
    /// </summary>
    [HttpGet("{id:guid}")]
    public async Task<BranchTransferDto> Get(Guid id, CancellationToken ct)
    {
        // This is read before the lookup because the visibility check below compares it with both
        // ends of the transfer.
        var self = identity.Active?.BranchId;
        var entity = await db.BranchTransfers.AsNoTracking().SingleOrDefaultAsync(t => t.Id == id, ct);
        // A transfer that exists but belongs to neither end, when there is no head office
        // identity, gets the same not-found error as a missing id.
        if (entity is null || (entity.FromBranchId != self && entity.ToBranchId != self && identity.ActiveHeadOffice is null))
            throw BranchErrors.TransferNotFound();
        return await ToDtoAsync(db, entity, self, ct);
    }

    /// <summary>Sevkiyatı kabul eder; satır bazında kabul edilen miktarlar verilebilir.</summary>
    [HttpPost("{id:guid}/accept")]
    [Authorize(Policy = "warehouse.manage")]
    public async Task<BranchTransferDto> Accept(Guid id, BranchTransferAcceptInput input, CancellationToken ct)
    {
        // Repeated line numbers collapse to the last entry. For example, lines (1, 5) and (1, 3)
        // give {1: 3}. When no lines are sent, null is passed on.
        var accepted = input.Lines?.GroupBy(l => l.LineNo).ToDictionary(g => g.Key, g => g.Last().Quantity);
        var entity = await transfers.AcceptAsync(id, input.WarehouseId, accepted, SettingsController.Clean(input.Note), Actor.From(User), ct);
        return await ToDtoAsync(db, entity, identity.Active?.BranchId, ct);
    }

    /// <summary>Sevkiyatı gerekçesiyle reddeder.</summary>
    [HttpPost("{id:guid}/reject")]
    [Authorize(Policy = "warehouse.manage")]
    public async Task<BranchTransferDto> Reject(Guid id, BranchTransferRejectInput input, CancellationToken ct)
    {
        var entity = await transfers.RejectAsync(id, input.Reason, Actor.From(User), ct);
        return await ToDtoAsync(db, entity, identity.Active?.BranchId, ct);
    }

    /// <summary>
    /// The outgoing check runs first. "observed" covers transfers where the local branch is neither
    /// sender nor receiver, such as ones a head office views.
    /// </summary>
    internal static string Direction(BranchTransfer t, string? self)
        => t.FromBranchId == self ? "outgoing" : t.ToBranchId == self ? "incoming" : "observed";

    /// <summary>
    /// The final flag only records whether a return time is set.
    /// </summary>
    internal static BranchTransferListItem ToListItem(BranchTransfer t, string? self) => new(
        t.Id, t.Number, Direction(t, self),
        t.FromBranchId, t.FromBranchCode, t.FromBranchName,
        t.ToBranchId, t.ToBranchCode, t.ToBranchName,
        t.Date, t.SentAtUtc, t.SentByName, t.Status, t.HasDifference,
        t.Total, t.AcceptedTotal, t.LineCount,
        t.DecidedAtUtc, t.DecidedByName, t.RejectReason, t.ReturnedAtUtc != null);

    /// <summary>The transfer with its lines; each line names the local product with the same global id, if any.</summary>
    internal static async Task<BranchTransferDto> ToDtoAsync(NorvalixDbContext db, BranchTransfer t, string? self, CancellationToken ct)
    {
        // Distinct ids keep the product lookup to a single query however many lines repeat a
        // product.
        var lines = BranchTransferService.ReadLines(t.Lines);
        var globalIds = lines.Select(l => l.ProductGlobalId).Distinct().ToList();
        // This maps global product id to local product id, and only products that carry a global
        // id can match.
        var local = await db.Products.AsNoTracking()
            .Where(p => p.GlobalId != null && globalIds.Contains(p.GlobalId.Value))
            .Select(p => new { GlobalId = p.GlobalId!.Value, p.Id })
            .ToDictionaryAsync(p => p.GlobalId, p => p.Id, ct);
        // Missing names become empty strings in the detail view. Each line's total is quantity
        // times unit cost, rounded with Money.Round2, so 4 × 2.5 gives 10.00. A line whose product
        // has no local match gets a null local id.
        return new BranchTransferDto(
            t.Id, t.Number, Direction(t, self),
            t.FromBranchId, t.FromBranchCode, t.FromBranchName ?? "",
            t.ToBranchId, t.ToBranchCode, t.ToBranchName ?? "",
            t.Date, t.SentAtUtc, t.SentByName ?? "",
            t.Status, t.HasDifference, t.Total, t.AcceptedTotal, t.LineCount,
            t.DecidedAtUtc, t.DecidedByName, t.RejectReason, t.ReturnedAtUtc != null,
            t.Note, t.SourceWarehouseName ?? "", t.TargetWarehouseName ?? "", t.ReceiverDocumentNumber,
            t.OutDocumentId, t.InDocumentId,
            [.. lines.Select(l => new BranchTransferLineDto(
                l.LineNo, l.ProductGlobalId, local.TryGetValue(l.ProductGlobalId, out var id) ? id : null,
                l.Name, l.Sku, l.Barcode, l.Unit, l.Quantity, l.UnitCost,
                Money.Round2(l.Quantity * l.UnitCost), l.AcceptedQuantity))]);
    }
}
