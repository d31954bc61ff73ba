/*
 * Serves an authenticated HTTP API under api/license that reports the current license state and
 * lets users holding the settings.manage policy start a trial, activate a license text or force an
 * online check. Each of those three actions calls the online license manager, records an audit
 * entry, saves the database context and then returns the same response the status endpoint builds.
 * That response merges the calculated license state, the stored license record with its key,
 * pending request and online check data, and seat usage. License keys are masked before they reach
 * the audit log or the response.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Norvalix.Api.Auditing;
using Norvalix.Api.Business;
using Norvalix.Api.Contracts;
using Norvalix.Api.Data;
using Norvalix.Api.Licensing;
using Norvalix.Licensing;
using Norvalix.Licensing.Online;

namespace Norvalix.Api.Controllers;

/// <summary>
/// Model validation under ApiController rejects a missing license text or one longer than 8000
/// characters before Activate runs.
/// </summary>
public sealed record ActivateLicenseRequest([Required, StringLength(8000)] string LicenseText);

/// <summary>Статус и управление лицензией (раздел «Лицензии»).</summary>
[ApiController]
[Route("api/license")]
[Authorize]
public sealed class LicenseController : ControllerBase
{
    private readonly LicenseService _licenses;
    private readonly OnlineLicenseManager _online;
    private readonly CompanySettingsStore _company;
    private readonly NorvalixDbContext _db;
    private readonly UserSeats _seats;
    private readonly AuditLogger _audit;
    /// <summary>
    /// The clock is injected and handed to LicenseService.Now, so the status calculation reads the
    /// current moment through it.
    /// </summary>
    private readonly TimeProvider _time;

    public LicenseController(LicenseService licenses, OnlineLicenseManager online,
        CompanySettingsStore company, NorvalixDbContext db, UserSeats seats,
        AuditLogger audit, TimeProvider time)
    {
        _licenses = licenses;
        _online = online;
        _company = company;
        _db = db;
        _seats = seats;
        _audit = audit;
        _time = time;
    }

    /// <summary>
    /// Any authenticated user may read the status, while the other actions also require the
    /// settings.manage policy.
    /// </summary>
    [HttpGet("status")]
    public Task<LicenseStatusResponse> Status(CancellationToken ct) => BuildStatusAsync(ct);

    [HttpPost("trial")]
    [Authorize(Policy = "settings.manage")]
    public async Task<LicenseStatusResponse> Trial(CancellationToken ct)
    {
        var company = await _company.GetAsync(ct);
        // A blank or whitespace-only company name is passed as null; any other name is trimmed
        // first.
        var document = (await _online.StartTrialAsync(
            string.IsNullOrWhiteSpace(company.Name) ? null : company.Name.Trim(), ct)).Document;
        // The trial's expiry and limits are read from the document returned by the trial start.
        _audit.Add("license.trial_started", entityType: "License", entityId: document.Id,
            details: new { document.ExpiresAtUtc, document.MaxTerminals, document.MaxUsers });
        await _db.SaveChangesAsync(ct);
        return await BuildStatusAsync(ct);
    }

    [HttpPost("activate")]
    [Authorize(Policy = "settings.manage")]
    public async Task<LicenseStatusResponse> Activate(ActivateLicenseRequest request, CancellationToken ct)
    {
        var outcome = await _online.ActivateAsync(request.LicenseText, ct);
        // Outcomes are matched in order: an offline activation that carries a document, then an
        // online one whose status is Active with a document, and anything else is logged as a
        // change request.
        if (outcome is { Kind: LicenseOperationKind.Offline, Document: { } offline })
        {
            _audit.Add("license.activated", entityType: "License", entityId: offline.Id,
                details: new { offline.Customer, Plan = offline.Plan.ToString(),
                    offline.ExpiresAtUtc, offline.MaxTerminals, offline.MaxUsers });
        }
        else if (outcome is { Status: Norvalix.Licensing.Online.OnlineLicenseStatus.Active, Document: { } document })
        {
            // Only the online branches log a key, and it goes through MaskedKey first.
            _audit.Add("license.online_activated", entityType: "License", entityId: document.Id,
                details: new { Key = MaskedKey(outcome.Key), document.Customer, Plan = document.Plan.ToString(),
                    document.ExpiresAtUtc, document.MaxTerminals, document.MaxUsers });
        }
        else
        {
            // The entity here is the request id rather than a license id, and the status text is
            // null when the outcome has no status.
            _audit.Add("license.change_requested", entityType: "LicenseRequest", entityId: outcome.RequestId,
                details: new { Key = MaskedKey(outcome.Key), Status = StatusText(outcome.Status) });
        }

        // Saving happens after the audit branch, so the save follows whichever of the three audit
        // entries was added.
        await _db.SaveChangesAsync(ct);
        return await BuildStatusAsync(ct);
    }

    [HttpPost("check")]
    [Authorize(Policy = "settings.manage")]
    public async Task<LicenseStatusResponse> Check(CancellationToken ct)
    {
        var outcome = await _online.CheckAsync(ct);
        // The document may be missing after a check, so the audited entity id can be null.
        _audit.Add("license.checked", entityType: "License", entityId: outcome.Document?.Id,
            details: new { Key = MaskedKey(outcome.Key), Status = StatusText(outcome.Status) });
        await _db.SaveChangesAsync(ct);
        return await BuildStatusAsync(ct);
    }

    /// <summary>Собирает ответ статуса: состояние, мягкий режим, онлайн, заявки и места.</summary>
    private async Task<LicenseStatusResponse> BuildStatusAsync(CancellationToken ct)
    {
        var license = _licenses.GetCurrent();
        // The current license may be null, which is why its fields are read with null-conditional
        // access below.
        var state = LicenseStateCalculator.Calculate(license, _licenses.Now(_time));
        var stored = _licenses.Stored;
        var seats = await _seats.GetUsageAsync(ct);

        // Enum values are turned into camelCase strings here so they match the JSON naming of the
        // rest of the response, for example "ExpiringSoon" becomes "expiringSoon".
        return new LicenseStatusResponse(
            Status: CamelCase(state.Status.ToString()),
            Plan: state.Plan is { } plan ? CamelCase(plan.ToString()) : null,
            ExpiresAtUtc: state.ExpiresAtUtc,
            GraceEndsAtUtc: state.GraceEndsAtUtc,
            DaysLeft: state.DaysLeft,
            IsWriteAllowed: state.IsWriteAllowed,
            CustomerName: license?.CustomerName,
            MachineId: _licenses.MachineId,
            LicenseId: stored.Document?.Id,
            MaxTerminals: license?.MaxTerminals,
            Source: _licenses.Source,
            Activation: _licenses.Activation,
            LicenseKey: MaskedKey(stored.Key),
            RenewBeforeUtc: state.RenewBeforeUtc,
            RenewalOverdue: state.RenewalOverdue,
            PendingRequest: stored.Request is { } request
                ? new LicensePendingRequestDto(request.RequestedAtUtc, request.Rejected)
                : null,
            OnlineStatus: stored.Online?.Status,
            LastCheckAtUtc: stored.Online?.LastCheckAtUtc,
            LastCheckError: stored.Online?.LastError,
            OnlineEnabled: _online.Enabled,
            MaxUsers: seats.Limit,
            ActiveUsers: seats.Active);
    }

    /// <summary>
    /// A null key stays null; any other key is replaced by its masked form.
    /// </summary>
    private static string? MaskedKey(string? key) => key is null ? null : OnlineLicenseKey.Mask(key);

    /// <summary>
    /// A null status stays null; otherwise its enum name is camel-cased, so Active becomes
    /// "active".
    /// </summary>
    private static string? StatusText(Norvalix.Licensing.Online.OnlineLicenseStatus? status) =>
        status is null ? null : CamelCase(status.ToString()!);

    private static string CamelCase(string value) => JsonNamingPolicy.CamelCase.ConvertName(value);
}
