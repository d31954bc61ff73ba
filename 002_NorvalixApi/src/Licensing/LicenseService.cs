using System.Globalization;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Norvalix.Api.Data;
using Norvalix.Api.Options;
using Norvalix.Core.Entities;
using Norvalix.Licensing;

namespace Norvalix.Api.Licensing;

/// <summary>
/// Canlı <see cref="ILicenseProvider"/>. Lisenziya vəziyyəti anbarın ayarlarında saxlanılır.
/// Sistem saatının geri çəkilməsinə qarşı son görülən vaxt yadda saxlanılır və vaxtaşırı anbara yazılır.
/// </summary>
public sealed partial class LicenseService : ILicenseProvider
{
    public const string SettingKey = "license";
    public const string KeySettingKey = "license:key";
    public const string RequestSettingKey = "license:request";
    public const string OnlineSettingKey = "license:online";
    public const string LastSeenKey = "license:last-seen";

    private readonly IServiceScopeFactory _scopes;
    private readonly IOptionsMonitor<NorvalixOptions> _options;
    private readonly IHostEnvironment _environment;
    private readonly ILogger<LicenseService> _logger;
    private readonly Lock _lock = new();
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private bool _loaded;
    private StoredLicense _stored = StoredLicense.Empty;
    private DateTimeOffset _lastSeen;
    private DateTimeOffset _lastPersisted;
    private string? _machineId;

    public LicenseService(
        IServiceScopeFactory scopes,
        IOptionsMonitor<NorvalixOptions> options,
        IHostEnvironment environment,
        ILogger<LicenseService> logger
    )
    {
        _scopes = scopes;
        _options = options;
        _environment = environment;
        _logger = logger;
    }

    /// <summary>Bu kompüterin kodu: konfiqurasiyadan və ya <see cref="Norvalix.Licensing.MachineFingerprint.Compute"/> sonucu.</summary>
    public string MachineId => _machineId ??= ResolveMachineId();

    /// <summary>Test ayarları yalnız Production olmayan mühitdə qəbul olunur.</summary>
    private bool AllowsTestSettings => !_environment.IsProduction();

    /// <summary>Qəbuledici açar dəsti. Production olmayan mühitdə verildikdə o, daxili açarların əvəzinə gedir.</summary>
    private IReadOnlyList<string> PublicKeyPem
    {
        get
        {
            var over = AllowsTestSettings ? _options.CurrentValue.LicensePublicKeyPem : null;
            // Only a non-empty override replaces the built-in keys. A null or empty value keeps
            // LicenseKeys.All.
            return over is { Length: > 0 } ? [over] : LicenseKeys.All;
        }
    }

    /// <summary>Anbardan yüklənmiş lisenziya vəziyyəti.</summary>
    public StoredLicense Stored
    {
        get
        {
            EnsureLoaded();
            lock (_lock) return _stored;
        }
    }

    /// <summary>Saxlanılan lisenziya; yoxdursa <c>null</c>.</summary>
    public LicenseDocument? Activated => Stored.Document;

    /// <summary>Üzərindən aktivləşdiyimiz açar; yoxdursa <c>null</c>.</summary>
    public string? Key => Stored.Key;

    /// <summary>Lisenziya haradan gəlir: <c>"file"</c>, <c>"config"</c> və ya heç nə (<c>null</c>).</summary>
    public string? Source =>
        Activated is not null ? "file"
        : ConfiguredLicense is not null ? "config"
        : null;

    /// <summary>
    /// Lisenziyanın əldə edilmə rejimi: <c>"trial"</c> — <see cref="LicensePlan.Trial"/> planı, <c>"online"</c> — açarla alınmış
    /// və yenilənməli lisenziya, <c>"offline"</c> — fayl ilə aktivləşdirilmiş lisenziya; lisenziya yoxdursa <c>null</c>.
    /// </summary>
    public string? Activation =>
        Stored is { Document: { } document } stored
            ? document.Plan == LicensePlan.Trial ? "trial"
            : stored.Key is not null && document.RenewBeforeUtc is not null ? "online"
            : "offline"
            : null;

    private LicenseOptions? ConfiguredLicense => AllowsTestSettings ? _options.CurrentValue.License : null;

    public LicenseInfo? GetCurrent()
    {
        if (Activated is { } activated)
            return activated.ToInfo();
        if (ConfiguredLicense is not { } configured)
            return null;

        // A configured license has no document, so the two positional values here are left null.
        return new LicenseInfo(
            configured.Plan,
            configured.ExpiresAtUtc,
            configured.CustomerName,
            configured.MaxTerminals,
            null,
            null,
            configured.MaxUsers
        );
    }

    /// <summary>
    /// Effektiv saat (<paramref name="clock"/> əsasında). Sistem saatı son görülən vaxtdan
    /// <see cref="RollbackTolerance"/>-dan çox geri çəkilibsə, son görülən vaxt qaytarılır.
    /// Son görülən vaxt ən çoxu <see cref="PersistInterval"/>-da bir dəfə anbara yazılır.
    /// </summary>
    public DateTimeOffset Now(TimeProvider clock)
    {
        EnsureLoaded();

        var now = clock.GetUtcNow();
        lock (_lock)
        {
            // Only a forward move advances the last seen time, so it never goes backwards. An
            // earlier reading inside the tolerance returns the real clock value unchanged, leaving
            // small drifts harmless.
            if (now > _lastSeen)
            {
                _lastSeen = now;
                // The database write happens at most once per PersistInterval. _lastPersisted is
                // set before the write, so a failed write is not retried until the interval has
                // passed again.
                if (now - _lastPersisted > PersistInterval)
                {
                    _lastPersisted = now;
                    // This runs inside _lock and does a synchronous database round trip, so every
                    // other caller of Now or Stored waits for it.
                    PersistLastSeen(now);
                }
            }
            else if (_lastSeen - now > RollbackTolerance)
            {
                _logger.LogWarning(
                    "Sistem saatı geri çəkilib: {Now} < {LastSeen}. Lisenziya son görülən vaxtla hesablanır.",
                    now,
                    _lastSeen
                );
                return _lastSeen;
            }

            return now;
        }
    }

