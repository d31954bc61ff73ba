/*
 * Records for a device's request to join a sync group: the pending request with the requester's
 * public key, the approval, and the resulting decision status.
 */
using Norvalix.Licensing.Backup;

namespace Norvalix.Licensing.Online;

/// <summary>
/// Cihazların senkronizasyon grubuna katılma akışı için DTO'lar.
/// </summary>
public sealed record SyncJoinRequestInfo(
    string RequestId,
    string Code,
    string BranchId,
    string BranchCode,
    string? BranchName,
    string MachineName,
    DateTimeOffset RequestedAtUtc,
    string RequesterPublicKeyPem);

/// <summary>
/// WrappedOrgKey is the kind of KeyWrap SyncCrypto.WrapOrgKey produces for the requester's public
/// key.
/// </summary>
public sealed record SyncApproveJoinRequest(
    string Key,
    string MachineId,
    KeyWrap WrappedOrgKey);

public sealed record SyncJoinDecisionResponse(
    string RequestId,
    SyncJoinStatus Status);
