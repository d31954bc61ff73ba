namespace Norvalix.Api.Contracts;

/// <summary>
/// Metadata for the branch's pinned cloud signing key.
/// </summary>
public sealed record BranchOrgKeyDto(
    string KeyId,
    DateTimeOffset CreatedAtUtc,
    string Source,
    bool InBackup);
