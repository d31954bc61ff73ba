/*
 * Turns Entity Framework Core saves into Telegram events and sends each batch to the notifier and
 * the backup trigger. Before a save, it scans the tracked entries and keeps the events it finds in
 * a per-context State. After the save succeeds, it publishes them at once, or holds them in
 * Deferred while a transaction is open. A commit publishes the deferred events. A rollback, a
 * failed transaction or the start of a new transaction clears them, and a failed or cancelled save
 * drops the pending batch.
 */
using System.Data.Common;
using System.Runtime.CompilerServices;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Logging;
using Norvalix.Api.Auth;
using Norvalix.Api.Maintenance;
using Norvalix.Core.Entities;

namespace Norvalix.Api.Telegram;

/// <summary>
/// Saxlanan dəyişikliklərdən Telegram hadisələrini toplayır. Tranzaksiya xaricində saxlanan
/// hadisələr dərhal göndərilir; açıq tranzaksiyada olanlar təsdiqdən sonra göndərilir,
/// geri alınanda isə atılır. Göndərilən hadisələr ehtiyat nüsxə tetikleyicisinə də ötürülür.
/// </summary>
public sealed class TelegramEventInterceptor : ISaveChangesInterceptor, IDbTransactionInterceptor
{
    private IHttpContextAccessor _http;
    private TimeProvider _time;
    private TelegramNotifier _notifier;
    private BackupTrigger _backupTrigger;
    private ILogger<TelegramEventInterceptor> _logger;

    // Hər DbContext üçün saxlanılmaqda olan və tranzaksiyanın təsdiqini gözləyən hadisələr.
    private readonly ConditionalWeakTable<DbContext, State> _states = new();

    public TelegramEventInterceptor(
        IHttpContextAccessor http, TimeProvider time, TelegramNotifier notifier, BackupTrigger backupTrigger, ILogger<TelegramEventInterceptor> logger)
    {
        _http = http; _time = time; _backupTrigger = backupTrigger; _notifier = notifier; _logger = logger;
    }

    /// <summary>
    /// Runs before the database write, while the entries still hold their original values, and
    /// returns the result unchanged so the save goes ahead.
    /// </summary>
    public InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    { Collect(eventData.Context); return result; }

    public ValueTask<InterceptionResult<int>> SavingChangesAsync(
        DbContextEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default)
    { Collect(eventData.Context); return ValueTask.FromResult(result); }

    /// <summary>
    /// Runs only after a successful write, so events move on only when the rows were actually
    /// stored.
    /// </summary>
    public int SavedChanges(SaveChangesCompletedEventData eventData, int result)
    { Saved(eventData.Context); return result; }

    public ValueTask<int> SavedChangesAsync(
        SaveChangesCompletedEventData eventData, int result, CancellationToken cancellationToken = default)
    { Saved(eventData.Context); return ValueTask.FromResult(result); }

    // Uğursuz/ləğv edilmiş saxlamanın hadisələri buraxılmamalıdır,
    // əks halda Telegram baş verməmiş əməliyyat barədə bildirər.
    public void SaveChangesFailed(DbContextErrorEventData eventData) => DiscardSaving(eventData.Context);
    public Task SaveChangesFailedAsync(DbContextErrorEventData eventData, CancellationToken cancellationToken = default)
    { DiscardSaving(eventData.Context); return Task.CompletedTask; }
    public void SaveChangesCanceled(DbContextEventData eventData) => DiscardSaving(eventData.Context);
    public Task SaveChangesCanceledAsync(DbContextEventData eventData, CancellationToken cancellationToken = default)
    { DiscardSaving(eventData.Context); return Task.CompletedTask; }

    /// <summary>
    /// Clears deferred events left from earlier, so each transaction starts with an empty Deferred
    /// list and commits only what was saved inside it.
    /// </summary>
    public DbTransaction TransactionStarted(
        DbConnection connection, TransactionEndEventData eventData, DbTransaction result)
    { DiscardDeferred(eventData.Context); return result; }

    public ValueTask<DbTransaction> TransactionStartedAsync(
        DbConnection connection, TransactionEndEventData eventData, DbTransaction result,
        CancellationToken cancellationToken = default)
    { DiscardDeferred(eventData.Context); return ValueTask.FromResult(result); }

    // Gözləyən hadisələr yalnız tranzaksiya təsdiqlənəndən sonra göndərilir.
    public void TransactionCommitted(DbTransaction transaction, TransactionEndEventData eventData)
        => PublishDeferred(eventData.Context);
    public Task TransactionCommittedAsync(
        DbTransaction transaction, TransactionEndEventData eventData, CancellationToken cancellationToken = default)
    { PublishDeferred(eventData.Context); return Task.CompletedTask; }

