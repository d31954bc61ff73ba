/*
 * Immutable records hold the data for license activation and check requests, their shared
 * response, a request to mail a code, and a backup recovery request; every optional member
 * defaults to null.
 */
using System.Text.Json.Serialization;
using Norvalix.Licensing;

namespace Norvalix.Licensing.Online;

public sealed record ActivateRequest(
    string Key,
    string MachineId,
    string? MachineName = null,
    string? AppVersion = null);

public sealed record CheckRequest(
    string Key,
    string MachineId,
    string? MachineName = null,
    string? AppVersion = null,
    string? RequestId = null);

/// <summary>
/// Only Status is required here; License, RequestId and RequestedAtUtc stay null unless the caller
/// sets them.
/// </summary>
public sealed record OnlineLicenseResponse(
    OnlineLicenseStatus Status,
    string? License = null,
    string? RequestId = null,
    DateTimeOffset? RequestedAtUtc = null);

public sealed record MailOtpRequest(
    string Email,
    string Code,
    string Purpose,
    string Language,
    string MachineId,
    string? AppVersion = null)
{
    /// <summary>
    /// The record's ToString calls this method to write its member list, so defining it here makes
    /// Code print as *** while the other members print their values. Returning true tells ToString
    /// that members were written.
    /// </summary>
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append("Email = ").Append(Email)
            .Append(", Code = ***")
            .Append(", Purpose = ").Append(Purpose)
            .Append(", Language = ").Append(Language)
            .Append(", MachineId = ").Append(MachineId)
            .Append(", AppVersion = ").Append(AppVersion);
        return true;
    }
}

public sealed record BackupRecoveryRequest(
    string MachineId,
    string BackupId,
    string KeyId,
    DateTimeOffset BackupCreatedAtUtc,
    Backup.KeyWrap VendorWrap,
    string RequesterPublicKeyPem,
    string? MachineName = null,
    string? CompanyName = null,
    string? LicenseKey = null,
    string? AppVersion = null,
    string? Language = null);
