/*
 * Serves first-run setup endpoints that need no sign-in: a status check that reports whether any
 * user exists yet, and a one-time creation of the first administrator. Creation runs in a
 * transaction that takes a PostgreSQL transaction-level advisory lock, re-checks that no user
 * exists, validates contact data, attaches the "admin" role and saves the user. Only after the
 * commit does it start an email verification code for the new account.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Norvalix.Api.Auditing;
using Norvalix.Api.Auth;
using Norvalix.Api.Contracts;
using Norvalix.Api.Data;
using Norvalix.Api.Infrastructure;
using Norvalix.Api.Maintenance;
using Norvalix.Api.Options;
using Norvalix.Core.Entities;
using Norvalix.Core.Security;
using Microsoft.Extensions.Options;
using UserEntity = Norvalix.Core.Entities.User;

namespace Norvalix.Api.Controllers;

/// <summary>
/// İlk quraşdırma: baza boşdursa ilk administratoru yaradır.
/// </summary>
[ApiController]
[Route("api/setup")]
[AllowAnonymous]
public sealed class SetupController : ControllerBase
{
    private readonly NorvalixDbContext _db;
    private readonly PasswordHasher _hasher;
    private readonly OtpService _otp;
    private readonly AuditLogger _audit;
    private readonly TimeProvider _time;
    private readonly IOptions<NorvalixOptions> _options;
    private readonly BackupPaths _backupPaths;

    /// <summary>
    /// Key passed to pg_advisory_xact_lock in CreateAdmin; concurrent setup requests serialize only
    /// because they all lock this same value.
    /// </summary>
    private const long SetupLockKey = 7270001;

    public SetupController(
        NorvalixDbContext db,
        PasswordHasher hasher,
        OtpService otp,
        AuditLogger audit,
        TimeProvider time,
        IOptions<NorvalixOptions> options,
        BackupPaths backupPaths)
    {
        _db = db;
        _hasher = hasher;
        _otp = otp;
        _audit = audit;
        _time = time;
        _options = options;
        _backupPaths = backupPaths;
    }

    /// <summary>Sistemin ilk işə salınması hələ tamamlanmayıb ya yox.</summary>
    [HttpGet("status")]
    public async Task<SetupStatusResponse> Status(CancellationToken ct)
    {
        // Setup counts as required only while the user table is empty, the same test CreateAdmin
        // repeats under the lock.
        bool required = !await _db.Users.AnyAsync(ct);
        // Restore is reported available only while setup is still required; once any user exists
        // it is false whatever the backup state.
        return new SetupStatusResponse(
            required,
            _options.Value.Edition.ToString().ToLowerInvariant(),
            AppInfo.Version,
            DefaultLanguage(_options.Value.DefaultLanguage),
            required && _backupPaths.RestoreAvailable);
    }

    /// <summary>Config-də qeyd olunmayan və ya dəstəklənməyən dil üçün null qaytarır.</summary>
    internal static string? DefaultLanguage(string? configured)
    {
        // A null setting becomes an empty string, which matches no entry and yields null; " RU "
        // is trimmed and lowered to "ru" and returned.
        string candidate = configured?.Trim().ToLowerInvariant() ?? "";
        return Array.Exists(SupportedLanguages, l => l == candidate) ? candidate : null;
    }

    private static readonly string[] SupportedLanguages = ["az", "ru", "tr", "en", "uz"];

    [HttpPost("admin")]
    public async Task<IActionResult> CreateAdmin(CreateAdminRequest request, CancellationToken ct)
    {
        // Disposed in the finally block; on the 409 and validation early returns it was never
        // committed, so disposal rolls it back and the advisory lock is released with it.
        var tx = await _db.Database.BeginTransactionAsync(ct);
        UserEntity admin;
        try
        {
            // İki paralel sorğu iki administrator yaratmasın deyə kilid götürülür.
            await _db.Database.ExecuteSqlAsync(
                $"SELECT pg_advisory_xact_lock({SetupLockKey})", ct);
            // Checked after the lock is held, so a request that waited on it sees the first
            // request's committed admin and gets 409.
            if (await _db.Users.AnyAsync(ct))
                return ApiProblem.Create(
                    409, "Administrator artıq yaradılıb", "İlk quraşdırma artıq tamamlanıb. Mövcud hesabla daxil olun.",
                    "setup_already_done");

            var contactProblem = ContactRules.Validate(
                request.Email, request.Phone, true, true,
                out var email, out var phone);
            if (contactProblem != null) return ContactUpdater.Problem(contactProblem);

            // İcazələr rol ilə birlikdə yüklənir.
            var adminRole = await _db.Roles
                .Include(r => r.Permissions)
                .SingleAsync(r => r.Code == "admin", ct);

            admin = new UserEntity
            {
                UserName = request.UserName.Trim(),
                NormalizedUserName = UserEntity.NormalizeUserName(request.UserName),
                FullName = request.FullName.Trim(),
                PasswordHash = _hasher.Hash(request.Password),
                Email = email,
                NormalizedEmail = UserEntity.NormalizeEmail(email),
                Phone = phone,
                CreatedAtUtc = _time.GetUtcNow()
            };
            admin.Roles.Add(new UserRole { User = admin, Role = adminRole });
            _db.Users.Add(admin);

            _audit.Add(AuditActions.AdminCreated, admin.Id, userName: admin.UserName,
                entityType: nameof(UserEntity), entityId: admin.Id.ToString());
            // Saved before the commit so the user, its role link and the audit entry are written
            // in one transaction.
            await _db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
        }
        finally { await tx.DisposeAsync(); }

        // Runs after the commit and outside the transaction, so a failure here leaves the admin in
        // place; the email is not masked in the response.
        var result = await _otp.StartAsync(admin, "verifyEmail", Languages.Resolve(request.Language), ct);
        return OtpResults.From(result, hideEmail: false);
    }
}
