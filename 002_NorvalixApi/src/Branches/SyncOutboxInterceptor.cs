using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Norvalix.Api.Data;
using Norvalix.Licensing.Online;
using Norvalix.Core.Entities;

namespace Norvalix.Api.Branches;

/// <summary>
/// Queues sync messages in the same save as the change itself. On the head office: catalog and
/// price changes for the branches. On a branch: sales and returns, closed shifts, posted or
/// cancelled stock documents and money transactions for the head office; a stock change also
/// asks the worker for a fresh stock snapshot.
/// </summary>
public sealed class SyncOutboxInterceptor(SyncIdentity identity, SyncSignals signals, TimeProvider time)
    : SaveChangesInterceptor
{
    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        CollectAsync(eventData.Context, CancellationToken.None).GetAwaiter().GetResult();
        return result;
    }

    public override async ValueTask<InterceptionResult<int>> SavingChangesAsync(
        DbContextEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default)
    {
        await CollectAsync(eventData.Context, cancellationToken);
        return result;
    }

    private async Task CollectAsync(DbContext? context, CancellationToken ct)
    {
        if (context is not NorvalixDbContext db || identity.Active is not { } active) return;
        var now = time.GetUtcNow();
        if (active.IsHeadOffice)
        {
            await HeadOfficeCatalogCollector.CollectAsync(db, active, now, ct);
            return;
        }

        var entries = db.ChangeTracker.Entries().ToList();
        if (entries.Any(e => e.Entity is StockBalance && e.State is EntityState.Added or EntityState.Modified))
            signals.RequestSnapshot();

        var builder = new SyncPayloadBuilder(db);
        foreach (var entry in entries)
        {
            switch (entry.Entity)
            {
                case Sale s when entry.State == EntityState.Added:
                    Add(db, active, s.Type == SaleType.Return ? "return" : "sale",
                        SyncPayloads.Serialize(await builder.SaleAsync(s, ct)), s.Id, now);
                    break;
                case Shift s when s.ClosedAtUtc != null && Changed(entry, nameof(Shift.ClosedAtUtc)):
                    Add(db, active, "shift", SyncPayloads.Serialize(await builder.ShiftAsync(s, ct)), s.Id, now);
                    break;
                case StockDocument d when d.Status is DocumentStatus.Posted or DocumentStatus.Cancelled
                                          && Changed(entry, nameof(StockDocument.Status)):
                    Add(db, active, "stockDocument", await builder.DocumentAsync(d, ct), d.Id, now);
                    break;
                case MoneyTransaction t when entry.State is EntityState.Added or EntityState.Modified or EntityState.Deleted:
                    Add(db, active, "moneyTransaction",
                        SyncPayloads.Serialize(await builder.MoneyAsync(t, entry.State == EntityState.Deleted, ct)), t.Id, now);
                    break;
            }
        }
    }

    /// <summary>A new row, or a stored row whose property was changed in this save.</summary>
    private static bool Changed(Microsoft.EntityFrameworkCore.ChangeTracking.EntityEntry entry, string property) =>
        entry.State == EntityState.Added || entry.State == EntityState.Modified && entry.Property(property).IsModified;

    private static void Add(NorvalixDbContext db, SyncActive active, string type, byte[] payload, Guid id, DateTimeOffset now) =>
        db.SyncOutbox.Add(SyncOutbox.Create(active, SyncRecipients.HeadOffice, type, payload, id, now));
}
