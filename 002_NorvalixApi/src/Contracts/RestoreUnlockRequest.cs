using System.ComponentModel.DataAnnotations;
using System.Text;

namespace Norvalix.Api.Contracts;

/// <summary>Desbloqueo de un backup con su contraseña (la contraseña nunca va en la URL).</summary>
public sealed record RestoreUnlockRequest(
    [Required][StringLength(600)] string Path,
    [Required][StringLength(256)] string Password)
{
    /// <summary>
    /// Overrides the record's generated ToString body so Password always prints as *** and never
    /// appears in logs.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Path = ").Append(Path).Append(", Password = ***");
        return true;
    }
}
