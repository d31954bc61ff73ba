/*
 * Reply to an unlock: the token, when it expires, and the backup it covers.
 */
namespace Norvalix.Api.Contracts;

public sealed record RestoreUnlockResponse(
    string UnlockToken,
    DateTimeOffset ExpiresAtUtc,
    RestoreCandidateDto Backup);
