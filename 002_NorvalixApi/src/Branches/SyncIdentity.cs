using Norvalix.Api.Maintenance;
using Norvalix.Licensing.Online;

namespace Norvalix.Api.Branches;

// *** IN-MEMORY CACHE for the branch's sync identity ***
//
// The branch persists one identity that is read from two stores:
//
//   "sync:me"   — the last SyncMeResponse SNAPSHOT (settings JSON):
//                 { Me, FetchedAtUtc, DeniedReason?, DeniedAtUtc? }
//   org key     — the org key via SyncKeyStore
//
// Loaded into memory once on first read and again through ReloadAsync —
// never per request.
public sealed class SyncIdentity(
    SettingsJson settings, SyncKeyStore keys, ILogger<SyncIdentity> logger)
{
    // Settings key for the persisted snapshot.
    public const string MeSettingKey = "sync:me";

    private readonly Lock _lock = new();
    private readonly Lock _loadLock = new();
    private volatile bool _loaded;

    private SyncMeSnapshot? _me;
    private OrgKeyInfo? _key;

    // The raw last snapshot — Norvalix.Licensing.Online.SyncMeResponse as persisted.
    // Even when Denied, Me may still be non-null (stale last-known data).
    public SyncMeSnapshot? Me
    {
        get
        {
            EnsureLoaded();
            using (_lock.EnterScope()) return _me;
        }
    }

    // The org key, or null when not yet joined.
    public OrgKeyInfo? Key
    {
        get
        {
            EnsureLoaded();
            using (_lock.EnterScope()) return _key;
        }
    }

    // The "I am joined to a live org" view; null when not joined, when the
    // snapshot carries a denial reason, or when me.OrgId does not match the
    // stored key's org.
    public SyncActive? Active
    {
        get
        {
            EnsureLoaded();
            using (_lock.EnterScope())
            {
                // A snapshot with a denial reason yields no Active, even though the stale Me
                // inside it is still kept for display.
                var me = _me?.DeniedReason is null ? _me?.Me : null; // Denied ⇒ NO Active
                // The key must belong to the same org as the snapshot, compared
                // case-insensitively; a key left over from another org gives null.
                if (me is not { Joined: true } || _key is null
                    || !string.Equals(me.OrgId, _key.OrgId, StringComparison.OrdinalIgnoreCase))
                    return null;
                return new SyncActive(_key.OrgId, me.BranchId, me.BranchCode,
                    me.BranchName, me.IsHeadOffice, _key.Key, _key.KeyId);
            }
        }
    }

    // Active identity ONLY on a non-head branch. Null when not joined, or
    // when this is the head office.
    public SyncActive? ActiveBranch
    {
        get { var a = Active; return a is null || a.IsHeadOffice ? null : a; }
    }

    // Active identity ONLY on the head office.
    public SyncActive? ActiveHeadOffice
    {
        get { var a = Active; return a is null || !a.IsHeadOffice ? null : a; }
    }

    // True on a non-head branch — the catalog is read-only.
    public bool CatalogLocked => Me?.DeniedReason is null
        && Me?.Me is { IsHeadOffice: false };

    // The org's head-office branch id (null until the first successful sync);
    // the catalog owner the branch mirrors.
    public string? HeadOfficeBranchId => Me?.Me?.HeadOfficeBranchId;

    // The org's branch map from the last snapshot; empty when none is known.
    public IReadOnlyList<SyncBranchInfo> Branches =>
        Me?.Me?.Branches ?? [];

    // Branch picker label: "KOD · Ad", or just the code when name is blank.
    public static string Label(string code, string name) =>
        string.IsNullOrWhiteSpace(name) ? code : $"{code} · {name}";

    // The active branch code used as the number prefix; null when not joined
    // or when the stored branch code is malformed.
    public string? NumberPrefix =>
        Active?.BranchCode is {Length: >0} c && SyncProtocol.IsValidBranchCode(c) ? c : null;

    // ---- writes ------------------------------------------------------------

    public async Task SetMeAsync(SyncMeResponse me, DateTimeOffset now, CancellationToken ct)
    {
        // A new snapshot has no DeniedReason, so a successful /me answer clears any earlier
        // denial.
        var snapshot = new SyncMeSnapshot(me, now);
        // If the settings write throws, _me keeps the earlier snapshot.
        await settings.SetAsync(MeSettingKey, snapshot, ct);
        using (_lock.EnterScope()) _me = snapshot;
    }

    public async Task SetDeniedAsync(string reason, DateTimeOffset now, CancellationToken ct)
    {
        // Builds on the current snapshot so the last-known Me survives a denial; with no snapshot
        // yet, Me is null and FetchedAtUtc is the denial time.
        var snapshot = (Me ?? new SyncMeSnapshot(null, now)) with
        {
            DeniedReason = reason,
            DeniedAtUtc = now,
        };
        // Persisted before the in-memory swap, so a failed write leaves the cache unchanged.
        await settings.SetAsync(MeSettingKey, snapshot, ct);
        using (_lock.EnterScope()) _me = snapshot;
    }

    // Sets the in-memory key after the caller persisted it through
    // SyncKeyStore.
    public void SetKey(OrgKeyInfo key)
    {
        // Loads first so a later first-time load cannot replace this key with the stored one,
        // though ??= would keep it anyway.
        EnsureLoaded();
        using (_lock.EnterScope()) _key = key;
    }

    // Reloads both the snapshot and the key from their stores.
    public async Task ReloadAsync(CancellationToken ct)
    {
        // Both stores are read outside the lock; only the assignment of all three fields is atomic
        // to readers.
        var me = await settings.GetAsync<SyncMeSnapshot>(MeSettingKey, ct);
        var key = await keys.LoadAsync(ct);
        using (_lock.EnterScope())
        {
            _me = me;
            _key = key;
            _loaded = true;
        }
    }

    // Loads the persisted snapshot + key at most once per process on first
    // read (sync-over-async; a one-time read).
    private void EnsureLoaded()
    {
        // Double-checked with a volatile flag: later reads take no lock here, and _loadLock makes
        // concurrent first readers wait for a single load.
        if (_loaded) return;
        using (_loadLock.EnterScope())
        {
            if (_loaded) return;
            try
            {
                var me = settings.Get<SyncMeSnapshot>(MeSettingKey);
                // Blocks on the async load, which is acceptable only because this runs once per
                // process.
                var key = keys.LoadAsync(CancellationToken.None).GetAwaiter().GetResult();
                using (_lock.EnterScope())
                {
                    // ??= keeps a value that ReloadAsync or SetMeAsync may have stored before this
                    // first load finished, so a fresh write is never overwritten by the older
                    // persisted copy.
                    _me ??= me;
                    _key ??= key;
                }
            }
            catch (Exception ex) when (
                ex is InvalidOperationException or Npgsql.NpgsqlException
                    or System.Security.Cryptography.CryptographicException)
            {
                // A database that is not ready yet (or a key that cannot be
                // unprotected on this machine): come up unjoined and let the
                // next ReloadAsync fill in.
                logger.LogWarning("Filial kimliyi yüklənmədi: {Error}", ex.Message);
            }
            // Set even after a caught failure, so a missing database is tried once per process;
            // after that the fields stay null until ReloadAsync runs.
            _loaded = true;
        }
    }
}

// The persisted "sync:me" setting value: the last SyncMeResponse plus the
// moment it was fetched, and — when denied — the denial reason and time.
public sealed record SyncMeSnapshot(
    SyncMeResponse? Me, DateTimeOffset FetchedAtUtc,
    string? DeniedReason = null, DateTimeOffset? DeniedAtUtc = null);

// A fully-joined branch identity: the /me answer plus the org key.
public sealed record SyncActive(
    string OrgId, string BranchId, string BranchCode, string BranchName,
    bool IsHeadOffice, byte[] OrgKey, string KeyId);
