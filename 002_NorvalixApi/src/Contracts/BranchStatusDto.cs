namespace Norvalix.Api.Contracts;

/// <summary>
/// Resolved local branch↔cloud link state.
/// </summary>
public sealed record BranchStatusDto(
    string Mode,
    string UnavailableReason,
    string DeniedReason,
    BranchIdentityDto? Identity,
    DateTimeOffset? IdentityFetchedAtUtc,
    string RefreshError,
    BranchOrgKeyDto? OrgKey,
    bool KeyMissing,
    BranchJoinDto Join,
    BranchSyncDto Sync,
    IReadOnlyList<BranchPeerDto> Branches);
