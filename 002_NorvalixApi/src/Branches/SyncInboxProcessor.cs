using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Norvalix.Api.Auditing;
using Norvalix.Api.Data;
using Norvalix.Core.Entities;
using Norvalix.Licensing;
using Norvalix.Licensing.Online;

namespace Norvalix.Api.Branches;

/// <summary>
/// Everything is idempotent. A message id already in the inbox
/// is skipped. Sales, shifts, documents and money rows are upserted by branch and
/// original id, so re-delivery or retry lands on the same row. A processed message
/// does not keep its encrypted contents.
/// </summary>
public sealed class SyncInboxProcessor
{
    private readonly IServiceScopeFactory scopes;
    private readonly SyncIdentity identity;
    private readonly TimeProvider time;
    private readonly ILogger<SyncInboxProcessor> logger;

    public const int MaxAttempts = 5;

    public SyncInboxProcessor(IServiceScopeFactory scopes, SyncIdentity identity,
        TimeProvider time, ILogger<SyncInboxProcessor> logger)
    {
        this.scopes = scopes;
        this.identity = identity;
        this.time = time;
        this.logger = logger;
    }

    private static readonly HashSet<string> HeadOfficeTypes = new() { "sale", "return", "shift", "stockDocument", "stockSnapshot", "moneyTransaction" };
    private static readonly HashSet<string> CatalogTypes = new() { "catalogCategory", "catalogProduct", "price" };
    private static readonly HashSet<string> TransferTypes = new() { "transferOut", "transferStatus" };

    /// <summary>Types this build knows how to apply. Anything else is archived as Unsupported and retried on the next start.</summary>
    public static bool IsKnownType(string type) =>
        HeadOfficeTypes.Contains(type) || CatalogTypes.Contains(type) || TransferTypes.Contains(type);

    /// <summary>Stores and applies one message pulled by SyncWorker. Returns null when it was already known.</summary>
    public async Task<SyncInboxStatus?> ProcessAsync(SyncActive active, SyncIncomingMessage message, CancellationToken ct)
    {
        using var scope = scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<NorvalixDbContext>();

        // A message id already stored in any status returns null without counting an attempt. Only
        // the retry sweeps re-run stored messages.
        if (await db.SyncInbox.AsNoTracking().AnyAsync(m => m.Id == message.Id, ct))
            return null;

        var row = new SyncInboxMessage
        {
            Id = message.Id,
            Seq = message.Seq,
            FromBranch = message.From,
            To = message.To,
            Type = message.Type,
            CreatedAtUtc = message.CreatedAtUtc,
            ReceivedAtUtc = time.GetUtcNow(),
        };

        // The row is not added yet. The outcome path adds it together with its final status in one
        // save.
        return await HandleAsync(scope, db, active, message, row, isNew: true, ct);
    }

    /// <summary>Retry sweep, run every cycle: retries failed messages that still carry their payload.</summary>
    public async Task<int> RetryFailedAsync(SyncActive active, CancellationToken ct)
    {
        // At most a hundred per sweep, oldest first.
        List<Guid> ids;
        using (var scope = scopes.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<NorvalixDbContext>();
            ids = await db.SyncInbox.AsNoTracking()
                .Where(m => m.Status == SyncInboxStatus.Failed && m.Attempts < MaxAttempts && m.Data != null)
                .OrderBy(m => m.Seq)
                .Select(m => m.Id)
                .Take(100)
                .ToListAsync(ct);
        }

        var processed = 0;
        foreach (var id in ids)
        {
            using var scope = scopes.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<NorvalixDbContext>();
            var row = await db.SyncInbox.SingleAsync(m => m.Id == id, ct);
            var message = new SyncIncomingMessage(row.Seq, row.Id, row.FromBranch, row.To,
                row.Type, row.CreatedAtUtc, row.Nonce!, row.Data!);

            if (await HandleAsync(scope, db, active, message, row, isNew: false, ct) == SyncInboxStatus.Processed)
                processed++;
        }
        return processed;
    }

