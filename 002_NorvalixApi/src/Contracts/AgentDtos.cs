/*
 * Records for agent registration replies and confirmations; a confirmation requires a backup id of
 * at most 64 characters.
 */
namespace Norvalix.Api.Contracts;

public sealed record AgentRegisterResponse(string Status, string? Token = null);

public sealed record AgentConfirmRequest(
    [System.ComponentModel.DataAnnotations.Required]
    [System.ComponentModel.DataAnnotations.StringLength(64)]
    string BackupId,
    System.DateTimeOffset CreatedAtUtc);
