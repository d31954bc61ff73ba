namespace Norvalix.Api.Branches;

/// <summary>Outcome of one reconcile pass — one branch's delta exchange.</summary>
public sealed record SyncRunResult(
    bool Ran,
    int Pushed,
    int Pulled,
    int Failed,
    int SnapshotParts,
    string ErrorCode,
    TimeSpan NextDelay);
