/*
 * Two immutable positional records carry branch data; their nullable members, such as Code, Name
 * and LastSeenAtUtc, may be absent.
 */
namespace Norvalix.Api.Contracts;

public sealed record BranchPeerDto(
    string BranchId,
    string? Code,
    string? Name,
    bool IsHeadOffice,
    bool Joined,
    DateTimeOffset? LastSeenAtUtc,
    bool IsSelf);

public sealed record BranchIdentityDto(
    string OrgId,
    string BranchId,
    string BranchCode,
    string BranchName,
    bool IsHeadOffice,
    string? HeadOfficeBranchId,
    bool Joined);
