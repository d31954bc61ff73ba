using System.Text.Json.Serialization;
using Norvalix.Licensing.Backup;

namespace Norvalix.Licensing.Online;

/// <summary>
/// A device asks for the state of a master-key recovery request.
/// </summary>
public sealed record BackupRecoveryStatusRequest(
    [property: JsonPropertyName("request_id")] string RequestId,
    [property: JsonPropertyName("machine_id")] string MachineId);

/// <summary>The state of a master-key recovery request.</summary>
public sealed record BackupRecoveryResponse(
    [property: JsonPropertyName("request_id")] string RequestId,
    [property: JsonPropertyName("status")] BackupRecoveryStatus Status,
    [property: JsonPropertyName("requested_at_utc")] DateTimeOffset RequestedAtUtc,
    [property: JsonPropertyName("master_key_for_requester")] KeyWrap? MasterKeyForRequester = null);
