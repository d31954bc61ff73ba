/*
 * Holds a sync join's PEM key pair, fingerprint and status; the request and decision fields
 * default to null when omitted.
 */
using System.Text.Json;

namespace Norvalix.Api.Branches;

public sealed record SyncJoinRecord(
    string PrivateKeyPem,
    string PublicKeyPem,
    string Fingerprint,
    DateTimeOffset CreatedAtUtc,
    string Status,
    string? RequestId = null,
    string? Code = null,
    DateTimeOffset? RequestedAtUtc = null,
    DateTimeOffset? DecidedAtUtc = null);
