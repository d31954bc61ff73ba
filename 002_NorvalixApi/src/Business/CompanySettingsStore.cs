/*
 * Stores the company profile as one JSON value in the settings table under Key. A missing row or
 * null JSON reads as an empty profile. SaveAsync inserts or updates the tracked row without
 * saving, so the caller must save changes.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Norvalix.Api.Contracts;
using Norvalix.Api.Data;

namespace Norvalix.Api.Business;

/// <summary>Şirkət profili — JSON kimi tək sənəddə saxlanılır.</summary>
public sealed class CompanySettingsStore(NorvalixDbContext db)
{
    /// <summary>
    /// Shared web options (camelCase, case-insensitive) keep reads and writes in the same shape.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    public const string Key = "company";

    public async Task<CompanySettingsDto> GetAsync(CancellationToken ct)
    {
        var raw = await db.Settings.AsNoTracking()
            .SingleOrDefaultAsync(s => s.Key == Key, ct);
        return raw is null
            ? new CompanySettingsDto(string.Empty)
            : JsonSerializer.Deserialize<CompanySettingsDto>(raw.Value, Json) ?? new CompanySettingsDto(string.Empty);
    }

    public async Task SaveAsync(CompanySettingsDto settings, CancellationToken ct)
    {
        var row = await db.Settings.SingleOrDefaultAsync(s => s.Key == Key, ct);
        var value = JsonSerializer.Serialize(settings, Json);
        if (row is null) db.Settings.Add(new Core.Entities.Setting { Key = Key, Value = value });
        else row.Value = value;
    }
}