    /// <summary>
    /// Second sweep, run once per process: messages archived as Unsupported that still carry their encrypted
    /// payload get a fresh pass when their type is one this build knows how to apply.
    /// </summary>
    public async Task<int> RetryUnsupportedAsync(SyncActive active, CancellationToken ct)
    {
        // This sweep has no attempt limit and no batch limit. Only rows whose type is now known
        // and that kept both nonce and data are loaded.
        List<Guid> ids;
        using (var scope = scopes.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<NorvalixDbContext>();
            // The type list is materialized so Contains can be translated into the SQL filter.
            var types = HeadOfficeTypes.Concat(CatalogTypes).Concat(TransferTypes).ToList();
            ids = await db.SyncInbox.AsNoTracking()
                .Where(m => m.Status == SyncInboxStatus.Unsupported && m.Data != null && m.Nonce != null && types.Contains(m.Type))
                .OrderBy(m => m.Seq)
                .Select(m => m.Id)
                .ToListAsync(ct);
        }

        var processed = 0;
        foreach (var id in ids)
        {
            using var scope = scopes.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<NorvalixDbContext>();
            var row = await db.SyncInbox.SingleAsync(m => m.Id == id, ct);
            var message = new SyncIncomingMessage(row.Seq, row.Id, row.FromBranch, row.To,
                row.Type, row.CreatedAtUtc, row.Nonce!, row.Data!);

            if (await HandleAsync(scope, db, active, message, row, isNew: false, ct) == SyncInboxStatus.Processed)
                processed++;
        }

        if (processed > 0)
            logger.LogInformation("Əvvəlki versiyanın saxladığı {Count} mesaj emal olundu.", processed);

        return processed;
    }

