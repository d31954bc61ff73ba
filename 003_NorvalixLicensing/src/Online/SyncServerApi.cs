/*
 * Immutable record types describing the request and response bodies sent to and received from the
 * sync server, for pulling messages, acknowledging them and asking to join.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

using Norvalix.Licensing.Backup;

namespace Norvalix.Licensing.Online;

public sealed record SyncPullResponse(IReadOnlyList<SyncIncomingMessage> Messages, long NextAfter, bool HasMore);

public sealed record SyncAckRequest(string Key, string MachineId, long UpTo);

public sealed record SyncAckResponse(long AckedUpTo);

/// <summary>
/// Branch name, machine name and app version default to null, so a caller can build a join request
/// from just the key, machine id and public key.
/// </summary>
public sealed record SyncJoinRequest(string Key, string MachineId, string RequesterPublicKeyPem, string? BranchName = null, string? MachineName = null, string? AppVersion = null);

public sealed record SyncJoinResponse(string RequestId, SyncJoinStatus Status, DateTimeOffset RequestedAtUtc, string? Code);

public sealed record SyncJoinStatusRequest(string Key, string MachineId, string RequestId);

/// <summary>
/// WrappedOrgKey defaults to null, so a status response can be built without a wrapped key.
/// </summary>
public sealed record SyncJoinStatusResponse(string RequestId, SyncJoinStatus Status, DateTimeOffset RequestedAtUtc, KeyWrap? WrappedOrgKey = null);

public sealed record SyncJoinRequestsResponse(IReadOnlyList<SyncJoinRequestInfo> Requests);
