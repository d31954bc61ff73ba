/*
 * Immutable records for an organisation key: stored metadata with an optional backup wrap, and a
 * separate shape that also carries the key bytes.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;

namespace Norvalix.Api.Branches;

public sealed record OrgKeyRecord(
    string OrgId,
    string KeyId,
    DateTimeOffset CreatedAtUtc,
    string Source,
    OrgKeyBackupWrap? BackupWrap);

public sealed record OrgKeyBackupWrap(
    string MasterKeyId,
    string Nonce,
    string Data);

/// <summary>
/// Record equality compares the Key array by reference, not by its contents.
/// </summary>
public sealed record OrgKeyInfo(
    string OrgId,
    string KeyId,
    byte[] Key,
    DateTimeOffset CreatedAtUtc,
    string Source);
