/*
 * Immutable positional records carry branch data: a join request, a branch's mode, per-branch sync
 * timestamps with a staleness flag, and a report that pairs that branch list with an hour count.
 */
namespace Norvalix.Api.Contracts;

public sealed record BranchJoinRequestDto(
    string RequestId,
    string Code,
    string BranchId,
    string BranchCode,
    string BranchName,
    string MachineName,
    DateTimeOffset RequestedAtUtc,
    string Fingerprint);

public sealed record BranchModeDto(
    bool Active,
    bool IsHeadOffice,
    string BranchCode,
    string BranchName);

public sealed record BranchSyncInfoDto(
    string BranchId,
    string Code,
    string Name,
    bool IsHeadOffice,
    bool IsSelf,
    bool Joined,
    DateTimeOffset? LastSeenAtUtc,
    DateTimeOffset? LastMessageAtUtc,
    DateTimeOffset? LastSnapshotAtUtc,
    DateTimeOffset? LastSyncAtUtc,
    bool Stale);

/// <summary>
/// The list is exposed read-only; StaleAfterHours travels with it as a whole-hour figure.
/// </summary>
public sealed record BranchListReport(IReadOnlyList<BranchSyncInfoDto> Branches, int StaleAfterHours);