    /// <summary>
    /// Lisenziya mətnini yoxlayır: imza və bu kompüterin kodu.
    /// Diskə və anbara yazmır.
    /// </summary>
    public bool TryVerify(string text, out LicenseDocument? document, out string? errorCode)
    {
        document = null;
        // Every signature failure maps to the single code "license_invalid". The codec's own error
        // text is not passed on.
        if (!LicenseCodec.TryVerify(text, PublicKeyPem, out var parsed, out var error))
        {
            errorCode = "license_invalid";
            return false;
        }
        // Both sides are normalized before comparing, so a formatting difference in the machine
        // code does not reject an otherwise valid license.
        if (MachineFingerprint.Normalize(parsed!.MachineId) != MachineFingerprint.Normalize(MachineId))
        {
            errorCode = "license_wrong_machine";
            return false;
        }

        document = parsed;
        errorCode = null;
        return true;
    }

    /// <summary>Lisenziya faylını yoxlayıb saxlayır; qəbul olunmadısa xəta atır.</summary>
    public async Task<LicenseDocument> ActivateOfflineAsync(string text, CancellationToken ct)
    {
        if (!TryVerify(text, out var document, out var error))
            throw error == "license_wrong_machine" ? LicenseErrors.WrongMachine(MachineId) : LicenseErrors.Invalid();

        // Əvvəlki aktivasiyadan qalan açar saxlanmır.
        await UpdateAsync(_ => StoredLicense.Empty.WithLicense(Compact(text), document), ct);
        return document!;
    }

    /// <summary>Mətndən bütün boşluq simvollarını silir.</summary>
    public static string Compact(string text) => new([.. text.Where(c => !char.IsWhiteSpace(c))]);

    private string ResolveMachineId()
    {
        var configured = _options.CurrentValue.MachineId;
        if (configured is { Length: > 0 })
        {
            // Konfiqurasiyadakı kod yalnız Production olmayan mühitdə və ya Cloud nəşrində qəbul olunur.
            if (!_environment.IsProduction() || _options.CurrentValue.Edition == Edition.Cloud)
            {
                // A well-formed code is reformatted to the canonical form. Any other non-empty
                // value is only trimmed and upper-cased, so comparisons still ignore case and
                // surrounding spaces.
                return MachineFingerprint.IsWellFormed(configured)
                    ? MachineFingerprint.Format(configured)
                    : configured.Trim().ToUpperInvariant();
            }

            _logger.LogWarning(
                "Norvalix:MachineId Production mühitində nəzərə alınmır: kompüterin kodu avtomatik hesablanır."
            );
        }
        // This path is reached when no code is configured, and also in Production for any edition
        // other than Cloud.
        return MachineFingerprint.Compute();
    }

    /// <summary>Ayarı yaradır, yeniləyir və ya dəyər <c>null</c>-dursa silir.</summary>
    private static void Upsert(
        NorvalixDbContext db,
        Dictionary<string, Setting> existing,
        string key,
        string? value
    )
    {
        // A null value deletes an existing setting, and for a missing key null does nothing.
        // Nothing is saved here; the caller must call SaveChanges.
        if (existing.TryGetValue(key, out var setting))
        {
            if (value is null)
                db.Settings.Remove(setting);
            else
                setting.Value = value;
        }
        else if (value is not null)
            db.Settings.Add(new Setting { Key = key, Value = value });
    }

    private T? Deserialize<T>(string? json)
        where T : class
    {
        if (string.IsNullOrEmpty(json))
            return null;

        try
        {
            return JsonSerializer.Deserialize<T>(json, Json);
        }
        catch (JsonException ex)
        {
            // A malformed setting is logged and read as absent rather than failing the load.
            _logger.LogWarning("Lisenziya ayarı oxunmadı ({Type}): {Error}", typeof(T).Name, ex.Message);
            return null;
        }
    }

    private void PersistLastSeen(DateTimeOffset now)
    {
        try
        {
            using var scope = _scopes.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<NorvalixDbContext>();
            // The round-trip "O" format keeps the offset and full precision, so the value reads
            // back exactly.
            var value = now.ToString("O", CultureInfo.InvariantCulture);
            var setting = db.Settings.SingleOrDefault(s => s.Key == LastSeenKey);
            if (setting is null)
                db.Settings.Add(new Setting { Key = LastSeenKey, Value = value });
            else
                setting.Value = value;
            db.SaveChanges();
        }
        catch (Exception ex) when (ex is DbUpdateException or InvalidOperationException)
        {
            _logger.LogWarning(ex, "Lisenziyanın son görülən vaxtı yazılmadı.");
        }
    }

    /// <summary>
    /// LastSeenKey is deliberately left out of this list and is written only by PersistLastSeen.
    /// </summary>
    private static readonly string[] StoredKeys =
    [
        SettingKey,
        KeySettingKey,
        RequestSettingKey,
        OnlineSettingKey,
    ];
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly TimeSpan RollbackTolerance = TimeSpan.FromDays(1);
    private static readonly TimeSpan PersistInterval = TimeSpan.FromHours(1);
}
