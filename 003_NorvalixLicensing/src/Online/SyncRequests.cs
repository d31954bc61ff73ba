using System.Text.Json.Serialization;

namespace Norvalix.Licensing.Online;

/// <summary>
/// The sync routes' request body: the device's key and machine id.
/// </summary>
public sealed record SyncAuthRequest(
    [property: JsonPropertyName("key")] string Key,
    [property: JsonPropertyName("machine_id")] string MachineId);

/// <summary>
/// The caller's own identity (<see cref="SyncProtocol.MePath"/>): its org,
/// its own branch—when it has one—and the org's branch list.
/// </summary>
public sealed record SyncMeResponse(
    [property: JsonPropertyName("org_id")] string OrgId,
    [property: JsonPropertyName("branch_id")] string? BranchId,
    [property: JsonPropertyName("branch_code")] string? BranchCode,
    [property: JsonPropertyName("branch_name")] string BranchName,
    [property: JsonPropertyName("is_head_office")] bool IsHeadOffice,
    [property: JsonPropertyName("head_office_branch_id")] string HeadOfficeBranchId,
    [property: JsonPropertyName("joined")] bool Joined,
    [property: JsonPropertyName("branches")] IReadOnlyList<SyncBranchInfo> Branches);
