/*
 * Keeps the licence state in the settings table and mirrors it in memory. EnsureLoaded reads all
 * licence keys and the last-seen timestamp in one query on first use, verifying the stored text
 * again. UpdateAsync applies a caller's change, writes it back and only then swaps the cached
 * copy. The cache is read and replaced under _lock, while _writeLock serialises updates so two
 * concurrent changes cannot both start from the same old state.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Norvalix.Api.Data;
using Norvalix.Licensing;

namespace Norvalix.Api.Licensing;

/// <summary>Lisenziya vəziyyətinin anbardan oxunması və yazılması.</summary>
public sealed partial class LicenseService
{
    /// <summary>
    /// Loads the stored state once. The licence text is verified again (signature and machine);
    /// a text that no longer verifies gives no document.
    /// </summary>
    private void EnsureLoaded()
    {
        lock (_lock)
        {
            // Checked inside the lock, so callers racing on first use load only once.
            if (_loaded)
                return;

            using var scope = _scopes.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<NorvalixDbContext>();
            string[] keys = [.. StoredKeys, LastSeenKey];
            var values = db.Settings.AsNoTracking()
                .Where(s => keys.Contains(s.Key))
                .ToDictionary(s => s.Key, s => s.Value);

            var text = values.GetValueOrDefault(SettingKey);
            LicenseDocument? document = null;
            // A failed check only logs a warning: the text is still kept in the stored state,
            // while document stays null.
            if (text is not null && !TryVerify(text, out document, out var error))
                _logger.LogWarning("Saxlanılan lisenziya qəbul edilmədi ({Error}).", error);

            _stored = new StoredLicense(
                text,
                document,
                values.GetValueOrDefault(KeySettingKey),
                Deserialize<LicenseRequestInfo>(values.GetValueOrDefault(RequestSettingKey)),
                Deserialize<OnlineCheckInfo>(values.GetValueOrDefault(OnlineSettingKey))
            );
            if (DateTimeOffset.TryParse(values.GetValueOrDefault(LastSeenKey), CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var lastSeen))
                _lastSeen = _lastPersisted = lastSeen;
            _loaded = true;
        }
    }

    /// <summary>Vəziyyəti dəyişir, anbara yazır və yaddaşdakı nüsxəni yeniləyir.</summary>
    public async Task UpdateAsync(Func<StoredLicense, StoredLicense> update, CancellationToken ct)
    {
        await _writeLock.WaitAsync(ct);
        try
        {
            var next = update(Stored);
            using var scope = _scopes.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<NorvalixDbContext>();
            var existing = await db.Settings.Where(s => StoredKeys.Contains(s.Key)).ToDictionaryAsync(s => s.Key, ct);
            Upsert(db, existing, SettingKey, next.Text);
            Upsert(db, existing, KeySettingKey, next.Key);
            Upsert(db, existing, RequestSettingKey, next.Request is null ? null : JsonSerializer.Serialize(next.Request, Json));
            Upsert(db, existing, OnlineSettingKey, next.Online is null ? null : JsonSerializer.Serialize(next.Online, Json));
            await db.SaveChangesAsync(ct);
            // The cache changes only after SaveChangesAsync returns, so a failed save leaves
            // memory on the old state.
            lock (_lock) _stored = next;
        }
        finally
        {
            _writeLock.Release();
        }
    }
}