    // Geri alınan və ya uğursuz tranzaksiyanın hadisələri atılır.
    public void TransactionRolledBack(DbTransaction transaction, TransactionEndEventData eventData)
        => DiscardDeferred(eventData.Context);
    public Task TransactionRolledBackAsync(
        DbTransaction transaction, TransactionEndEventData eventData, CancellationToken cancellationToken = default)
    { DiscardDeferred(eventData.Context); return Task.CompletedTask; }

    public void TransactionFailed(DbTransaction transaction, TransactionErrorEventData eventData)
        => DiscardDeferred(eventData.Context);
    public Task TransactionFailedAsync(
        DbTransaction transaction, TransactionErrorEventData eventData, CancellationToken cancellationToken = default)
    { DiscardDeferred(eventData.Context); return Task.CompletedTask; }

    /// <summary>
    /// Saving holds one save's events between the before and after hooks, and null means nothing is
    /// pending. Deferred collects the events of every save made inside the open transaction.
    /// </summary>
    private sealed class State
    {
        public List<TelegramEvent>? Saving;
        public List<TelegramEvent> Deferred = [];
    }

    private void Collect(DbContext? context)
    {
        if (context is null) return;
        // Creates the State on first use, and the weak table lets it go when the context is
        // collected.
        State state = _states.GetValue(context, _ => new());
        // Resets the slot first, so events from an earlier save that never reached a completion
        // hook cannot be published with this one.
        state.Saving = null;
        try
        {
            DateTimeOffset now = _time.GetUtcNow();
            // The actor is resolved at most once per save, and only if some entry produces an
            // event.
            Lazy<string?> actor = new(CurrentActor);
            List<TelegramEvent>? events = null;
            foreach (EntityEntry entry in context.ChangeTracker.Entries())
            {
                // Unchanged and Detached entries never produce events.
                if (entry.State is EntityState.Added or EntityState.Modified or EntityState.Deleted)
                    Detect(entry, now, actor, ref events);
            }
            // Stays null when nothing was detected, which lets Saved return early.
            state.Saving = events;
        }
        // Hadisələrin toplanmaması saxlamanı pozmamalıdır; yalnız xəbərdarlıq yazılır.
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Telegram hadisələri toplanmadı");
        }
    }

    private void Saved(DbContext? context)
    {
        // Returns when there is no state or the save collected no events.
        if (context is null || !_states.TryGetValue(context, out State state) || state.Saving is not { Count: > 0 })
            return;

        List<TelegramEvent> events = state.Saving;
        // Cleared before publishing, so a repeated completion call cannot send the same batch
        // twice.
        state.Saving = null;

        // Açıq tranzaksiya varsa, hadisələr onun təsdiqinə qədər gözləyir.
        if (context.Database.CurrentTransaction is null) { Publish(events); return; }
        state.Deferred.AddRange(events);
    }

    private void DiscardSaving(DbContext? context)
    {
        if (context is not null && _states.TryGetValue(context, out State state)) state.Saving = null;
    }

    private void DiscardDeferred(DbContext? context)
    {
        if (context is not null && _states.TryGetValue(context, out State state))
            state.Deferred.Clear();
    }

    private void PublishDeferred(DbContext? context)
    {
        if (context is null || !_states.TryGetValue(context, out State state)
            || state.Deferred.Count == 0) return;
        // Copies the list and then clears it, so the batch handed on is separate from Deferred,
        // which later saves append to.
        List<TelegramEvent> events = [.. state.Deferred];
        state.Deferred.Clear();
        Publish(events);
    }

    private void Publish(IReadOnlyList<TelegramEvent> events)
    {
        // An exception from the notifier is not caught here and reaches the hook caller, while a
        // backup-trigger failure is only logged.
        _notifier.Publish(events);
        try { _backupTrigger.OnStoreEvents(events); }
        catch (Exception ex) { _logger.LogWarning(ex, "Ehtiyat nüsxə istəyi verilmədi"); }
    }

    /// <summary>
    /// Maps one changed entry to at most one event per rule. A product can yield two events, and a
    /// batch-local list is created only when needed.
    /// </summary>
    private static void Detect(EntityEntry entry, DateTimeOffset now, Lazy<string?> actor, ref List<TelegramEvent>? events)
    {
        switch (entry.Entity)
        {
            case Shift shift:
                if (entry.State == EntityState.Added)
                    Add(ref events, new ShiftOpenedEvent(shift.Id, now, actor.Value));
                // ClosedAtUtc boşdan doluya keçəndə növbə bağlanmış sayılır.
                else if (entry.State == EntityState.Modified && Original<DateTimeOffset?>(entry, nameof(Shift.ClosedAtUtc)) is null
                    && shift.ClosedAtUtc is not null)
                    Add(ref events, new ShiftClosedEvent(shift.Id, now, actor.Value));
                break;

            // Inserts count only when already Posted, and any other inserted status is ignored.
            case StockDocument document:
                // A document inserted already in Posted state counts the same as one posted
                // later.
                if (entry.State == EntityState.Added && document.Status == DocumentStatus.Posted)
                    Add(ref events, new StockDocumentEvent(document.Id, false, now, actor.Value));
                else if (entry.State == EntityState.Modified)
                {
                    // This is the status as loaded from the database. Draft→Posted gives flag
                    // false, Posted→Cancelled gives flag true, and Draft→Cancelled gives nothing.
                    DocumentStatus before = Original<DocumentStatus>(entry, nameof(StockDocument.Status));
                    // Only a transition into Posted, or from Posted to Cancelled, counts; any
                    // other status change is ignored.
                    if (before != DocumentStatus.Posted && document.Status == DocumentStatus.Posted)
                        Add(ref events, new StockDocumentEvent(document.Id, false, now, actor.Value));
                    else if (before == DocumentStatus.Posted && document.Status == DocumentStatus.Cancelled)
                        Add(ref events, new StockDocumentEvent(document.Id, true, now, actor.Value));
                }
                break;

            // A deletion reports the loaded values of name, SKU and price, and the name falls back
            // to the current value when the original is null.
            case Product product:
                if (entry.State == EntityState.Deleted)
                    Add(ref events, new ProductRemovedEvent(product.Id,
                        Original<string>(entry, nameof(Product.Name)) ?? product.Name,
                        Original<string?>(entry, nameof(Product.Sku)),
                        Original<decimal>(entry, nameof(Product.SalePrice)), Deleted: true, now, actor.Value));
                else if (entry.State == EntityState.Modified)
                {
                    // Deactivation and price are checked independently, so one save that
                    // deactivates a product and changes its price adds two events.
                    bool activeBefore = Original<bool>(entry, nameof(Product.IsActive));
                    if (activeBefore && !product.IsActive)
                        Add(ref events, new ProductRemovedEvent(product.Id, product.Name,
                            product.Sku, product.SalePrice, Deleted: false, now, actor.Value));
                    // Example: a price loaded as 10.00 and saved as 12.50 adds a PriceChangedEvent
                    // carrying both values.
                    decimal priceBefore = Original<decimal>(entry, nameof(Product.SalePrice));
                    if (priceBefore != product.SalePrice)
                        Add(ref events, new PriceChangedEvent(product.Id, product.Name, priceBefore,
                            product.SalePrice, now, actor.Value));
                }
                break;

            // Only newly inserted return sales are reported, and ordinary sales and edits to
            // returns are ignored.
            case Sale sale:
                if (sale.Type == SaleType.Return && entry.State == EntityState.Added)
                    Add(ref events, new SaleReturnEvent(sale.Id, now, actor.Value));
                break;

            case MoneyTransaction money:
                // Only manual, newly inserted outflows with a negative amount are reported, and
                // only for the expense, supplier-payment and transfer kinds.
                if (money.IsManual && money.Amount < 0m && entry.State == EntityState.Added
                    && money.Kind is MoneyTransactionKind.Expense or MoneyTransactionKind.SupplierPayment or MoneyTransactionKind.Transfer)
                    Add(ref events, new MoneyOutEvent(money.Id, money.Kind, now, actor.Value));
                break;
        }

    }

    /// <summary>
    /// Allocates the list on the first event, so a save with no events never allocates one.
    /// </summary>
    private static void Add(ref List<TelegramEvent>? events, TelegramEvent e) => (events ??= []).Add(e);

    /// <summary>
    /// Reads the value the change tracker recorded when the entity was loaded and casts it to the
    /// caller's type.
    /// </summary>
    private static T Original<T>(EntityEntry entry, string property) => (T)entry.Property(property).OriginalValue!;

    /// <summary>
    /// Returns null outside an HTTP request or for an unauthenticated user. Otherwise it prefers
    /// the full-name claim and falls back to the user name.
    /// </summary>
    private string? CurrentActor()
    {
        ClaimsPrincipal? user = _http.HttpContext?.User;
        if (user?.Identity?.IsAuthenticated != true) return null;
        return user.FindFirstValue(NorvalixClaims.FullName) ?? user.GetUserName();
    }
}
