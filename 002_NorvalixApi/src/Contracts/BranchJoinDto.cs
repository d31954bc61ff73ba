namespace Norvalix.Api.Contracts;

/// <summary>
/// The branch's join ceremony, as far as the cloud's identity record shows.
/// </summary>
public sealed record BranchJoinDto(
    string Status,
    string? Code,
    string Fingerprint,
    DateTimeOffset? RequestedAtUtc,
    DateTimeOffset? DecidedAtUtc);
