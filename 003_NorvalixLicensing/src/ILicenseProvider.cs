/*
 * Supplies the current license, or null, and UTC time from a TimeProvider.
 */
namespace Norvalix.Licensing;

public interface ILicenseProvider
{
    LicenseInfo? GetCurrent();

    DateTimeOffset Now(TimeProvider time) => time.GetUtcNow();
}
