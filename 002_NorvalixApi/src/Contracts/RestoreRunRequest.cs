/*
 * Request and reply for running a restore; both request strings have length limits, and printing
 * the request masks them.
 */
using System.ComponentModel.DataAnnotations;

namespace Norvalix.Api.Contracts;

public sealed record RestoreRunRequest(
    [Required][StringLength(200)] string UnlockToken,
    [Required][StringLength(256)] string NewPassword)
{
    /// <summary>
    /// Keeps both values out of ToString output.
    /// </summary>
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append("UnlockToken = ***, NewPassword = ***");
        return true;
    }
}

public sealed record RestoreRunResponse(
    string BackupId,
    DateTimeOffset BackupCreatedAtUtc,
    bool Restarting);
