/*
 * Serves HTTP endpoints under "api" for the POS control settings and for approval requests that
 * cashiers raise before restricted till operations. Settings are read and written through
 * PosControlStore, and each response also reports whether Telegram approval is available.
 * Creating, reading, deciding and cancelling approvals are handed to ApprovalService. The password
 * path checks a second user's credentials and permissions directly against the database, applying
 * the lockout policy before recording the decision. Every audit Add here is followed by a
 * SaveChangesAsync on the shared DbContext.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Norvalix.Api.Approvals;
using Norvalix.Api.Auditing;
using Norvalix.Api.Auth;
using Norvalix.Api.Business;
using Norvalix.Api.Data;
using Norvalix.Api.Infrastructure;
using Norvalix.Api.Telegram;
using Norvalix.Core.Entities;
using Norvalix.Core.Security;

namespace Norvalix.Api.Controllers;

[ApiController]
[Route("api")]
[Authorize]
public sealed class ApprovalsController : ControllerBase
{
    private readonly ApprovalService _approvals;
    private readonly PosControlStore _control;
    private readonly TelegramSettingsStore _telegram;
    private readonly NorvalixDbContext _db;
    private readonly PasswordHasher _hasher;
    private readonly LoginLockoutPolicy _lockout;
    private readonly AuditLogger _audit;
    private readonly TimeProvider _time;

    public ApprovalsController(
        ApprovalService approvals, PosControlStore control, TelegramSettingsStore telegram,
        NorvalixDbContext db, PasswordHasher hasher, LoginLockoutPolicy lockout, AuditLogger audit, TimeProvider time)
    {
        _approvals = approvals;
        _control = control;
        _telegram = telegram;
        _db = db;
        _hasher = hasher;
        _lockout = lockout;
        _audit = audit;
        _time = time;
    }

    [HttpGet("settings/pos-control")]
    public async Task<PosControlDto> GetControl(CancellationToken ct)
    {
        // Readable by any signed-in user, since only the class-level Authorize applies here.
        return await ToDtoAsync(await _control.GetAsync(ct), ct);
    }

    [HttpPut("settings/pos-control")]
    [Authorize(Policy = Permissions.SettingsManage)]
    public async Task<IActionResult> PutControl(PosControlSettings input, CancellationToken ct)
    {
        // Zero, 100 and anything outside that range are rejected; the check runs after rounding,
        // so 99.999, stored as 100.00, is rejected too.
        var settings = input with { DiscountPercent = decimal.Round(input.DiscountPercent, 2) };
        if (settings.DiscountPercent is <= 0 or >= 100)
            return ApiProblem.Create(StatusCodes.Status400BadRequest,
                "Endirim faizi 0 ilə 100 arasında olmalıdır", code: "invalid_percent");

        // The audit entry is added after the store save and committed by the SaveChangesAsync that
        // follows.
        await _control.SaveAsync(settings, ct);
        _audit.Add(AuditActions.PosControlUpdated, entityType: "Settings", entityId: "pos-control", details: settings);
        await _db.SaveChangesAsync(ct);

        // Returns the rounded settings rather than the raw input; decimal.Round defaults to
        // rounding half to even, so 12.345 is stored and returned as 12.34.
        return Ok(await ToDtoAsync(settings, ct));
    }

    [HttpPost("approvals")]
    [Authorize(Policy = Permissions.PosSell)]
    public async Task<IActionResult> Create(CreateApprovalRequest request, CancellationToken ct)
    {
        string? terminalName = null;
        // With no TerminalId the lookup is skipped and both the id and the name go to the service
        // as null.
        if (request.TerminalId is { } terminalId)
        {
            // The display name is built as the terminal's Code, a middle dot and its Name, such as
            // "K1 · Main till".
            terminalName = await _db.PosTerminals.AsNoTracking()
                .Where(t => t.Id == terminalId)
                .Select(t => t.Code + " · " + t.Name)
                .SingleOrDefaultAsync(ct);
            // An id that matches no terminal fails with not found, and no approval is created.
            if (terminalName is null) throw SettingsController.NotFoundError();
        }

        // The caller's own pos.approve claim is passed on as canApproveLocally; what that changes
        // on the new entry is decided inside ApprovalService.
        var canApproveLocally = User.HasClaim(NorvalixClaims.Permission, Permissions.PosApprove);
        var entry = await _approvals.CreateAsync(
            request.Kind!.Value, (request.Details ?? ApprovalDetails.None).Normalize(),
            request.TerminalId, terminalName, Actor.From(User), canApproveLocally, ct);

        return StatusCode(StatusCodes.Status201Created, entry.ToDto());
    }

    [HttpGet("approvals/{id:guid}")]
    [Authorize(Policy = Permissions.PosSell)]
    public async Task<ApprovalDto> Get(Guid id, CancellationToken ct)
    {
        var entry = await _approvals.GetAsync(id, ct) ?? throw ApprovalNotFound();
        return entry.ToDto();
    }

    // A cashier who cannot grant a manager-only operation asks a colleague
    // at the till, who approves it with their own user name and password.
    [HttpPost("approvals/{id:guid}/approve-with-password")]
    [Authorize(Policy = Permissions.PosSell)]
    public async Task<IActionResult> ApproveWithPassword(Guid id, ApprovePasswordRequest request, CancellationToken ct)
    {
        var entry = await _approvals.GetAsync(id, ct) ?? throw ApprovalNotFound();
        // A request that is already decided gets a 409 before any credential is checked, so the
        // approver's failure counters stay untouched.
        if (entry.Status != ApprovalStatus.Pending) return NotPending(entry);

        var now = _time.GetUtcNow();
        var normalized = Norvalix.Core.Entities.User.NormalizeUserName(request.UserName);
        // Roles and their permissions are loaded eagerly because BuildMe reads them below;
        // AsSplitQuery fetches those collections in separate queries.
        var user = await _db.Users
            .Include(u => u.Roles).ThenInclude(ur => ur.Role).ThenInclude(r => r.Permissions)
            .AsSplitQuery()
            .SingleOrDefaultAsync(u => u.NormalizedUserName == normalized, ct);

        if (user is null)
        {
            // The supplied password is still passed to the hasher before the same
            // invalid_credentials answer a wrong password gets. The audit row carries only the
            // trimmed typed name, since there is no user id.
            _hasher.SimulateVerify(request.Password);
            _audit.Add(AuditActions.ApprovalPasswordFailed, details: new { reason = "unknown_user", Kind = entry.Kind.ToString() }, entityType: "Approval", entityId: id.ToString(), userName: request.UserName.Trim());
            await _db.SaveChangesAsync(ct);
            return InvalidCredentials();
        }

        // Lockout is checked before the password, so a locked account gets a 423 without a verify
        // or another counted failure.
        if (_lockout.IsLockedOut(user, now))
        {
            return LockedOut(user.LockoutEndUtc!.Value, now);
        }

        if (!_hasher.Verify(request.Password, user.PasswordHash))
        {
            // RegisterFailure returns true when this failure is the one that locks the account,
            // and the audit action is chosen to match.
            var lockedNow = _lockout.RegisterFailure(user, now);
            _audit.Add(lockedNow ? AuditActions.LockedOut : AuditActions.ApprovalPasswordFailed,
                userId: user.Id,
                userName: user.UserName,
                entityType: "Approval",
                entityId: id.ToString(),
                details: new { reason = "wrong_password", Kind = entry.Kind.ToString() });
            await _db.SaveChangesAsync(ct);
            // No attempt count either, so the answer matches the unknown-name one above.
            return lockedNow
                ? LockedOut(user.LockoutEndUtc!.Value, now)
                : InvalidCredentials();
        }

        // The password alone is not enough: an inactive user, or one without the
        // permission, changes nothing.
        var permissions = AuthSessionService.BuildMe(user).Permissions;
        if (!user.IsActive || !permissions.Contains(Permissions.PosApprove))
        {
            // An inactive user is logged as "inactive" even if the permission is also missing;
            // "no_permission" is logged only for active users.
            _audit.Add(AuditActions.ApprovalPasswordFailed, userId: user.Id, userName: user.UserName,
                entityType: "Approval", entityId: id.ToString(),
                details: new { reason = user.IsActive ? "no_permission" : "inactive", Kind = entry.Kind.ToString() });
            await _db.SaveChangesAsync(ct);
            return ApiProblem.Create(StatusCodes.Status403Forbidden,
                "Bu istifadəçinin icazə vermək hüququ yoxdur",
                "Kassa əməliyyatına icazəni «Kassa icazəsi» (pos.approve) hüququ olan menecer verə bilər.",
                code: "approval_not_allowed");
        }

        // Counters are cleared only after the password and the permission both pass, and the save
        // runs only when something actually changed.
        if (user.FailedLoginCount != 0 || user.LockoutEndUtc.HasValue)
        {
            user.FailedLoginCount = 0;
            user.LockoutEndUtc = null;
            await _db.SaveChangesAsync(ct);
        }

        // The status is checked again inside DecideAsync, because another decision may land after
        // the check above and then comes back as NotPending.
        var decision = await _approvals.DecideAsync(
            id, approved: true, via: ApprovalVia.Password,
            decidedByName: user.FullName, decidedByUserId: user.Id,
            decidedByUserName: user.UserName, ct,
            auditDetails: new { approver = user.UserName, requestedBy = User.GetUserName() });

        // Any outcome other than Decided or NotPending is answered as not found.
        return decision.Outcome switch
        {
            DecisionOutcome.Decided => Ok(decision.Entry!.ToDto()),
            DecisionOutcome.NotPending => NotPending(decision.Entry!),
            _ => throw ApprovalNotFound(),
        };
    }

    [HttpPost("approvals/{id:guid}/cancel")]
    [Authorize(Policy = Permissions.PosSell)]
    public async Task<ApprovalDto> Cancel(Guid id, CancellationToken ct)
    {
        // A null result from CancelAsync becomes a 404.
        var entry = await _approvals.CancelAsync(id, Actor.From(User), ct) ?? throw ApprovalNotFound();
        return entry.ToDto();
    }

    private async Task<PosControlDto> ToDtoAsync(PosControlSettings s, CancellationToken ct)
    {
        var telegram = await _telegram.GetAsync(ct);
        // The Telegram flag is true only when Telegram is configured and at least one chat has
        // CanApprove.
        return new PosControlDto(s.RemoveLine, s.DecreaseQuantity, s.ClearCart, s.DeleteHeld,
            s.Returns, s.DiscountEnabled, s.DiscountPercent,
            telegram.Configured && telegram.Chats.Any(c => c.CanApprove));
    }

    private static BusinessException ApprovalNotFound() =>
        BusinessException.NotFound("approval_not_found", "İcazə sorğusu tapılmadı");

    /// <summary>
    /// The 409 body includes the entry's current state under "approval", so the client can show how
    /// it was decided.
    /// </summary>
    private static ObjectResult NotPending(ApprovalEntry entry) => ApiProblem.Create(
        StatusCodes.Status409Conflict,
        "Bu sorğu artıq həll olunub",
        code: "approval_not_pending",
        extra: new Dictionary<string, object?> { ["approval"] = entry.ToDto() });

    private static ObjectResult InvalidCredentials() => ApiProblem.Create(
        StatusCodes.Status400BadRequest,
        "İstifadəçi adı və ya parol yanlışdır",
        code: "invalid_credentials");

    private static ObjectResult LockedOut(DateTimeOffset lockoutEnd, DateTimeOffset now)
    {
        // Remaining time is rounded up with a floor of one. For example, 90 seconds left gives
        // ceil(1.5) = 2, 10 seconds gives 1, and an end already past still gives 1.
        var minutes = Math.Max(1, (int)Math.Ceiling((lockoutEnd - now).TotalMinutes));
        return ApiProblem.Create(
            StatusCodes.Status423Locked,
            "Hesab müvəqqəti bloklanıb",
            $"Çox sayda səhv parol daxil edildi. {minutes} dəqiqədən sonra yenidən cəhd edin.",
            code: "locked_out",
            extra: new Dictionary<string, object?> { ["lockoutEndUtc"] = lockoutEnd, ["minutesLeft"] = minutes });
    }
}
