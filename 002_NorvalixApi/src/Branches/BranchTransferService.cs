/*
 * Moves stock between branches and keeps both sides' records of each transfer in step. On the
 * sending branch, PostOutAsync checks the products, prices the lines, takes the goods out of
 * stock, stores its own InTransit BranchTransfer and queues a "transferOut" message for the target
 * branch and, in some cases, the head office. On the receiving side, ApplyTransferOutAsync records
 * the incoming copy. AcceptAsync or RejectAsync then locks that copy, records the decision, and
 * queues "transferStatus" messages back. ApplyTransferStatusAsync applies that decision on the
 * sender or head office, and a rejection at the sender reverses the original outgoing document.
 * Every method shares one DbContext; only AcceptAsync and RejectAsync save and commit on their
 * own, while the others only add changes to the context.
 */
using Microsoft.EntityFrameworkCore;
using Norvalix.Api.Auditing;
using Norvalix.Api.Business;
using Norvalix.Api.Data;
using Norvalix.Core.Business;
using Norvalix.Core.Entities;
using Norvalix.Licensing.Online;

namespace Norvalix.Api.Branches;

/// <summary>Filiallar arası nəql: göndərən çıxış sənədi yaradır, qarşı tərəf qəbul edir və ya rədd edir.</summary>
public sealed class BranchTransferService(
    NorvalixDbContext db,
    SyncIdentity identity,
    BranchService branches,
    StockService stock,
    Numbering numbering,
    AuditLogger audit,
    TimeProvider time)
{
    /// <summary>
    /// PostOutAsync compares the serialized payload's Length against this limit, which is 900 *
    /// 1024 = 921,600.
    /// </summary>
    public const int MaxTransferBytes = 900 * 1024;

    /// <summary>
    /// Public operations call this first, so they fail with ModuleInactive before reading or
    /// writing any data when there is no active sync identity.
    /// </summary>
    public SyncActive RequireActive() => identity.Active ?? throw BranchErrors.ModuleInactive();

    /// <summary>
    /// Reads only the cached identity.Branches list and never refreshes it. The result holds joined
    /// branches other than the current one, and is an empty list when the module is inactive.
    /// </summary>
    public IReadOnlyList<SyncBranchInfo> Targets()
    {
        var active = identity.Active;
        return active is null
            ? []
            : [.. identity.Branches.Where(b => b.Joined && b.BranchId != active.BranchId)];
    }

    /// <summary>
    /// Because TryRefreshAsync swallows business errors, this can still return the older cached
    /// list when the refresh fails.
    /// </summary>
    public async Task<IReadOnlyList<SyncBranchInfo>> FreshTargetsAsync(CancellationToken ct)
    {
        await TryRefreshAsync(ct);
        return Targets();
    }

    /// <summary>
    /// Checks the cached list first and refreshes only on a miss, so a branch that joined after the
    /// cache was filled can still be found. TransferTargetInvalid is thrown only when the branch is
    /// still absent after the refresh.
    /// </summary>
    public async Task<SyncBranchInfo> ResolveTargetAsync(string branchId, CancellationToken ct)
    {
        RequireActive();
        var target = Targets().FirstOrDefault(b => b.BranchId == branchId);
        if (target is not null)
        {
            return target;
        }

        await TryRefreshAsync(ct);
        return Targets().FirstOrDefault(b => b.BranchId == branchId)
            ?? throw BranchErrors.TransferTargetInvalid();
    }

    /// <summary>
    /// The refresh is skipped when the branch service reports a reason it is unavailable. A
    /// BusinessException from the refresh is dropped, so callers fall back to the cached list; any
    /// other exception still propagates.
    /// </summary>
    private async Task TryRefreshAsync(CancellationToken ct)
    {
        if (branches.UnavailableReason is not null)
        {
            return;
        }

        try
        {
            await branches.RefreshMeAsync(ct);
        }
        catch (BusinessException)
        {
        }
    }

    /// <summary>
    /// Of the given products, picks the one without a GlobalId that comes first by name, so the
    /// error always names the same product for the same input. An empty id list never throws.
    /// </summary>
    public async Task EnsureCentralAsync(IReadOnlyCollection<Guid> productIds, CancellationToken ct)
    {
        var local = await db.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id) && p.GlobalId == null)
            .OrderBy(p => p.Name)
            .Select(p => p.Name)
            .FirstOrDefaultAsync(ct);
        if (local is not null)
        {
            throw BranchErrors.TransferLocalProduct(local);
        }
    }

    /// <summary>
    /// The caller must set doc.PeerBranchId, and the products dictionary must contain every line's
    /// ProductId, because both are dereferenced without checks. Nothing is saved here: stock moves,
    /// the transfer row, outbox rows and the audit entry are only added to the context.
    /// </summary>
    public async Task PostOutAsync(
        StockDocument doc,
        IReadOnlyList<StockDocumentLine> lines,
        IReadOnlyDictionary<Guid, Product> products,
        bool allowNegative,
        DateTimeOffset now,
        CancellationToken ct)
    {
        var active = RequireActive();
        var target = await ResolveTargetAsync(doc.PeerBranchId!, ct);
        // Yerli kart mərkəzi nomenklatura əsasında tapmaq mümkün deyil; göndərmə ümumən əvvəlcə dayanır.
        var local = lines.Select(l => products[l.ProductId]).FirstOrDefault(p => p.GlobalId is null);
        if (local is not null)
        {
            throw BranchErrors.TransferLocalProduct(local.Name);
        }

        // Maya dəyəri həmin anın standart kartından götürülür; qarşı anbardakı eyni anın axını buna görə dəqiq müqayisə olur.
        foreach (var line in lines)
        {
            // Any unit cost already on the line is overwritten with the product's current
            // AverageCost.
            line.UnitCost = products[line.ProductId].AverageCost;
        }

        // Each line amount is rounded to two decimals before summing, so the total equals the sum
        // of the rounded line amounts rather than a single rounded product.
        doc.Total = lines.Sum(l => Money.Round2(l.Quantity * l.UnitCost!.Value));
        // The outgoing document's Id doubles as the transfer Id. ReturnAsync relies on this when
        // it finds the document again by TransferId, and the BranchTransfer row below uses the
        // same Id.
        doc.TransferId = doc.Id;
        doc.PeerBranchName = SyncIdentity.Label(target.Code, target.Name);
        // A negative quantity takes the goods out of the source warehouse. The caller's
        // allowNegative decides whether stock may drop below zero.
        await stock.ApplyAsync(lines.Select(l =>
            new StockMove(l.ProductId, doc.WarehouseId, -l.Quantity))
            .ToList(), products, MovementSource.BranchTransferOut, doc.Id, doc.Number, now, allowNegative, ct);

        // Products with no barcode are left out of this map, so GetValueOrDefault gives them a
        // null barcode in the snapshot.
        var barcodes = await FirstBarcodesAsync([.. lines.Select(l => l.ProductId)], ct);
        var sourceWarehouseName = await db.Warehouses.AsNoTracking()
            .Where(w => w.Id == doc.WarehouseId).Select(w => w.Name)
            .FirstOrDefaultAsync(ct);
        // The snapshot is ordered by LineNo. The GlobalId dereference relies on the local-product
        // check above having already rejected any product without one.
        var snapshot = lines.OrderBy(l => l.LineNo).Select(l =>
        {
            var p = products[l.ProductId];
            return new SyncTransferLine(l.LineNo, p.GlobalId!.Value, p.Name, p.Sku,
                barcodes.GetValueOrDefault(p.Id), p.Unit, l.Quantity, l.UnitCost!.Value);
        }).ToList();
        // The payload carries both branches' ids, codes and names, so a receiver can build its
        // copy without looking anything up.
        var payload = SyncPayloads.Serialize(new SyncTransferPayload(
            SyncPayloads.Version, doc.Id, doc.Number,
            active.BranchId, active.BranchCode, active.BranchName,
            target.BranchId, target.Code, target.Name,
            doc.Date, now, doc.CreatedByName, sourceWarehouseName, doc.Note, doc.Total, snapshot));
        // The size check runs after the stock moves have been queued in the context and before any
        // transfer or outbox rows are added.
        if (payload.Length > MaxTransferBytes)
        {
            throw BranchErrors.TransferTooLarge();
        }

        // The sender stores its own InTransit copy so it can track the status that comes back.
        db.BranchTransfers.Add(new BranchTransfer
        {
            Id = doc.Id,
            Number = doc.Number,
            FromBranchId = active.BranchId,
            FromBranchCode = active.BranchCode,
            FromBranchName = active.BranchName,
            ToBranchId = target.BranchId,
            ToBranchCode = target.Code,
            ToBranchName = target.Name,
            Date = doc.Date,
            SentAtUtc = now,
            SentByName = doc.CreatedByName,
            SourceWarehouseName = sourceWarehouseName,
            Note = doc.Note,
            Status = BranchTransferStatus.InTransit,
            Total = doc.Total,
            Lines = SerializeLines(snapshot.Select(ToData)),
            LineCount = snapshot.Count,
            OutDocumentId = doc.Id,
            ReceivedAtUtc = now,
            UpdatedAtUtc = now
        });
        // The message goes to the target branch, and also to the head office unless either side is
        // the head office (see Recipients).
        foreach (var recipient in Recipients(active, target.BranchId))
        {
            db.SyncOutbox.Add(SyncOutbox.Create(active, recipient, "transferOut", payload, doc.Id, now));
        }

        audit.Add(AuditActions.BranchTransferSent, entityType: "BranchTransfer", entityId: doc.Id.ToString(),
            details: new { number = doc.Number, branchId = target.BranchId, lines = lines.Count, total = doc.Total });
    }

    /// <summary>Qəbul edən filialda hələ InTransit olan transferi qəbul edir və mədaxil sənədi yaradır.</summary>
    public async Task<BranchTransfer> AcceptAsync(
        Guid id,
        Guid warehouseId,
        IReadOnlyDictionary<int, decimal>? quantities,
        string? note,
        Actor actor,
        CancellationToken ct)
    {
        // A null quantities map accepts every line as sent. Its keys are the transfer's own LineNo
        // values, not new document line numbers.
        var active = RequireActive();
        // The transaction and the FOR UPDATE lock in LockIncomingAsync keep two concurrent
        // decisions on the same transfer from both seeing InTransit.
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        var transfer = await LockIncomingAsync(active, id, ct);
        // The warehouse is read without tracking; only its Id and Name are used below.
        var warehouse = await db.Warehouses.AsNoTracking().SingleOrDefaultAsync(w => w.Id == warehouseId, ct)
            ?? throw BusinessException.BadRequest("not_found", "Anbar tapılmadı");
        // The stored lines are the snapshot that ApplyTransferOutAsync wrote from the sender's
        // payload.
        var sourceLines = ReadLines(transfer.Lines);
        if (quantities is not null)
        {
            // An unknown line number fails the whole request instead of being silently ignored.
            foreach (var requested in quantities.Keys)
            {
                if (sourceLines.All(l => l.LineNo != requested))
                {
                    throw BusinessException.BadRequest("validation_failed", "Transferdə belə sətir yoxdur");
                }
            }
        }

        var accepted = sourceLines.Select(l =>
        {
            var value = quantities is not null && quantities.TryGetValue(l.LineNo, out var given)
                ? given
                : l.Quantity;
            // Zero is allowed and means that line is refused. Negative values and values above
            // 100,000,000 are rejected.
            if (value < 0 || value > 100_000_000)
            {
                throw BusinessException.BadRequest("validation_failed", "Miqdar düzgün deyil");
            }
            // The accepted quantity is rounded to three decimals before it is compared, stored or
            // posted.
            return l with { AcceptedQuantity = Money.Round3(value) };
        }).ToList();
        // Transferdəki heç bir sətir seçilməyibsə, boş sənəd yaratmaq əvəzinə açıq xəta qaytarırıq.
        if (accepted.All(l => l.AcceptedQuantity <= 0))
        {
            throw BranchErrors.TransferNothingAccepted();
        }
        // Only lines with a positive accepted quantity need a matching local product; fully
        // refused lines are never looked up.
        var globalIds = accepted.Where(l => l.AcceptedQuantity > 0).Select(l => l.ProductGlobalId).Distinct().ToList();
        // Matches the sender's global ids to this branch's own product ids, which are what stock
        // movements use.
        var products = await db.Products.AsNoTracking().Where(p => p.GlobalId != null && globalIds.Contains(p.GlobalId.Value))
            .Select(p => new { p.Id, GlobalId = p.GlobalId!.Value })
            .ToListAsync(ct);
        var map = products.ToDictionary(p => p.GlobalId, p => p.Id);
        // The error names the first accepted line, in transfer order, whose global product has no
        // local card.
        var missing = accepted.FirstOrDefault(l => l.AcceptedQuantity > 0 && !map.ContainsKey(l.ProductGlobalId));
        if (missing is not null)
        {
            throw BranchErrors.TransferProductMissing(missing.Name);
        }

        var now = time.GetUtcNow();
        // The receiving products are locked before the document number is taken and before stock
        // is applied. The locked set is passed to ApplyAsync below.
        var locked = await stock.LockProductsAsync(map.Values, ct);
        // The note is the transfer number, or "number: note" when a note is given, clipped to 1000
        // characters.
        var doc = new StockDocument
        {
            Number = await numbering.StockDocumentNumberAsync(StockDocumentType.BranchTransferIn, ct),
            Type = StockDocumentType.BranchTransferIn,
            Status = DocumentStatus.Posted,
            Date = Period.Today(time),
            WarehouseId = warehouse.Id,
            TransferId = transfer.Id,
            PeerBranchId = transfer.FromBranchId,
            PeerBranchName = SyncIdentity.Label(transfer.FromBranchCode, transfer.FromBranchName),
            Note = Clip(string.IsNullOrWhiteSpace(note) ? transfer.Number : $"{transfer.Number}: {note.Trim()}", 1000),
            CreatedAtUtc = now,
            CreatedById = actor.Id,
            CreatedByName = actor.Name,
            PostedAtUtc = now
        };
        var line = 0;
        foreach (var item in accepted.Where(l => l.AcceptedQuantity > 0).OrderBy(l => l.LineNo))
        {
            doc.Lines.Add(new StockDocumentLine
            {
                DocumentId = doc.Id,
                LineNo = ++line,
                ProductId = map[item.ProductGlobalId],
                Quantity = item.AcceptedQuantity!.Value,
                UnitCost = item.UnitCost
            });
        }

        // The receiving total uses the accepted quantities at the sender's unit costs, so it can
        // differ from the sent Total.
        doc.Total = doc.Lines.Sum(l => Money.Round2(l.Quantity * l.UnitCost!.Value));
        db.StockDocuments.Add(doc);
        // Positive quantities bring the goods in at the sender's unit cost. Negative stock is
        // always allowed here, since the movement only adds stock.
        await stock.ApplyAsync(doc.Lines.Select(l => new StockMove(l.ProductId, warehouse.Id, l.Quantity, l.UnitCost, true)).ToList(),
            locked, MovementSource.BranchTransferIn, doc.Id, doc.Number, now, true, ct);

        // The stored lines are replaced with versions that carry AcceptedQuantity, which the
        // status payload then reports back.
        transfer.Lines = SerializeLines(accepted);
        transfer.Status = BranchTransferStatus.Accepted;
        // A difference is any line whose accepted quantity differs from the sent one, including
        // lines refused with zero.
        transfer.HasDifference = accepted.Any(l => l.AcceptedQuantity != l.Quantity);
        transfer.AcceptedTotal = doc.Total;
        transfer.DecidedAtUtc = now;
        transfer.DecidedByName = actor.Name;
        transfer.ReceiverDocumentNumber = doc.Number;
        transfer.TargetWarehouseName = warehouse.Name;
        transfer.InDocumentId = doc.Id;
        transfer.UpdatedAtUtc = now;
        // Status messages are queued before the save, so they are committed in the same
        // transaction as the decision.
        AddStatusMessages(active, transfer, accepted, now);
        audit.Add(AuditActions.BranchTransferAccepted, entityType: "BranchTransfer", entityId: transfer.Id.ToString(),
            details: new { number = transfer.Number, fromBranchId = transfer.FromBranchId, documentNumber = doc.Number, transfer.HasDifference });
        // Saving comes before the commit. SaveDecisionAsync turns a DbUpdateException into
        // TransferNotPending.
        await SaveDecisionAsync(ct);
        await tx.CommitAsync(ct);
        return transfer;
    }

    /// <summary>
    /// The reason must not be null, because it is trimmed directly. The stored lines are sent back
    /// unchanged, without accepted quantities.
    /// </summary>
    public async Task<BranchTransfer> RejectAsync(Guid id, string reason, Actor actor, CancellationToken ct)
    {
        var active = RequireActive();
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        var transfer = await LockIncomingAsync(active, id, ct);
        var now = time.GetUtcNow();
        transfer.Status = BranchTransferStatus.Rejected;
        transfer.RejectReason = Clip(reason.Trim(), 500);
        transfer.DecidedAtUtc = now;
        transfer.DecidedByName = actor.Name;
        transfer.UpdatedAtUtc = now;
        AddStatusMessages(active, transfer, ReadLines(transfer.Lines), now);
        audit.Add(AuditActions.BranchTransferRejected, entityType: "BranchTransfer", entityId: transfer.Id.ToString(),
            details: new { number = transfer.Number, fromBranchId = transfer.FromBranchId, transfer.RejectReason });
        await SaveDecisionAsync(ct);
        await tx.CommitAsync(ct);
        return transfer;
    }

    /// <summary>
    /// Returns false for messages this branch should not keep: a sender mismatch, no lines, or a
    /// transfer that is neither addressed here nor seen by the head office. Returns true once the
    /// copy is stored or already exists. Nothing is saved here.
    /// </summary>
    public async Task<bool> ApplyTransferOutAsync(SyncActive active, SyncIncomingMessage message, SyncTransferPayload p, CancellationToken ct)
    {
        if (message.From != p.FromBranchId || p.Lines.Count == 0)
        {
            return false;
        }
        // The head office keeps a copy of transfers between other branches, but only the target
        // branch treats the copy as incoming.
        var incoming = p.ToBranchId == active.BranchId;
        // Transferin surətini yalnız qəbul edən filial və ya baş ofis saxlayır.
        if (!incoming && !active.IsHeadOffice)
        {
            return false;
        }
        // Eyni mərkəzi GUID-i sonradan dəyişdirilə bilməz; təkrar sənəd yaratmaqdansa mövcud sətri qoruyuruq.
        if (await db.BranchTransfers.AnyAsync(t => t.Id == p.TransferId, ct))
        {
            // A repeated delivery of the same transfer is reported as handled without changing the
            // stored copy.
            return true;
        }

        var now = time.GetUtcNow();
        // Text fields from the message are clipped to column-sized lengths before they are stored.
        db.BranchTransfers.Add(new BranchTransfer
        {
            Id = p.TransferId,
            Number = Clip(p.Number, 32),
            FromBranchId = p.FromBranchId,
            FromBranchCode = Clip(p.FromBranchCode, 16),
            FromBranchName = ClipNull(p.FromBranchName, 128),
            ToBranchId = p.ToBranchId,
            ToBranchCode = Clip(p.ToBranchCode, 16),
            ToBranchName = ClipNull(p.ToBranchName, 128),
            Date = p.Date,
            SentAtUtc = p.SentAtUtc,
            SentByName = ClipNull(p.SentByName, 128),
            SourceWarehouseName = ClipNull(p.WarehouseName, 128),
            Note = ClipNull(p.Note, 1000),
            Status = BranchTransferStatus.InTransit,
            Total = p.Total,
            Lines = SerializeLines(p.Lines.Select(ToData)),
            LineCount = p.Lines.Count,
            ReceivedAtUtc = now,
            UpdatedAtUtc = now
        });
        // The audit entry is written only on the receiving branch, not for the head office's copy.
        if (incoming)
        {
            audit.Add(AuditActions.BranchTransferReceived, entityType: "BranchTransfer", entityId: p.TransferId.ToString(),
                details: new { number = p.Number, fromBranchId = p.FromBranchId, lines = p.Lines.Count });
        }
        return true;
    }

    public async Task<bool> ApplyTransferStatusAsync(SyncActive active, SyncIncomingMessage message, SyncTransferStatusPayload p, CancellationToken ct)
    {
        // Only the receiving branch may report a decision, and a status of InTransit is not a
        // decision.
        if (message.From != p.ToBranchId || p.Status == BranchTransferStatus.InTransit)
        {
            return false;
        }
        // The sending branch and the head office apply decisions; any other branch ignores them.
        var sender = p.FromBranchId == active.BranchId;
        if (!sender && !active.IsHeadOffice)
        {
            return false;
        }
        var now = time.GetUtcNow();
        var transfer = await db.BranchTransfers.SingleOrDefaultAsync(t => t.Id == p.TransferId, ct);
        // A status can arrive before, or without, the transfer copy. An InTransit stub with empty
        // lines is created so the decision below can still be applied to it.
        if (transfer is null)
        {
            transfer = new BranchTransfer
            {
                Id = p.TransferId,
                Number = Clip(p.Number, 32),
                FromBranchId = p.FromBranchId,
                FromBranchCode = Clip(p.FromBranchCode, 16),
                FromBranchName = ClipNull(p.FromBranchName, 128),
                ToBranchId = p.ToBranchId,
                ToBranchCode = Clip(p.ToBranchCode, 16),
                ToBranchName = ClipNull(p.ToBranchName, 128),
                Date = p.Date,
                SentAtUtc = p.SentAtUtc,
                Status = BranchTransferStatus.InTransit,
                Total = p.Total,
                Lines = "[]",
                ReceivedAtUtc = now
            };
            if (sender)
            {
                // On the sender, the stub is linked to the local outgoing document if one exists
                // with this transfer id.
                transfer.OutDocumentId = await db.StockDocuments.AsNoTracking()
                    .Where(d => d.TransferId == p.TransferId && d.Type == StockDocumentType.BranchTransferOut)
                    .Select(d => (Guid?)d.Id).FirstOrDefaultAsync(ct);
            }
            db.BranchTransfers.Add(transfer);
        }
        // Only the first decision is applied; later or repeated status messages are acknowledged
        // and left unapplied.
        if (transfer.Status != BranchTransferStatus.InTransit)
        {
            return true;
        }
        transfer.Status = p.Status;
        transfer.DecidedAtUtc = p.DecidedAtUtc;
        transfer.DecidedByName = ClipNull(p.DecidedByName, 128);
        transfer.RejectReason = ClipNull(p.Reason, 500);
        transfer.ReceiverDocumentNumber = ClipNull(p.DocumentNumber, 32);
        transfer.TargetWarehouseName = ClipNull(p.WarehouseName, 128);
        transfer.AcceptedTotal = p.AcceptedTotal;
        transfer.HasDifference = p.HasDifference;
        // The receiver's lines, including accepted quantities, replace the sent lines or fill the
        // empty stub.
        transfer.Lines = SerializeLines(p.Lines.Select(ToData));
        transfer.LineCount = p.Lines.Count;
        transfer.UpdatedAtUtc = now;
        // Only the sender puts rejected goods back into stock; the head office just records the
        // decision.
        if (sender && p.Status == BranchTransferStatus.Rejected)
        {
            await ReturnAsync(transfer, now, ct);
        }
        return true;
    }

    /// <summary>
    /// Finds the outgoing document through the transfer id. A missing or non-Posted document is
    /// skipped, so a repeated return does not reverse the stock twice.
    /// </summary>
    private async Task ReturnAsync(BranchTransfer transfer, DateTimeOffset now, CancellationToken ct)
    {
        var doc = await db.StockDocuments.Include(d => d.Lines).SingleOrDefaultAsync(d =>
            d.TransferId == transfer.Id && d.Type == StockDocumentType.BranchTransferOut, ct);
        if (doc is null || doc.Status != DocumentStatus.Posted)
        {
            return;
        }
        var ids = doc.Lines.Select(l => l.ProductId);
        // The document's products are locked before its stock movements are reversed.
        var products = await stock.LockProductsAsync(ids, ct);
        await stock.ReverseAsync(doc.Id, products, now, true, ct);
        // Cancelling the document is what stops later calls from reversing it again.
        doc.Status = DocumentStatus.Cancelled;
        doc.CancelledAtUtc = now;
        transfer.ReturnedAtUtc = now;
        audit.Add(AuditActions.BranchTransferReturned, entityType: "BranchTransfer", entityId: transfer.Id.ToString(),
            details: new { number = transfer.Number, transfer.ToBranchId, transfer.RejectReason });
    }

    /// <summary>
    /// Example: branch A, not the head office, sending to branch B gives [B, head office]. If A is
    /// the head office, or B is, the result is just [B].
    /// </summary>
    public IReadOnlyList<string> Recipients(SyncActive self, string otherBranchId)
    {
        var result = new List<string> { SyncRecipients.Branch(otherBranchId) };
        if (!self.IsHeadOffice && otherBranchId != identity.HeadOfficeBranchId)
        {
            result.Add(SyncRecipients.HeadOffice);
        }
        return result;
    }

    /// <summary>
    /// Builds a single payload and sends it to the transfer's source branch, plus the head office
    /// when Recipients adds it. A missing decision time falls back to now.
    /// </summary>
    private void AddStatusMessages(SyncActive active, BranchTransfer t, IReadOnlyList<BranchTransferLineData> lines, DateTimeOffset now)
    {
        var payload = SyncPayloads.Serialize(new SyncTransferStatusPayload(
            SyncPayloads.Version, t.Id, t.Number,
            t.FromBranchId, t.FromBranchCode, t.FromBranchName,
            t.ToBranchId, t.ToBranchCode, t.ToBranchName,
            t.Date, t.SentAtUtc, t.Total, t.Status, t.DecidedAtUtc ?? now, t.DecidedByName, t.RejectReason,
            t.ReceiverDocumentNumber, t.TargetWarehouseName, t.AcceptedTotal, t.HasDifference,
            [.. lines.Select(l => new SyncTransferLine(l.LineNo, l.ProductGlobalId, l.Name, l.Sku, l.Barcode,
                l.Unit, l.Quantity, l.UnitCost, l.AcceptedQuantity))]));
        foreach (var recipient in Recipients(active, t.FromBranchId))
        {
            db.SyncOutbox.Add(SyncOutbox.Create(active, recipient, "transferStatus", payload, t.Id, now));
        }
    }

    /// <summary>
    /// The interpolated id becomes a query parameter. FOR UPDATE holds the row until the caller's
    /// transaction ends, so callers must open one first.
    /// </summary>
    private async Task<BranchTransfer> LockIncomingAsync(SyncActive active, Guid id, CancellationToken ct)
    {
        var transfer = await db.BranchTransfers.FromSql($"SELECT * FROM branch_transfers WHERE id = {id} FOR UPDATE")
            .SingleOrDefaultAsync(ct);
        // GUID-i tanımayan və ya başqasına yönəlmiş transfer üçün fərq etmədən eyni xəta qaytarılır.
        if (transfer is null || transfer.ToBranchId != active.BranchId)
        {
            throw BranchErrors.TransferNotFound();
        }
        // A transfer that is already accepted or rejected cannot be decided again.
        if (transfer.Status != BranchTransferStatus.InTransit)
        {
            throw BranchErrors.TransferNotPending();
        }
        return transfer;
    }

    private async Task SaveDecisionAsync(CancellationToken ct)
    {
        try
        {
            // Changes queued by the decision methods, including stock movements, outbox rows and
            // audit entries, are written together in this one save.
            await db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException)
        {
            // Filtrdən sonra yarışan qəbul və ya cari transfer üçün verilən nəqliyyat mesajı növbəti qərarı boş qoyur.
            throw BranchErrors.TransferNotPending();
        }
    }

    /// <summary>
    /// Takes each product's barcode that sorts first in ordinal order. Products with no barcode are
    /// absent from the result.
    /// </summary>
    private async Task<Dictionary<Guid, string?>> FirstBarcodesAsync(IReadOnlyList<Guid> productIds, CancellationToken ct) =>
        (await db.ProductBarcodes.AsNoTracking().Where(b => productIds.Contains(b.ProductId))
            .Select(b => new { b.ProductId, b.Code }).ToListAsync(ct))
        .GroupBy(b => b.ProductId)
        .ToDictionary(g => g.Key, g => g.Select(x => x.Code).Order(StringComparer.Ordinal).First());

    /// <summary>
    /// JSON "null" becomes an empty list instead of null.
    /// </summary>
    public static List<BranchTransferLineData> ReadLines(string json) =>
        System.Text.Json.JsonSerializer.Deserialize<List<BranchTransferLineData>>(json, SyncPayloads.Json) ?? [];

    private static string SerializeLines(IEnumerable<BranchTransferLineData> lines) =>
        System.Text.Json.JsonSerializer.Serialize(lines.ToList(), SyncPayloads.Json);

    /// <summary>
    /// Copies the sync line field for field, keeping AcceptedQuantity when the message has one.
    /// </summary>
    private static BranchTransferLineData ToData(SyncTransferLine l) =>
        new(l.LineNo, l.ProductGlobalId, l.Name, l.Sku, l.Barcode, l.Unit, l.Quantity, l.UnitCost, l.AcceptedQuantity);

    /// <summary>
    /// Truncates by character count; for example, Clip("ABCDEFG", 4) gives "ABCD". A null value
    /// needs ClipNull, which passes null through.
    /// </summary>
    private static string Clip(string value, int max) => value.Length <= max ? value : value[..max];
    private static string? ClipNull(string? value, int max) => value is null ? null : Clip(value, max);
}
