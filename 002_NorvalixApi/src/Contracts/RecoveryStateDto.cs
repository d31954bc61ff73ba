/*
 * Recovery status reply; request details and unlock token stay null unless supplied.
 */
namespace Norvalix.Api.Contracts;

public sealed record RecoveryStateDto(
    string Status,
    string? RequestId = null,
    DateTimeOffset? RequestedAtUtc = null,
    string? UnlockToken = null);
