using Norvalix.Api.Licensing;
using Norvalix.Licensing.Online;

namespace Norvalix.Api.Maintenance;

/// <summary>İstifadəçiyə göstərilən kanalları serverdən alır və altı saat yadda
/// saxlayır. Serverə əlçatmazlıqda
/// son məlum cavab, o da olmasa <see cref="SupportContacts.Default"/> qaytarılır.</summary>
public sealed class SupportContactsService
{
    public const string SettingKey = "support:contacts";
    public static readonly TimeSpan CacheLifetime = TimeSpan.FromHours(6);

    private readonly SettingsJson settings;
    private readonly LicenseServerClient server;
    private readonly TimeProvider time;

    public SupportContactsService(SettingsJson settings, LicenseServerClient server, TimeProvider time)
    {
        this.settings = settings;
        this.server = server;
        this.time = time;
    }

    public async Task<SupportContacts> GetAsync(CancellationToken ct)
    {
        var cached = await this.settings.GetAsync<SupportCache>(SettingKey, ct);
        // Cache is fresh for under six hours since the last fetch; for example, fetched at 08:00
        // it is served until just before 14:00.
        if (cached is not null && this.time.GetUtcNow() - cached.FetchedAtUtc < CacheLifetime)
        {
            return cached.Contacts;
        }

        // The server gets six seconds; a slow or failed reply falls through to the cached or
        // default contacts.
        var remote = await this.server.GetSupportAsync(TimeSpan.FromSeconds(6), ct);
        // A reply counts only if at least one channel is set, so an empty reply never overwrites a
        // useful cache.
        if (remote is not null && (remote.Email ?? remote.Phone ?? remote.WhatsApp ?? remote.Telegram) is not null)
        {
            await this.settings.SetAsync(SettingKey, new SupportCache(remote, this.time.GetUtcNow()), ct);
            return remote;
        }

        // Server əlçatmazdırsa, son məlum cavab, o da yoxdursa, standart əlaqələr
        // qaytarılır ki, səhifə boş qalmasın.
        return cached?.Contacts ?? SupportContacts.Default;
    }
}

public sealed record SupportCache(SupportContacts Contacts, DateTimeOffset FetchedAtUtc);