    private async Task<SyncInboxStatus> HandleAsync(IServiceScope scope, NorvalixDbContext db,
        SyncActive active, SyncIncomingMessage message, SyncInboxMessage row, bool isNew, CancellationToken ct)
    {
        // Attempts counts every pass, including decrypt failures and Unsupported or Skipped
        // outcomes. RetryFailedAsync stops picking a message up once this reaches MaxAttempts.
        row.Attempts++;

        byte[] plaintext;
        try
        {
            plaintext = SyncCrypto.Open(active.OrgKey, message, active.OrgId);
        }
        catch (CryptographicException)
        {
            // No payload is kept here, so Data is null and the retry sweep never picks this
            // message up again. A decrypt failure is final.
            await FailAsync(scope, db, row, isNew, "decrypt_failed", null, ct);
            return SyncInboxStatus.Failed;
        }

        var version = SyncPayloads.ReadVersion(plaintext);
        // Version must be exactly SyncPayloads.Version. Both a newer and an unreadable or older version are archived
        // as Unsupported with their payload, like an unknown type.
        if (!IsKnownType(message.Type) || version != SyncPayloads.Version)
        {
            // Not applied: it is archived as Unsupported with its payload so the
            // person in charge can see it, and a later app version can retry.
            return await FinishAsync(db, row, isNew, SyncInboxStatus.Unsupported, message, ct);
        }

        // Types meant for head office are only applied on the head office; anywhere
        // else they are dropped rather than failed so they are not retried.
        if (HeadOfficeTypes.Contains(message.Type) && !active.IsHeadOffice)
            return await FinishAsync(db, row, isNew, SyncInboxStatus.Skipped, null, ct);

        // Catalog masters are head-office-owned: a branch only applies messages
        // sent by its head office (or by anyone, when none is designated yet).
        if (CatalogTypes.Contains(message.Type) && (active.IsHeadOffice || !FromHeadOffice(message)))
            return await FinishAsync(db, row, isNew, SyncInboxStatus.Skipped, null, ct);

        try
        {
            await using (var tx = await db.Database.BeginTransactionAsync(ct))
            {
                var now = time.GetUtcNow();
                // False means nothing was applied. The transaction is rolled back and the message
                // is recorded as Skipped, not Failed, so it is not retried.
                if (await ApplyAsync(scope, db, active, message, plaintext, now, ct))
                {
                    row.Status = SyncInboxStatus.Processed;
                    row.ProcessedAtUtc = now;
                    row.Error = null;
                    // A processed message drops its encrypted copy. Only Unsupported and Failed
                    // rows keep one.
                    row.Nonce = null;
                    row.Data = null;
                    if (isNew) db.SyncInbox.Add(row);
                    await db.SaveChangesAsync(ct);
                    await tx.CommitAsync(ct);
                    return SyncInboxStatus.Processed;
                }

                await tx.RollbackAsync(ct);
            }

            // Whatever was tracked belongs to the rolled-back transaction; if this
            // was a fresh message it is re-added below, not left dangling as Added.
            db.ChangeTracker.Clear();
            // A new row is not attached here because FinishAsync and FailAsync add it themselves.
            // Adding it twice would track it twice.
            if (!isNew)
                db.Entry(row).State = EntityState.Modified;
            return await FinishAsync(db, row, isNew, SyncInboxStatus.Skipped, null, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            var error = ex is JsonException ? "invalid_payload: " + ex.Message : $"{ex.GetType().Name}: {ex.Message}";

            db.ChangeTracker.Clear();
            if (!isNew)
                db.Entry(row).State = EntityState.Modified;
            // Unlike a decrypt failure, an apply failure keeps its nonce and data, so the retry
            // sweep can retry it up to MaxAttempts.
            await FailAsync(scope, db, row, isNew, error, message, ct);
            return SyncInboxStatus.Failed;
        }
    }

    private async Task<SyncInboxStatus> FinishAsync(NorvalixDbContext db, SyncInboxMessage row, bool isNew,
        SyncInboxStatus status, SyncIncomingMessage? keep, CancellationToken ct)
    {
        row.Status = status;
        row.ProcessedAtUtc = time.GetUtcNow();
        // A null keep clears the payload. Only the Unsupported path passes the message in to keep
        // it.
        row.Nonce = keep?.Nonce;
        row.Data = keep?.Data;
        if (isNew) db.SyncInbox.Add(row);
        await db.SaveChangesAsync(ct);
        return status;
    }

    private async Task FailAsync(IServiceScope scope, NorvalixDbContext db, SyncInboxMessage row, bool isNew,
        string error, SyncIncomingMessage? keepPayload, CancellationToken ct)
    {
        row.Status = SyncInboxStatus.Failed;
        // The error is cut to 500 characters. A 700-character exception message keeps its first
        // 500.
        row.Error = error.Length > 500 ? error[..500] : error;
        // Keeps the encrypted copy of the failed message so the retry sweep can
        // apply it once the cause is fixed.
        row.Nonce = keepPayload?.Nonce;
        row.Data = keepPayload?.Data;
        if (isNew) db.SyncInbox.Add(row);

        logger.LogWarning("Filial mesajı emal olunmadı: {Id} ({Type}, {From}, cəhd {Attempt}): {Error}",
            row.Id, row.Type, row.FromBranch, row.Attempts, row.Error);

        // Audit is written only on the first failure. Later retry failures are logged but add no
        // audit entries.
        if (row.Attempts == 1)
            scope.ServiceProvider.GetRequiredService<AuditLogger>().Add(
                AuditActions.SyncMessageFailed, null, null, "SyncMessage", row.Id.ToString(),
                new { row.Type, row.FromBranch, row.Seq, row.Error });

        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// With no head office designated, any sender counts as head office.
    /// </summary>
    private bool FromHeadOffice(SyncIncomingMessage message) =>
        identity.HeadOfficeBranchId is null || message.From == identity.HeadOfficeBranchId;

    /// <summary>Returns false when the message carries nothing to apply.</summary>
    private static async Task<bool> ApplyAsync(IServiceScope scope, NorvalixDbContext db, SyncActive active,
        SyncIncomingMessage message, byte[] plaintext, DateTimeOffset now, CancellationToken ct)
    {
        switch (message.Type)
        {
            case "sale":
            case "return":
                await ApplySaleAsync(db, message, SyncPayloads.Deserialize<SyncSalePayload>(plaintext), now, ct);
                return true;

            case "shift":
                await ApplyShiftAsync(db, message, SyncPayloads.Deserialize<SyncShiftPayload>(plaintext), now, ct);
                return true;

            case "stockDocument":
                await ApplyDocumentAsync(db, message, SyncPayloads.Deserialize<SyncStockDocumentPayload>(plaintext), now, ct);
                return true;

            case "moneyTransaction":
                await ApplyMoneyAsync(db, message, SyncPayloads.Deserialize<SyncMoneyPayload>(plaintext), now, ct);
                return true;

            case "stockSnapshot":
                await ApplySnapshotAsync(db, message, SyncPayloads.Deserialize<SyncStockSnapshotPayload>(plaintext), now, ct);
                return true;

            case "catalogCategory":
                await Catalog(scope, db, active, now).ApplyCategoriesAsync(SyncPayloads.Deserialize<SyncCatalogCategoriesPayload>(plaintext), ct);
                return true;
            case "catalogProduct":
                await Catalog(scope, db, active, now).ApplyProductsAsync(SyncPayloads.Deserialize<SyncCatalogProductsPayload>(plaintext), ct);
                return true;
            case "price":
                await Catalog(scope, db, active, now).ApplyPricesAsync(SyncPayloads.Deserialize<SyncPricesPayload>(plaintext), ct);
                return true;

            case "transferOut":
                return await scope.ServiceProvider.GetRequiredService<BranchTransferService>()
                    .ApplyTransferOutAsync(active, message, SyncPayloads.Deserialize<SyncTransferPayload>(plaintext), ct);
            case "transferStatus":
                return await scope.ServiceProvider.GetRequiredService<BranchTransferService>()
                    .ApplyTransferStatusAsync(active, message, SyncPayloads.Deserialize<SyncTransferStatusPayload>(plaintext), ct);

            default:
                return false;
        }
    }

    private static CatalogApplier Catalog(IServiceScope scope, NorvalixDbContext db, SyncActive active, DateTimeOffset now) =>
        new(db, active, scope.ServiceProvider.GetRequiredService<AuditLogger>(), now);

    private static decimal PaymentAmount(SyncSalePayload p, PaymentMethod method) =>
        p.Payments.Where(x => x.Method == method).Sum(x => x.Amount);

    private static async Task ApplySaleAsync(NorvalixDbContext db, SyncIncomingMessage message, SyncSalePayload p,
        DateTimeOffset now, CancellationToken ct)
    {
        // The key is branch plus the branch's own id. Two branches may reuse the same sale id
        // without colliding.
        var existing = await db.BranchSales.FindAsync([message.From, p.Id], ct);
        if (existing is null)
        {
            // Number is set again just below, truncated. The "[]" defaults only fill the required
            // columns before the payload values overwrite them.
            existing = new BranchSale { BranchId = message.From, Id = p.Id, Number = p.Number, Payments = "[]", Lines = "[]" };
            db.BranchSales.Add(existing);
        }

        existing.Number = Truncate(p.Number, 32);
        existing.Type = p.Type;
        existing.CreatedAtUtc = p.CreatedAtUtc;
        existing.ShiftId = p.ShiftId;
        existing.TerminalCode = Truncate(p.TerminalCode, 8);
        existing.WarehouseName = Truncate(p.WarehouseName, 128);
        existing.CashierName = Truncate(p.CashierName, 128);
        existing.CustomerName = Truncate(p.CustomerName, 256);
        existing.Subtotal = p.Subtotal;
        existing.DiscountTotal = p.DiscountTotal;
        existing.Total = p.Total;
        existing.VatTotal = p.VatTotal;
        existing.CostTotal = p.CostTotal;
        // Profit is derived rather than taken from the payload. For example, Total 120 and
        // CostTotal 85 give a profit of 35.
        existing.Profit = p.Total - p.CostTotal;
        // Amounts are summed per method, so two card payments of 10 and 15 give CardAmount 25. A
        // method with no payments gives 0.
        existing.CashAmount = PaymentAmount(p, PaymentMethod.Cash);
        existing.CardAmount = PaymentAmount(p, PaymentMethod.Card);
        existing.CreditAmount = PaymentAmount(p, PaymentMethod.Credit);
        existing.OriginalSaleId = p.OriginalSaleId;
        existing.OriginalSaleNumber = Truncate(p.OriginalSaleNumber, 32);
        existing.Payments = JsonSerializer.Serialize(p.Payments, SyncPayloads.Json);
        existing.Lines = JsonSerializer.Serialize(p.Lines, SyncPayloads.Json);
        existing.MessageId = message.Id;
        existing.ReceivedAtUtc = now;
    }

    private static async Task ApplyShiftAsync(NorvalixDbContext db, SyncIncomingMessage message, SyncShiftPayload p,
        DateTimeOffset now, CancellationToken ct)
    {
        var existing = await db.BranchShifts.FindAsync([message.From, p.Id], ct);
        if (existing is null)
        {
            existing = new BranchShift { BranchId = message.From, Id = p.Id };
            db.BranchShifts.Add(existing);
        }

        existing.Number = p.Number;
        existing.TerminalCode = Truncate(p.TerminalCode, 8);
        existing.TerminalName = Truncate(p.TerminalName, 128);
        existing.OpenedAtUtc = p.OpenedAtUtc;
        existing.OpenedByName = Truncate(p.OpenedByName, 128);
        existing.ClosedAtUtc = p.ClosedAtUtc;
        existing.ClosedByName = Truncate(p.ClosedByName, 128);
        existing.OpeningCash = p.OpeningCash;
        existing.ClosingCash = p.ClosingCash;
        existing.ExpectedCash = p.ExpectedCash;
        existing.SalesCount = p.SalesCount;
        existing.ReturnsCount = p.ReturnsCount;
        existing.SalesTotal = p.SalesTotal;
        existing.ReturnsTotal = p.ReturnsTotal;
        existing.DiscountTotal = p.DiscountTotal;
        existing.CashTotal = p.CashTotal;
        existing.CardTotal = p.CardTotal;
        existing.CreditTotal = p.CreditTotal;
        existing.NetTotal = p.NetTotal;
        existing.MessageId = message.Id;
        existing.ReceivedAtUtc = now;
    }

    private static async Task ApplyDocumentAsync(NorvalixDbContext db, SyncIncomingMessage message, SyncStockDocumentPayload p,
        DateTimeOffset now, CancellationToken ct)
    {
        var existing = await db.BranchDocuments.FindAsync([message.From, p.Id], ct);
        if (existing is null)
        {
            existing = new BranchDocument { BranchId = message.From, Id = p.Id, Number = p.Number, Lines = "[]" };
            db.BranchDocuments.Add(existing);
        }
        else if (existing.Status == DocumentStatus.Cancelled && p.Status != DocumentStatus.Cancelled)
        {
            // A cancelled paper cannot come back to life from a resent or
            // reordered earlier snapshot.
            return;
        }

        existing.Number = Truncate(p.Number, 32);
        existing.Type = p.DocType;
        existing.Status = p.Status;
        existing.Date = p.Date;
        existing.WarehouseName = Truncate(p.WarehouseName, 128);
        existing.TargetWarehouseName = Truncate(p.TargetWarehouseName, 128);
        existing.CounterpartyName = Truncate(p.CounterpartyName, 256);
        existing.Total = p.Total;
        existing.PaidAmount = p.PaidAmount;
        existing.Note = Truncate(p.Note, 1000);
        existing.CreatedByName = Truncate(p.CreatedByName, 128);
        // A payload without a posting time keeps the one already stored, so an earlier unposted
        // snapshot cannot clear it.
        existing.PostedAtUtc = p.PostedAtUtc ?? existing.PostedAtUtc;
        existing.CancelledAtUtc = p.CancelledAtUtc;
        existing.LineCount = p.LineCount;
        // A payload that omits its lines does not overwrite stored lines. It fills them only when
        // nothing was stored yet.
        if (!p.LinesOmitted || existing.Lines == "[]")
        {
            existing.Lines = JsonSerializer.Serialize(p.Lines, SyncPayloads.Json);
            existing.LinesOmitted = p.LinesOmitted;
        }
        existing.MessageId = message.Id;
        existing.ReceivedAtUtc = now;
    }

    private static async Task ApplyMoneyAsync(NorvalixDbContext db, SyncIncomingMessage message, SyncMoneyPayload p,
        DateTimeOffset now, CancellationToken ct)
    {
        var existing = await db.BranchMoney.FindAsync([message.From, p.Id], ct);
        if (existing is null)
        {
            existing = new BranchMoney { BranchId = message.From, Id = p.Id };
            db.BranchMoney.Add(existing);
        }
        else if (existing.Deleted && !p.Deleted)
        {
            // A late or reordered edit snapshot must not bring back a movement
            // that was already deleted.
            return;
        }

        existing.Kind = p.Kind;
        existing.DateUtc = p.DateUtc;
        existing.Amount = p.Amount;
        existing.AccountName = Truncate(p.AccountName, 128);
        existing.AccountType = p.AccountType;
        existing.CategoryName = Truncate(p.CategoryName, 128);
        existing.CounterpartyName = Truncate(p.CounterpartyName, 256);
        existing.Note = Truncate(p.Note, 500);
        existing.DocumentNumber = Truncate(p.DocumentNumber, 32);
        existing.CreatedByName = Truncate(p.CreatedByName, 128);
        existing.TransferGroupId = p.TransferGroupId;
        existing.Deleted = p.Deleted;
        existing.MessageId = message.Id;
        existing.ReceivedAtUtc = now;
    }

    private static async Task ApplySnapshotAsync(NorvalixDbContext db, SyncIncomingMessage message, SyncStockSnapshotPayload p,
        DateTimeOffset now, CancellationToken ct)
    {
        // Part must satisfy 0 <= Part < Parts. Raising JsonException makes the message fail with
        // an invalid_payload error and keeps it for retry.
        if (p.Parts < 1 || p.Part < 0 || p.Part >= p.Parts)
            throw new JsonException("Görüntünün hissəsi düzgün deyil.");

        // A complete snapshot already held for this branch that is at least as
        // new as this one wins; this part is dropped.
        var latestCompleteAt = await db.BranchStockSnapshots.AsNoTracking()
            .Where(s => s.BranchId == message.From && s.Complete)
            .OrderByDescending(s => s.TakenAtUtc)
            .Select(s => (DateTimeOffset?)s.TakenAtUtc)
            .FirstOrDefaultAsync(ct);
        // Ties go to the held snapshot. A part whose TakenAtUtc equals the newest complete
        // snapshot's time is dropped, so a resent final part cannot rebuild a snapshot that is
        // already complete.
        if (latestCompleteAt is not null && latestCompleteAt >= p.TakenAtUtc) return;

        var snapshot = await db.BranchStockSnapshots.FindAsync([message.From, p.SnapshotId], ct);
        if (snapshot is null)
        {
            snapshot = new BranchStockSnapshot { BranchId = message.From, SnapshotId = p.SnapshotId, TakenAtUtc = p.TakenAtUtc, Parts = p.Parts };
            db.BranchStockSnapshots.Add(snapshot);
        }

        // Clearing this part's rows before re-adding makes a redelivered or retried part replace
        // its rows instead of doubling them. Other parts of the same snapshot are left untouched.
        await db.BranchStock
            .Where(r => r.BranchId == message.From && r.SnapshotId == p.SnapshotId && r.Part == p.Part)
            .ExecuteDeleteAsync(ct);

        db.BranchStock.AddRange(p.Items.Select(i => new BranchStockRow
        {
            BranchId = message.From,
            SnapshotId = p.SnapshotId,
            Part = p.Part,
            ProductId = i.ProductId,
            ProductGlobalId = i.ProductGlobalId,
            ProductName = Truncate(i.Name, 256) ?? string.Empty,
            Sku = Truncate(i.Sku, 64),
            Barcode = Truncate(i.Barcode, 64),
            Unit = i.Unit,
            WarehouseId = i.WarehouseId,
            WarehouseName = Truncate(i.WarehouseName, 128) ?? string.Empty,
            Quantity = i.Quantity,
            AverageCost = i.AverageCost,
            SalePrice = i.SalePrice,
        }));

        // Distinct keeps a resent part from counting twice. With Parts = 3, receiving parts 0, 2,
        // 2 and 1 gives [0, 1, 2], which completes the snapshot only after part 1 arrives.
        snapshot.ReceivedParts = snapshot.ReceivedParts.Append(p.Part).Distinct().Order().ToList();
        snapshot.ReceivedAtUtc = now;

        if (snapshot.ReceivedParts.Count >= snapshot.Parts)
        {
            // The rows are all in the same transaction as the last part, so an
            // older snapshot is dropped only once its replacement is complete.
            snapshot.Complete = true;
            // This query has no Complete filter, so incomplete snapshots taken at or before this
            // one are removed too. That includes ones a branch abandoned partway through.
            var older = db.BranchStockSnapshots
                .Where(s => s.BranchId == message.From && s.SnapshotId != p.SnapshotId && s.TakenAtUtc <= p.TakenAtUtc);
            var olderIds = await older.Select(s => s.SnapshotId).ToListAsync(ct);
            await db.BranchStock
                .Where(r => r.BranchId == message.From && olderIds.Contains(r.SnapshotId))
                .ExecuteDeleteAsync(ct);
            // The stock rows are deleted first and the snapshot headers after them. Both deletes
            // run right away inside the open transaction, so a rollback restores them along with
            // everything else.
            await older.ExecuteDeleteAsync(ct);
        }
    }

    /// <summary>
    /// The cut is by UTF-16 code units, so a surrogate pair at the boundary can be split. Null
    /// passes through unchanged.
    /// </summary>
    private static string? Truncate(string? value, int max) => value is null || value.Length <= max ? value : value[..max];
}
