namespace Norvalix.Api.Branches;

/// <summary>
/// In-process requests to the sync worker: a stock snapshot asked for since the last cycle.
/// </summary>
public sealed class SyncSignals
{
    private int _snapshotRequested;

    /// <summary>Asks for a stock snapshot on the next cycle, regardless of the usual interval.</summary>
    public void RequestSnapshot() => Interlocked.Exchange(ref _snapshotRequested, 1);

    /// <summary>True once per request: reading clears the flag.</summary>
    public bool ConsumeSnapshotRequest() => Interlocked.Exchange(ref _snapshotRequested, 0) == 1;
}
