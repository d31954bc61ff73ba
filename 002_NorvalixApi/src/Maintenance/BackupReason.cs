/*
 * Enumerates five backup reasons; Daily is zero, the default value.
 */
using Norvalix.Core.Entities;

namespace Norvalix.Api.Maintenance;

public enum BackupReason
{
    Daily,
    Shift,
    Manual,
    PreRestore,
    PasswordSet,
}
