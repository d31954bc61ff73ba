namespace Norvalix.Licensing.Online;

/// <summary>
/// Client → server free trial request, identified by the machine id.
/// </summary>
public sealed record TrialRequest(
    string MachineId,
    string? MachineName = null,
    string? AppVersion = null,
    string? CompanyName = null);
