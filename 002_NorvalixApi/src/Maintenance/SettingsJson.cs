/*
 * Stores single settings as JSON text in the Settings table, one row per key, and reads them back
 * as typed objects. Each method opens its own DI scope for a fresh NorvalixDbContext and disposes
 * it before returning. Reads go through Parse, which turns a missing, empty or malformed value
 * into null, and SetAsync removes the row when given null.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Norvalix.Api.Data;
using Norvalix.Core.Entities;

namespace Norvalix.Api.Maintenance;

/// <summary>
/// Tekil JSON ayar sətirləri. Servisləri singleton olduğundan və DB konteksti ayrı ömürə sahib
/// olduğundan hər çağırış öz scope-unu açır.
/// </summary>
public sealed class SettingsJson
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading. Enums are written
    /// as camelCase strings, and plain integers are still accepted when reading.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
    };

    private readonly IServiceScopeFactory scopes;
    private readonly ILogger<SettingsJson> logger;

    public SettingsJson(IServiceScopeFactory scopes, ILogger<SettingsJson> logger)
    {
        this.scopes = scopes;
        this.logger = logger;
    }

    public async Task<T?> GetAsync<T>(string key, CancellationToken ct) where T : class
    {
        using var scope = scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<NorvalixDbContext>();
        // SingleOrDefault yields null for a missing key, which Parse turns into a null result, and
        // it throws if the key appears on more than one row.
        var raw = await db.Settings.AsNoTracking()
            .Where(s => s.Key == key)
            .Select(s => s.Value)
            .SingleOrDefaultAsync(ct);
        return Parse<T>(key, raw);
    }

    /// <summary>
    /// Sinxron variant.
    /// </summary>
    public T? Get<T>(string key) where T : class
    {
        using var scope = scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<NorvalixDbContext>();
        var raw = db.Settings.AsNoTracking()
            .Where(s => s.Key == key)
            .Select(s => s.Value)
            .SingleOrDefault();
        return Parse<T>(key, raw);
    }

    public async Task SetAsync<T>(string key, T value, CancellationToken ct) where T : class
    {
        using var scope = scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<NorvalixDbContext>();
        var row = await db.Settings.SingleOrDefaultAsync(s => s.Key == key, ct);
        // Serialize never returns null for an object, so raw is null only when value is null, and
        // that case deletes the row.
        var raw = value is null ? null : JsonSerializer.Serialize(value, Json);
        if (raw is null)
        {
            if (row is not null)
            {
                db.Settings.Remove(row);
            }
        }
        else if (row is null)
        {
            db.Settings.Add(new Setting { Key = key, Value = raw });
        }
        else
        {
            row.Value = raw;
        }

        // One SaveChanges call commits whichever insert, update or delete was chosen above.
        await db.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyList<string>> KeysWithPrefixAsync(string prefix, CancellationToken ct)
    {
        using var scope = scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<NorvalixDbContext>();
        return await db.Settings.AsNoTracking()
            .Where(s => s.Key.StartsWith(prefix))
            .Select(s => s.Key)
            .ToListAsync(ct);
    }

    public async Task DeleteWithPrefixAsync(string prefix, CancellationToken ct)
    {
        using var scope = scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<NorvalixDbContext>();
        // ExecuteDeleteAsync deletes in the database in a single statement without loading rows,
        // so no SaveChanges is needed.
        await db.Settings.Where(s => s.Key.StartsWith(prefix)).ExecuteDeleteAsync(ct);
    }

    private T? Parse<T>(string key, string? value) where T : class
    {
        if (string.IsNullOrEmpty(value)) return null;
        try
        {
            return JsonSerializer.Deserialize<T>(value, Json);
        }
        catch (JsonException exception)
        {
            // A malformed stored value is logged and read as absent rather than failing the
            // caller, and other exception types are not caught.
            logger.LogWarning("Ayar oxunmadı ({Key}): {Error}", key, exception.Message);
            return null;
        }
    }
}
