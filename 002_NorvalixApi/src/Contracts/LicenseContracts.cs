/*
 * Carries a license's status, plan, expiry and write permission to API callers, with optional
 * diagnostic, renewal and online-check details and a nested pending-request record.
 */
using System;
using Norvalix.Licensing;

namespace Norvalix.Api.Contracts;

/// <summary>
/// Every parameter after CustomerName has a default (null, false or zero), so callers can pass only
/// the core status.
/// </summary>
public sealed record LicenseStatusResponse(
    string Status,
    string Plan,
    DateTimeOffset? ExpiresAtUtc,
    DateTimeOffset? GraceEndsAtUtc,
    int? DaysLeft,
    bool IsWriteAllowed,
    string CustomerName,
    // Diaqnoz/support üçün — qalıcı lisenziya akışı
    string? MachineId = null,
    string? LicenseId = null,
    int? MaxTerminals = null,
    string? Source = null,
    string? Activation = null,
    string? LicenseKey = null,
    DateTimeOffset? RenewBeforeUtc = null,
    bool RenewalOverdue = false,
    LicensePendingRequestDto? PendingRequest = null,
    // Onlayn yoxlama vəziyyəti
    string? OnlineStatus = null,
    DateTimeOffset? LastCheckAtUtc = null,
    string? LastCheckError = null,
    bool OnlineEnabled = false,
    int? MaxUsers = null,
    int ActiveUsers = 0);

/// <summary>
/// Records when a license request was made and whether it was rejected.
/// </summary>
public sealed record LicensePendingRequestDto(DateTimeOffset RequestedAtUtc, bool Rejected);
