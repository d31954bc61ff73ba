/*
 * Enumerates four license operation kinds; Trial is zero, the default value.
 */
namespace Norvalix.Api.Licensing;

public enum LicenseOperationKind
{
    Trial,
    Online,
    Offline,
    Check,
}
