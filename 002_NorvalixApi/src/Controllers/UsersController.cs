/*
 * Provides the administration endpoints for user accounts under api/users and for role permissions
 * under api/roles, all behind the users.manage policy. Each write loads tracked entities through
 * LoadUserAsync and LoadRolesAsync, validates them, changes them in memory, adds an audit entry
 * and then calls SaveChangesAsync once. Create, Approve and an Update that activates an account
 * first take the UserSeats lock, then check for a free seat, and commit the lock only after the
 * save succeeds. Sessions and trusted devices are revoked only after a password change or
 * deactivation has been saved. Every user response is built by ToListItem, which reads each user's
 * Roles and their Role.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Norvalix.Api.Auth;
using Norvalix.Api.Contracts;
using Norvalix.Api.Data;
using Norvalix.Api.Infrastructure;
using Norvalix.Api.Licensing;
using Norvalix.Core.Entities;
using Norvalix.Core.Security;

namespace Norvalix.Api.Controllers;

/// <summary>
/// The primary-constructor parameters are captured and shared by every action; time supplies the
/// single clock used for lockout checks and timestamps.
/// </summary>
[ApiController]
[Route("api/users")]
[Authorize(Policy = "users.manage")]
public sealed class UsersController(NorvalixDbContext db, PasswordHasher hasher, LoginLockoutPolicy lockout,
    AuthSessionService sessions, TrustedDeviceService devices, ContactUpdater contacts, UserSeats seats,
    Auditing.AuditLogger audit, TimeProvider time) : ControllerBase
{
    [HttpGet]
    public async Task<IReadOnlyList<UserListItem>> List(CancellationToken ct)
    {
        // Taken once, so every listed user's lockout state is judged against the same instant.
        var now = time.GetUtcNow();
        // Read-only, so nothing is tracked; Roles and then Role are included because ToListItem
        // reads each role's Code and Name.
        var users = await db.Users
            .AsNoTracking()
            .Include(u => u.Roles)
            .ThenInclude(ur => ur.Role)
            .OrderBy(u => u.FullName)
            .ToListAsync(ct);
        return users.Select(u => ToListItem(u, now)).ToList();
    }

    [HttpPost]
    public async Task<IActionResult> Create(CreateUserRequest request, CancellationToken ct)
    {
        // Uniqueness is checked on the normalized form, while the stored UserName is only trimmed,
        // so names differing in normalization collide here.
        var normalized = Norvalix.Core.Entities.User.NormalizeUserName(request.UserName);
        // This is only a pre-check; a concurrent insert of the same name is caught later as a
        // DbUpdateException.
        if (await db.Users.AnyAsync(u => u.NormalizedUserName == normalized, ct))
        {
            return UserNameTaken();
        }

        // Null means at least one requested code matched no role.
        var roles = await LoadRolesAsync(request.RoleCodes, ct);
        if (roles is null)
        {
            return UnknownRole();
        }

        // Yeni aktiv hesab bir yerdəyik kimi uçotlanır — sayma digərləri
        // ilə eyni anda dəyişməsin.
        await using var seatLock = await seats.LockAsync(ct);
        // The free-seat check runs while the lock is held, so the check and the later save happen
        // under the same lock.
        await seats.EnsureFreeSeatAsync(ct);

        var now = time.GetUtcNow();
        var user = new User
        {
            UserName = request.UserName.Trim(),
            NormalizedUserName = normalized,
            FullName = request.FullName.Trim(),
            PasswordHash = hasher.Hash(request.Password),
            CreatedAtUtc = now,
        };
        // The admin flag and the trailing true (the account is active) let ContactUpdater apply
        // its contact rules; a non-null result is a finished error response.
        var willBeAdmin = roles.Any(r => r.Code == "admin");
        var contactProblem = await contacts.ApplyAsync(user, request.Email, request.Phone, willBeAdmin, true, ct);
        if (contactProblem is not null)
        {
            return contactProblem;
        }

        // Links are attached through the User navigation, so they are saved together with the new
        // user row.
        user.Roles.AddRange(roles.Select(r => new UserRole { User = user, Role = r }));
        db.Users.Add(user);
        // The details hold the user name and the requested role codes, never the password.
        audit.Add(AuditActions.UserCreated, entityType: "UserEntity", entityId: user.Id.ToString(),
            details: new { user.UserName, request.RoleCodes });

        // The flag moves failure handling after the try, where the seat lock is rolled back and
        // the cause is worked out.
        var saved = false;
        try
        {
            await db.SaveChangesAsync(ct);
            // The seat lock is committed only once the user row is saved.
            await seatLock.CommitAsync(ct);
            saved = true;
        }
        catch (DbUpdateException)
        {
            // Yoxlamadan sonra ad və ya kontakt başqa sorğu ilə tutulub —
            // unikallıq pozulur. Hansının olduğu aşağıda aydınlaşır.
        }

        if (!saved)
        {
            await seatLock.RollbackAsync(ct);
            // A second query finds which constraint was hit: if the name now exists the answer is
            // 409 username_taken, otherwise the failure is reported as an email conflict.
            return await db.Users.AnyAsync(u => u.NormalizedUserName == normalized, ct)
                ? UserNameTaken()
                : ContactUpdater.Problem(ContactRules.EmailTaken);
        }

        // The response points at List, the collection endpoint, and carries the same item shape
        // List returns.
        return CreatedAtAction(nameof(List), ToListItem(user, now));
    }

    [HttpPut("{id:guid}")]
    public async Task<IActionResult> Update(Guid id, UpdateUserRequest request, CancellationToken ct)
    {
        // Loaded tracked, with Roles and Role, so the changes below are saved and the response can
        // list the roles.
        var user = await LoadUserAsync(id, ct);
        if (user is null)
        {
            return NotFound();
        }

        var roles = await LoadRolesAsync(request.RoleCodes, ct);
        if (roles is null)
        {
            return UnknownRole();
        }

        // The route id is compared with the caller's own id, which drives the self-deactivation
        // rule and SetPasswordByAdmin.
        var isSelf = id == User.GetUserId();

        // Öz hesabımı deaktiv edib çıxa bilmərəm — kilid kimi yox, kimsəsiz
        // qalan hesab kimi: geri dönüş yoxdur.
        if (isSelf && !request.IsActive)
        {
            return ApiProblem.Create(StatusCodes.Status400BadRequest, "Öz hesabınızı deaktiv edə bilməzsiniz", code: "cannot_deactivate_self");
        }

        // Son aktiv administratoru alçaltmaq olmaz — sistem özünü idarə edə
        // bilməz olardı. Aktiv administratorlar deaktiv ola bilər mi deyə də
        // sayılır: sonuncusu dayandırılanda vəziyyət eyni olur.
        var willBeAdmin = request.IsActive && roles.Any(r => r.Code == "admin");
        // Example: with active admins A and B, removing admin from A counts B, so the count is 1
        // and it passes; doing the same to B afterwards counts 0 and returns last_admin.
        if (!willBeAdmin)
        {
            var otherAdmins = await db.Users.CountAsync(
                u => u.Id != id && u.IsActive && u.Roles.Any(ur => ur.Role.Code == "admin"), ct);
            if (otherAdmins == 0)
            {
                return ApiProblem.Create(StatusCodes.Status400BadRequest, "Son administratoru dəyişmək olmaz",
                    "Sistemdə ən azı bir aktiv administrator qalmalıdır.", "last_admin");
            }
        }

        // Yer yalnız aktivləşdirmədə tutulur: ya hesab onsuz da yerdədir,
        // ya da deaktiv edilir.
        var activating = request.IsActive && !UserSeats.Occupies(user);
        // When no seat is being taken the variable is null, which await using accepts, so no lock
        // is held for plain edits or deactivation.
        await using var seatLock = activating ? await seats.LockAsync(ct) : null;
        if (activating)
        {
            await seats.EnsureFreeSeatAsync(ct);
        }

        // Captured before ApplyAsync may change the contacts, so the audit can tell whether they
        // changed.
        var emailBefore = user.NormalizedEmail;
        var phoneBefore = user.Phone;
        var contactProblem = await contacts.ApplyAsync(user, request.Email, request.Phone, willBeAdmin, request.IsActive, ct);
        if (contactProblem is not null)
        {
            return contactProblem;
        }

        // A null or empty NewPassword keeps the current password.
        var passwordChanged = !string.IsNullOrEmpty(request.NewPassword);
        // Must be computed before IsActive is overwritten, since it compares the old and new
        // state.
        var deactivated = user.IsActive && !request.IsActive;

        user.FullName = request.FullName.Trim();
        user.IsActive = request.IsActive;
        // Admin birbaşa aktiv/deaktiv edə bilərsə, müraciət baxılmamış qala
        // bilməz — yoxsa gözləyənlər siyahısında təzadlı görünür.
        if (request.IsActive)
        {
            // Only cleared, never set: deactivating an account does not send it back to pending.
            user.IsPendingApproval = false;
        }

        // Roles are synced as a difference. Example: current {admin, viewer} with a request for
        // {viewer, editor} removes admin, adds editor and leaves the viewer link untouched.
        user.Roles.RemoveAll(ur => roles.All(r => r.Id != ur.RoleId));
        foreach (var role in roles.Where(r => user.Roles.All(ur => ur.RoleId != r.Id)))
        {
            // The user already exists, so the link is keyed by UserId.
            user.Roles.Add(new UserRole { UserId = user.Id, Role = role });
        }

        if (passwordChanged)
        {
            // The null-forgiving operator holds because passwordChanged already ruled out null and
            // empty.
            SetPasswordByAdmin(user, request.NewPassword!, isSelf);
        }

        // Hansı alanların dəyişdiyi hadisədə olsun — sessiyaları, deaktivi və
        // rol dəyişikliyini ayırd edə bilmək üçün. Şəxsi məlumatın özü yox,
        // yalnız bayrağı, sadəcə doğru.
        var emailChanged = emailBefore != user.NormalizedEmail;

        // Email change is judged on the normalized value, phone on the raw stored value.
        audit.Add(AuditActions.UserUpdated, entityType: "UserEntity", entityId: user.Id.ToString(),
            details: new { request.IsActive, request.RoleCodes, passwordChanged, emailChanged, phoneChanged = phoneBefore != user.Phone });

        var saved = false;
        try
        {
            // The save comes first; the seat lock, if one was taken, is committed only after it
            // succeeds.
            await db.SaveChangesAsync(ct);
            if (seatLock is not null)
            {
                await seatLock.CommitAsync(ct);
            }
            saved = true;
        }
        catch (DbUpdateException)
        {
            // Kontakt yoxlanan anda rəqabətdədir — cavab xəta, 500 deyil.
        }

        if (!saved)
        {
            // Any save conflict here is answered with the email-taken problem response.
            return ContactUpdater.Problem(ContactRules.EmailTaken);
        }

        // Şifrə dəyişəndə və ya hesab dayandırılanda bütün oturumlar və
        // etibarlı cihazlar ləğv olunur — köhnə girişlər keçərli qalmamalıdır.
        if (passwordChanged || deactivated)
        {
            // Runs after the save, so revocation follows a persisted change; ResetPassword uses
            // the same order.
            await sessions.RevokeAllAsync(user.Id, ct);
            await devices.RevokeAllAsync(user.Id, ct);
        }

        return Ok(ToListItem(user, time.GetUtcNow()));
    }

    /// <summary>
    /// Gözləyən qeydiyyatı təsdiq edir: rollar verilir və hesab aktiv olur.
    /// </summary>
    [HttpPost("{id:guid}/approve")]
    public async Task<IActionResult> Approve(Guid id, ApproveUserRequest request, CancellationToken ct)
    {
        // Loaded tracked with its roles so approval can add links and return the full item.
        var user = await LoadUserAsync(id, ct);
        if (user is null)
        {
            return NotFound();
        }

        // Only pending registrations can be approved; a repeated approval gets 409 not_pending.
        if (!user.IsPendingApproval)
        {
            return NotPending();
        }

        var roles = await LoadRolesAsync(request.RoleCodes, ct);
        if (roles is null)
        {
            return UnknownRole();
        }

        await using var seatLock = await seats.LockAsync(ct);
        await seats.EnsureFreeSeatAsync(ct);

        // A blank email or phone in the request falls back to the value already stored on the
        // user.
        var email = string.IsNullOrWhiteSpace(request.Email) ? user.Email : request.Email;
        var phone = string.IsNullOrWhiteSpace(request.Phone) ? user.Phone : request.Phone;
        var hasAdmin = roles.Any(r => r.Code == "admin");
        var problem = await contacts.ApplyAsync(user, email, phone, hasAdmin, true, ct);
        if (problem is not null)
        {
            return problem;
        }

        // Approval always activates, which is why a seat is reserved first.
        user.IsPendingApproval = false;
        user.IsActive = true;
        user.Roles.AddRange(roles.Select(r => new UserRole { UserId = user.Id, Role = r }));

        audit.Add(AuditActions.RegistrationApproved, entityType: "UserEntity", entityId: user.Id.ToString(),
            details: new { user.UserName, request.RoleCodes });

        try
        {
            await db.SaveChangesAsync(ct);
            // The seat is committed only after the approved user is saved.
            await seatLock.CommitAsync(ct);
        }
        catch (DbUpdateException)
        {
            // On a save conflict the seat lock is left uncommitted and an email-conflict problem
            // is returned.
            return ContactUpdater.Problem(ContactRules.EmailTaken);
        }

        return Ok(ToListItem(user, time.GetUtcNow()));
    }

    /// <summary>
    /// Gözləyən qeydiyyatı rədd edir — hesab silinir.
    /// </summary>
    [HttpDelete("{id:guid}")]
    public async Task<IActionResult> Reject(Guid id, CancellationToken ct)
    {
        // Roles are not included because the user is only deleted, not returned.
        var user = await db.Users.SingleOrDefaultAsync(u => u.Id == id, ct);
        if (user is null)
        {
            return NotFound();
        }

        // Only pending registrations can be rejected this way; approved accounts get 409
        // not_pending.
        if (!user.IsPendingApproval)
        {
            return NotPending();
        }

        db.Users.Remove(user);
        // UserName + FullName — rədd sonradan geri qaytarılmayacaq, amma kim,
        // nə və nəyi rədd etdi sorusu eyni gün baş tutanda izah tələb edir.
        audit.Add(AuditActions.RegistrationRejected, entityType: "UserEntity", entityId: user.Id.ToString(),
            details: new { user.UserName, user.FullName });
        // The removal and the audit entry are written by the same SaveChangesAsync call.
        await db.SaveChangesAsync(ct);
        return NoContent();
    }

    [HttpPost("{id:guid}/reset-password")]
    public async Task<IActionResult> ResetPassword(Guid id, ResetPasswordRequest request, CancellationToken ct)
    {
        var user = await LoadUserAsync(id, ct);
        if (user is null)
        {
            return NotFound();
        }

        // Setting one's own password does not force a change at the next login; a reset done by
        // another admin does.
        SetPasswordByAdmin(user, request.NewPassword, id == User.GetUserId());

        audit.Add(AuditActions.PasswordResetByAdmin, entityType: "UserEntity", entityId: user.Id.ToString(),
            details: new { user.UserName });
        // Saved before revoking, so old logins end only once the new hash is stored.
        await db.SaveChangesAsync(ct);
        await sessions.RevokeAllAsync(user.Id, ct);
        await devices.RevokeAllAsync(user.Id, ct);

        return Ok(ToListItem(user, time.GetUtcNow()));
    }

    /// <summary>
    /// Bu yaxınlarda gələn şifrə sıfırlama müraciətini götürür — istifadəçi
    /// artıq təyin etdi və ya problemi özü həll etdi.
    /// </summary>
    [HttpDelete("{id:guid}/password-reset-request")]
    public async Task<IActionResult> DismissResetRequest(Guid id, CancellationToken ct)
    {
        var user = await LoadUserAsync(id, ct);
        if (user is null)
        {
            return NotFound();
        }

        // Repeat-safe: with no pending request nothing is changed, audited or saved, and the
        // current state is still returned with 200.
        if (user.PasswordResetRequestedAtUtc is not null)
        {
            user.PasswordResetRequestedAtUtc = null;
            audit.Add(AuditActions.PasswordResetRequestDismissed, entityType: "UserEntity", entityId: user.Id.ToString());
            await db.SaveChangesAsync(ct);
        }

        return Ok(ToListItem(user, time.GetUtcNow()));
    }

    [HttpGet("/api/roles")]
    public async Task<IReadOnlyList<RoleWithPermissionsDto>> Roles(CancellationToken ct)
    {
        // Read-only listing, sorted by role name in the query.
        var roles = await db.Roles
            .AsNoTracking()
            .Include(r => r.Permissions)
            .OrderBy(r => r.Name)
            .ToListAsync(ct);

        // Permissions are sorted ordinally so the output order is stable whatever the storage
        // order.
        return roles.Select(r => new RoleWithPermissionsDto(
            r.Code,
            r.Name,
            r.IsSystem,
            r.Permissions.Select(p => p.Permission).Order(StringComparer.Ordinal).ToList())).ToList();
    }

    /// <summary>
    /// Rola icazələri yenidən verir — göndərilən siyahı əvəz edilir.
    /// </summary>
    [HttpPut("/api/roles/{code}")]
    public async Task<IActionResult> UpdateRole(string code, UpdateRoleRequest request, CancellationToken ct)
    {
        // Tracked with its permissions so the list can be replaced in place.
        var role = await db.Roles
            .Include(r => r.Permissions)
            .SingleOrDefaultAsync(r => r.Code == code, ct);
        if (role is null)
        {
            return NotFound();
        }

        // Admin rolunun icazələri kod daxilindədir — bazada saxlanılan onların
        // qabağına düşürdü və eyni anda iki mənbəyin hansına görə davrandığı
        // sual oldu.
        if (role.Code == "admin")
        {
            return ApiProblem.Create(StatusCodes.Status409Conflict, "Administrator rolunun icazələri dəyişdirilmir", code: "role_locked");
        }

        // Duplicates are dropped so each permission is stored once.
        var requested = request.Permissions.Distinct().ToList();
        // One unknown permission rejects the whole request before anything changes.
        if (requested.Any(p => !Permissions.All.Contains(p)))
        {
            return ApiProblem.Create(StatusCodes.Status400BadRequest, "Naməlum icazə", code: "validation_failed");
        }

        // Replacement is done as a difference. Example: current {a, b} with a request for {b, c}
        // removes a, adds c and keeps b's row; an empty request removes every permission.
        role.Permissions.RemoveAll(p => !requested.Contains(p.Permission));
        role.Permissions.AddRange(
            requested.Where(p => role.Permissions.All(rp => rp.Permission != p))
                .Select(p => new RolePermission { RoleId = role.Id, Permission = p }));

        // Logged under the UserUpdated action, told apart by entityType Role and the role code.
        audit.Add(AuditActions.UserUpdated, entityType: "Role", entityId: role.Code, details: new { permissions = requested });
        await db.SaveChangesAsync(ct);
        return Ok(new RoleWithPermissionsDto(
            role.Code,
            role.Name,
            role.IsSystem,
            role.Permissions.Select(p => p.Permission).Order(StringComparer.Ordinal).ToList()));
    }

    /// <summary>
    /// Şifrəni admin təyin edəndə istifadəçinin istədiyi ilə həmin an aktiv
    /// olanlar bərabər deyil. Özüm dəyişirəmsə, dəyişdirmək sualına ehtiyac yox
    /// — sakitcə təzəsini işlədə bilərəm. Başqası dəyişirsə, onun gələcək
    /// girişində dəyişmək tələbi ayağa qalxır.
    /// </summary>
    private void SetPasswordByAdmin(User user, string newPassword, bool isSelf)
    {
        // Shared by Update and ResetPassword; the caller saves and revokes sessions.
        user.PasswordHash = hasher.Hash(newPassword);
        // True only when someone else set the password.
        user.MustChangePassword = !isSelf;
        // Admin təyin edəndə gözləyən sıfırlama müraciəti bağlanır, uğursuz
        // giriş sayı sıfırlanır və kilid götürülür.
        user.PasswordResetRequestedAtUtc = null;
        // Counter and lockout are cleared so the new password works at once.
        user.FailedLoginCount = 0;
        user.LockoutEndUtc = null;
    }

    /// <summary>Expects Roles and Role loaded.</summary>
    private UserListItem ToListItem(User u, DateTimeOffset now) => new(
        u.Id, u.UserName, u.FullName, u.IsActive, lockout.IsLockedOut(u, now),
        u.Roles.Select(ur => new RoleDto(ur.Role.Code, ur.Role.Name)).ToList(),
        u.CreatedAtUtc, u.LastLoginAtUtc, u.IsPendingApproval, u.MustChangePassword,
        u.PasswordResetRequestedAtUtc, u.Email, u.EmailVerifiedAtUtc is not null, u.Phone);

    /// <summary>
    /// Tracked single-user load with roles, used by every action that returns ToListItem; a missing
    /// id gives null, which callers turn into 404.
    /// </summary>
    private Task<User?> LoadUserAsync(Guid id, CancellationToken ct) =>
        db.Users.Include(u => u.Roles).ThenInclude(ur => ur.Role).SingleOrDefaultAsync(u => u.Id == id, ct);

    private async Task<List<Role>?> LoadRolesAsync(IReadOnlyList<string> codes, CancellationToken ct)
    {
        // Duplicates are removed so the count check is fair. Example: ["admin", "admin"] gives one
        // code and one match, so it passes; ["admin", "x"] gives two codes and one match, so the
        // result is null; an empty list gives an empty role list, not null.
        var distinct = codes.Distinct().ToList();
        var roles = await db.Roles.Where(r => distinct.Contains(r.Code)).ToListAsync(ct);
        return roles.Count == distinct.Count ? roles : null;
    }

    /// <summary>
    /// 409 returned by Create both on the pre-check and after a lost race.
    /// </summary>
    private static ObjectResult UserNameTaken() =>
        ApiProblem.Create(StatusCodes.Status409Conflict, "Bu istifadəçi adı artıq mövcuddur", code: "username_taken");

    /// <summary>
    /// 400 returned whenever LoadRolesAsync yields null.
    /// </summary>
    private static ObjectResult UnknownRole() =>
        ApiProblem.Create(StatusCodes.Status400BadRequest, "Seçilmiş rollardan biri tapılmadı", code: "unknown_role");

    /// <summary>
    /// 409 returned by Approve and Reject for users that are not pending.
    /// </summary>
    private static ObjectResult NotPending() =>
        ApiProblem.Create(StatusCodes.Status409Conflict, "Bu müraciət artıq baxılıb", code: "not_pending");
}
