/*
 * Immutable branch record holding id, code, name, head-office flag and optional last-seen time.
 */
namespace Norvalix.Api.Contracts;

public sealed record BranchTargetDto(
    string BranchId,
    string Code,
    string Name,
    bool IsHeadOffice,
    DateTimeOffset? LastSeenAtUtc);
