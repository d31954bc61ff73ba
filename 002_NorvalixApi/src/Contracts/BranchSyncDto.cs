namespace Norvalix.Api.Contracts;

/// <summary>
/// Where the persistent branch↔cloud link stands.
/// </summary>
public sealed record BranchSyncDto(
    DateTimeOffset? LastPushAtUtc,
    DateTimeOffset? LastPullAtUtc,
    DateTimeOffset? LastSnapshotAtUtc,
    string? LastErrorCode,
    DateTimeOffset? LastErrorAtUtc,
    int PendingOutbox,
    int FailedOutbox,
    int FailedInbox,
    long PullCursor);
