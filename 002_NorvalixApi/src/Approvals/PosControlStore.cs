using Norvalix.Api.Maintenance;

namespace Norvalix.Api.Approvals;

/// <summary>The POS control switches, stored as JSON in setting <c>pos-control</c> and cached.</summary>
public sealed class PosControlStore(SettingsJson settings)
{
    private const string Key = "pos-control";

    private PosControlSettings? _cache;

    /// <summary>A load stores itself only while the cache is still empty, so a value saved meanwhile wins.</summary>
    public async Task<PosControlSettings> GetAsync(CancellationToken ct) =>
        _cache ?? Interlocked.CompareExchange(ref _cache,
            await settings.GetAsync<PosControlSettings>(Key, ct) ?? PosControlSettings.Default, null) ?? _cache!;

    /// <summary>Saves by itself; the caller's SaveChanges is not needed for the settings row.</summary>
    public async Task SaveAsync(PosControlSettings value, CancellationToken ct)
    {
        await settings.SetAsync(Key, value, ct);
        _cache = value;
    }
}
