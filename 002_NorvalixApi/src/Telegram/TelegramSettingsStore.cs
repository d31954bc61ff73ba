using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Norvalix.Api.Contracts;
using Norvalix.Api.Data;
using Norvalix.Api.Options;
using Norvalix.Core.Entities;

namespace Norvalix.Api.Telegram;

/// <summary>
/// Persists the bot configuration in the <c>settings</c> table and keeps an
/// in-memory copy. A singleton must not hold a scoped DbContext,
/// so each access opens a short scope.
/// </summary>
public sealed class TelegramSettingsStore
{
    public const string Key = "telegram";

    /// <summary>Polling cursor for Telegram (update_id + 1). Not part of the config document.</summary>
    public const string OffsetKey = "telegram:offset";

    private readonly SemaphoreSlim _lock = new(1, 1);
    private readonly IServiceScopeFactory _scopes;
    private readonly IOptions<NorvalixOptions> _options;
    private TelegramConfig? _cache;

    /// <summary>Configured default language, or "az" when it is missing or unsupported.</summary>
    public string DefaultLanguage
    {
        get
        {
            // Compared after trimming and lowercasing, so " AZ " matches the supported "az".
            var configured = _options.Value.DefaultLanguage?.Trim().ToLowerInvariant();
            return configured != null && Languages.Supported.Contains(configured)
                ? configured
                : "az";
        }
    }

    public TelegramSettingsStore(IServiceScopeFactory scopes, IOptions<NorvalixOptions> options)
    {
        _scopes = scopes;
        _options = options;
    }

    /// <summary>
    /// Served from the cache after the first load without taking the lock, so two early callers may
    /// both load; a load stores itself only while the cache is still empty, so a config set by an
    /// update or remove-all in between wins.
    /// </summary>
    public async Task<TelegramConfig> GetAsync(CancellationToken ct) =>
        _cache ?? Interlocked.CompareExchange(ref _cache, await LoadAsync(ct), null) ?? _cache!;

    /// <summary>Applies a change under lock and writes the whole configuration back.</summary>
    public async Task<TelegramConfig> UpdateAsync(Func<TelegramConfig, TelegramConfig> change, CancellationToken ct)
    {
        await _lock.WaitAsync(ct);
        try
        {
            // Reads from the database rather than the cache, so a change built from another
            // instance's write is not lost; the cache is only replaced after the write succeeds.
            var current = await LoadAsync(ct);
            var next = change(current);
            await WriteAsync(Key, System.Text.Json.JsonSerializer.Serialize(next, Json), ct);
            _cache = next;
            return next;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>Drops the config and the Telegram polling cursor.</summary>
    public async Task RemoveAllAsync(CancellationToken ct)
    {
        await _lock.WaitAsync(ct);
        try
        {
            using var scope = _scopes.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<NorvalixDbContext>();
            await db.Settings
                .Where(s => s.Key == Key || s.Key == OffsetKey)
                .ExecuteDeleteAsync(ct);
            // Sets the cache to the empty config so the next GetAsync does not reload; a later
            // GetOffsetAsync returns null because the cursor row is gone too.
            _cache = TelegramConfig.Empty;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<string?> GetOffsetAsync(CancellationToken ct)
    {
        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<NorvalixDbContext>();
        return await db.Settings
            .AsNoTracking()
            .Where(s => s.Key == OffsetKey)
            .Select(s => s.Value)
            .SingleOrDefaultAsync(ct);
    }

    /// <summary>
    /// Not under the lock, so it only touches the cursor row and never the config document.
    /// </summary>
    public async Task SetOffsetAsync(string value, CancellationToken ct)
    {
        try
        {
            await WriteAsync(OffsetKey, value, ct);
        }
        catch (DbUpdateConcurrencyException)
        {
            // A remove-all deleted the row meanwhile: the cursor went with the bot, and the poller
            // must not stop over it.
        }
    }

    private async Task<TelegramConfig> LoadAsync(CancellationToken ct)
    {
        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<NorvalixDbContext>();
        var value = await db.Settings
            .AsNoTracking()
            .Where(s => s.Key == Key)
            .Select(s => s.Value)
            .SingleOrDefaultAsync(ct);

        // No row and an empty value both count as an unconfigured bot.
        if (string.IsNullOrEmpty(value))
            return TelegramConfig.Empty;

        try
        {
            var parsed = System.Text.Json.JsonSerializer.Deserialize<TelegramConfig>(value, Json) ?? TelegramConfig.Empty;
            // A stored document without a chats array deserializes Chats as null; this normalizes
            // it to an empty list.
            return parsed with { Chats = parsed.Chats ?? [] };
        }
        catch (System.Text.Json.JsonException)
        {
            // A corrupted row must not bring the bot down; start from an empty config.
            return TelegramConfig.Empty;
        }
    }

    private async Task WriteAsync(string key, string value, CancellationToken ct)
    {
        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<NorvalixDbContext>();
        // Tracked lookup so an existing row is updated in place; two concurrent first writes for
        // the same key may both try to insert.
        var row = await db.Settings.SingleOrDefaultAsync(s => s.Key == key, ct);
        if (row is null)
            db.Settings.Add(new Setting { Key = key, Value = value });
        else
            row.Value = value;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Web defaults use camelCase names and case-insensitive reads, so stored documents must follow
    /// that naming.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new(
        System.Text.Json.JsonSerializerDefaults.Web);
}
