namespace Norvalix.Licensing;

/// <summary>
/// Signed licence payload, produced only by <see cref="LicenseCodec"/> after the signature checked out.
/// A licence is bound to one machine (<see cref="MachineId"/>).
/// </summary>
public sealed record LicenseDocument(
    string Id,
    string MachineId,
    LicensePlan Plan,
    string? Customer = null,
    DateTimeOffset? ExpiresAtUtc = null,
    DateTimeOffset? UpdatesUntilUtc = null,
    DateTimeOffset? RenewBeforeUtc = null,
    int MaxTerminals = 1,
    int? MaxUsers = null)
{
    /// <summary>The facts <see cref="LicenseStateCalculator"/> works on.</summary>
    public LicenseInfo ToInfo() =>
        new(Plan, ExpiresAtUtc, Customer, MaxTerminals, UpdatesUntilUtc, RenewBeforeUtc, MaxUsers);
}
