using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Norvalix.Api.Data;
using Norvalix.Core.Entities;

namespace Norvalix.Api.Approvals;

/// <summary>
/// The POS control switches, stored as JSON in setting <c>pos-control</c> and cached. A singleton,
/// so each access opens its own scope.
/// </summary>
public sealed class PosControlStore(IServiceScopeFactory scopes)
{
    public const string Key = "pos-control";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private PosControlSettings? _cache;

    public async Task<PosControlSettings> GetAsync(CancellationToken ct)
    {
        if (_cache is { } cached) return cached;
        using var scope = scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<NorvalixDbContext>();
        var value = await db.Settings.AsNoTracking().Where(s => s.Key == Key).Select(s => s.Value).SingleOrDefaultAsync(ct);
        return _cache = string.IsNullOrEmpty(value)
            ? PosControlSettings.Default
            : JsonSerializer.Deserialize<PosControlSettings>(value, Json) ?? PosControlSettings.Default;
    }

    /// <summary>Saves by itself; the caller's SaveChanges is not needed for the settings row.</summary>
    public async Task SaveAsync(PosControlSettings settings, CancellationToken ct)
    {
        using var scope = scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<NorvalixDbContext>();
        var value = JsonSerializer.Serialize(settings, Json);
        var row = await db.Settings.SingleOrDefaultAsync(s => s.Key == Key, ct);
        if (row is null) db.Settings.Add(new Setting { Key = Key, Value = value });
        else row.Value = value;
        await db.SaveChangesAsync(ct);
        _cache = settings;
    }
}
