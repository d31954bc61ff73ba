/*
 * Records exchanged with the API about backup agents: an agent view whose nullable fields stay
 * empty until that event happens, and a registration request with length-validated secret and
 * machine name.
 */
using System.ComponentModel.DataAnnotations;

namespace Norvalix.Api.Contracts;

public sealed record BackupAgentDto(
    Guid Id,
    string MachineName,
    string Status,
    DateTimeOffset RegisteredAtUtc,
    DateTimeOffset? ApprovedAtUtc,
    DateTimeOffset? LastSeenAtUtc,
    DateTimeOffset? LastDownloadAtUtc,
    string? LastBackupId,
    DateTimeOffset? LastBackupCreatedAtUtc,
    string? Address);

public sealed record AgentRegisterRequest(
    Guid AgentId,
    [Required][StringLength(128, MinimumLength = 16)] string Secret,
    [Required][StringLength(128)] string MachineName)
{
    /// <summary>
    /// Replaces record member printing so ToString and logs show *** instead of the secret.
    /// </summary>
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append("AgentId = ").Append(AgentId).Append(", Secret = ***, MachineName = ").Append(MachineName);
        return true;
    }
}
