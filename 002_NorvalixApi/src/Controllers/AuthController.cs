/*
 * Serves the account endpoints under api/auth: password sign-in with lockout, one-time-code
 * verification and resend, self-registration awaiting approval, password reset by email code or by
 * recovery code, password and contact changes, and refresh-cookie rotation and logout. Login and
 * CompleteProfile hand an accepted user to flow.ContinueAsync, while VerifyOtp ends by trusting
 * the device and calling flow.IssueAsync. Each action loads or edits tracked entities on the
 * shared db context and adds audit entries, which are written only when a SaveChangesAsync runs.
 * Paths for unknown accounts mirror known ones through SimulateVerify, a shared error title,
 * random delays or masked outcomes, so responses reveal less about which accounts exist.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Norvalix.Api.Auth;
using Norvalix.Api.Auditing;
using Norvalix.Api.Contracts;
using Norvalix.Api.Data;
using Norvalix.Api.Infrastructure;
using Norvalix.Core.Entities;
using Norvalix.Core.Security;
using UserEntity = Norvalix.Core.Entities.User;

namespace Norvalix.Api.Controllers;

/// <summary>
/// Actions keep no state between requests, and every time value comes from the injected
/// TimeProvider rather than the system clock, so all expiry and lockout comparisons in this class
/// use one time source.
/// </summary>
[ApiController]
[Route("api/auth")]
public sealed class AuthController(NorvalixDbContext db, PasswordHasher hasher,
    LoginLockoutPolicy lockout, AuthSessionService sessions, LoginFlow flow, OtpService otp,
    TrustedDeviceService devices, ProfileTokens profiles, ContactUpdater contacts,
    AuditLogger audit, TimeProvider time)
    : ControllerBase
{
    /// <summary>Təsdiq gözləyən qeydiyyatların yuxarı həddi.</summary>
    public const int MaxPendingRegistrations = 50;

    /// <summary>Login-in bir cavabı ("istifadəçi adı yoxdur" ilə "parol səhvdir"i ayırd etmir).</summary>
    private const string InvalidCredentialsTitle = "İstifadəçi adı və ya parol yanlışdır";

    [HttpPost("login")]
    [AllowAnonymous]
    public async Task<IActionResult> Login(LoginRequest request, CancellationToken ct)
    {
        // The time is read once so that the lockout check, the failure registration and the
        // minutes-left arithmetic all compare against the same instant.
        var now = time.GetUtcNow();
        // Lookup is by normalized name, so the stored NormalizedUserName must come from the same
        // NormalizeUserName call that Register uses; SingleOrDefaultAsync throws if two rows ever
        // share a value.
        var normalized = UserEntity.NormalizeUserName(request.UserName);
        var user = await sessions.UsersWithRoles().SingleOrDefaultAsync(u => u.NormalizedUserName == normalized, ct);

        // Yoxdur vəziyyətində də eyni qədər hash gözləyirik — fərq yalnız cavabda olmasın.
        if (user is null)
        {
            hasher.SimulateVerify(request.Password);
            // The trimmed name as typed is recorded because there is no user id to log.
            audit.Add(AuditActions.LoginFailed, null, request.UserName.Trim(), details: new { reason = "unknown_user" });
            await db.SaveChangesAsync(ct);
            return ApiProblem.Create(401, InvalidCredentialsTitle, code: "invalid_credentials");
        }

        // Lockout is checked before the password, so during a lockout even the right password gets
        // 423 and no further failures are counted.
        if (lockout.IsLockedOut(user, now))
        {
            // A true result from IsLockedOut is relied on to mean that LockoutEndUtc is set, which
            // is what the null-forgiving operator assumes.
            return LockedOut(user.LockoutEndUtc!.Value, now);
        }

        if (!hasher.Verify(request.Password, user.PasswordHash))
        {
            // RegisterFailure updates the tracked user and reports whether this failure started a
            // lockout; that flag picks both the audit action and the response.
            var lockedNow = lockout.RegisterFailure(user, now);
            audit.Add(lockedNow ? AuditActions.LockedOut : AuditActions.LoginFailed, user.Id, user.UserName,
                details: new { reason = "wrong_password" });
            await db.SaveChangesAsync(ct);

            // Worked example: if MaxFailedAttempts were 5 and FailedLoginCount is now 3,
            // attemptsLeft is 2; once the limit is reached, the locked-out branch is taken instead
            // and reports the lockout end.
            return lockedNow
                ? LockedOut(user.LockoutEndUtc!.Value, now)
                : ApiProblem.Create(401, InvalidCredentialsTitle, code: "invalid_credentials",
                    extra: new Dictionary<string, object?> { ["attemptsLeft"] = lockout.MaxFailedAttempts - user.FailedLoginCount });
        }

        // Activity is checked only after the password matches, so the pending-approval and
        // disabled messages reach only someone who knows the password.
        if (!user.IsActive)
        {
            audit.Add(AuditActions.LoginFailed, user.Id, user.UserName,
                details: new { reason = user.IsPendingApproval ? "pending_approval" : "inactive" });
            await db.SaveChangesAsync(ct);
            // Gözləyən hesab ayrı cavabdır — "təsdiqləndikdən sonra daxil ola bilərsiniz"i demək olar.
            return user.IsPendingApproval
                ? ApiProblem.Create(403, "Hesab hələ təsdiqlənməyib",
                    "Administrator hesabınızı təsdiqlədikdən sonra daxil ola bilərsiniz.", code: "pending_approval")
                : AccountDisabled();
        }

        // Parol doğru və hesab aktivdir — sayacı sıfırla və rehash hələ də lazımdırsa et.
        user.FailedLoginCount = 0;
        user.LockoutEndUtc = null;
        // A hash the hasher flags for rehashing is replaced using the plaintext that was just
        // verified. No save follows in this method, so the counter reset and the new hash reach
        // the database only if the continuation saves the tracked user.
        if (hasher.NeedsRehash(user.PasswordHash))
        {
            user.PasswordHash = hasher.Hash(request.Password);
        }

        // The user's stored language wins over the one in the request, and ContinueAsync decides
        // the response for an accepted password.
        return await flow.ContinueAsync(HttpContext, user,
            Languages.Resolve(user.PreferredLanguage, request.Language), ct);
    }

    [HttpPost("otp/verify")]
    [AllowAnonymous]
    [EnableRateLimiting(RateLimitPolicies.Otp)]
    public async Task<IActionResult> VerifyOtp(OtpVerifyRequest request, CancellationToken ct)
    {
        // The challenge id comes straight from the client; every rejection below answers with
        // not-found or expired and never says which check failed.
        var challenge = await db.OtpChallenges.SingleOrDefaultAsync(c => c.Id == request.ChallengeId, ct);
        // Reset codes are refused here, so a code sent for password reset cannot be spent on a
        // sign-in, and a challenge with no user has nobody to sign in.
        if (challenge is null || challenge.Purpose == "passwordReset" || challenge.UserId is null)
        {
            // Başqa məqsədli challenge burada yoxlana bilməz.
            return OtpResults.NotFound();
        }

        var user = await sessions.UsersWithRoles().SingleOrDefaultAsync(u => u.Id == challenge.UserId, ct);

        // A missing or disabled user gets the same answer as a missing challenge.
        if (user is null || !user.IsActive)
        {
            return OtpResults.NotFound();
        }

        // Kod göndərildikdən sonra hesabın e-poçtu dəyişibsə, köhnə challenge-ın xeyri yoxdur.
        if (!string.Equals(user.Email, challenge.Email, StringComparison.Ordinal))
        {
            // Bitmiş işin üstündən bir daha çıxmasın — təkrar yoxlama da kod sınağıdır.
            challenge.UsedAtUtc ??= time.GetUtcNow();
            // ??= keeps an earlier used time intact, and the save makes the closed state durable
            // before the expired response.
            await db.SaveChangesAsync(ct);
            return OtpResults.Expired();
        }

        // Check decides the outcome from the challenge and the submitted code; any status other
        // than Ok is audited by name and returned through OtpResults.Problem.
        var check = otp.Check(challenge, request.Code);
        if (check.Status != OtpCheckStatus.Ok)
        {
            audit.Add(AuditActions.OtpFailed, user.Id, user.UserName, nameof(OtpChallenge), challenge.Id.ToString(),
                new { challenge.Purpose, status = check.Status.ToString() });
            // The save stores the failure audit together with any change Check made to the tracked
            // challenge.
            await db.SaveChangesAsync(ct);
            return OtpResults.Problem(check);
        }

        audit.Add(AuditActions.OtpVerified, user.Id, user.UserName, nameof(OtpChallenge), challenge.Id.ToString(),
            new { challenge.Purpose });

        // Stays null except on an administrator's first email verification, so the response field
        // is normally empty.
        string? recoveryCode = null;

        // Only verifyEmail challenges mark the address verified; other purposes go straight on to
        // device trust and session issue.
        if (challenge.Purpose == "verifyEmail")
        {
            user.EmailVerifiedAtUtc = time.GetUtcNow();
            audit.Add(AuditActions.EmailVerified, user.Id, user.UserName, nameof(UserEntity), user.Id.ToString(),
                new { email = ContactRules.MaskEmail(user.Email) });

            // Admin üçün bərpa kodu — ilk e-poçt təsdiqində verilir.
            if (ContactRules.IsAdmin(user) && user.RecoveryCodeHash is null)
            {
                // The plaintext code leaves the server only in this response. The database keeps a
                // hash of the normalized form, so Recover must normalize a submitted code the same
                // way before verifying it.
                recoveryCode = RecoveryCode.Generate();
                user.RecoveryCodeHash = hasher.Hash(RecoveryCode.Normalize(recoveryCode));
                audit.Add(AuditActions.RecoveryCodeGenerated, user.Id, user.UserName, nameof(UserEntity), user.Id.ToString());
            }
        }

        // Eyni sualı növbəti dəfə soruşmayacağıq — bundan sonra bu cihaz tanınır.
        await devices.TrustAsync(HttpContext, user, ct);
        // IssueAsync builds the login response; the with-expression returns a copy of it with the
        // recovery code attached.
        var login = await flow.IssueAsync(HttpContext, user, ct);
        return Ok(login with { RecoveryCode = recoveryCode });
    }

    [HttpPost("otp/resend")]
    [AllowAnonymous]
    [EnableRateLimiting(RateLimitPolicies.Otp)]
    public async Task<IActionResult> ResendOtp(OtpResendRequest request, CancellationToken ct)
    {
        var challenge = await db.OtpChallenges.SingleOrDefaultAsync(c => c.Id == request.ChallengeId, ct);
        // Artıq istifadə edilib/vaxtı bitib.
        if (challenge is null || !otp.IsOpen(challenge))
        {
            // A nonexistent challenge and a closed one get different answers.
            return challenge is null ? OtpResults.NotFound() : OtpResults.Expired();
        }

        // İstifadəçi yoxdursa, deaktivdirsə və ya e-poçtu dəyişibsə — ona kod göndərməyək.
        // (Password reset-də UserId null ola bilər.)
        var user = challenge.UserId is null ? null
            : await db.Users.SingleOrDefaultAsync(x => x.Id == challenge.UserId, ct);
        // The user check applies only to challenges that belong to a user; a reset challenge
        // without one skips it and goes on with user null.
        if (challenge.UserId is not null
            && (user is null || !user.IsActive || !string.Equals(user.Email, challenge.Email, StringComparison.Ordinal)))
        {
            return OtpResults.Expired();
        }

        // Dil: istifadəçinin seçimi → sorğunun dili → challenge-ın dili.
        var language = Languages.Resolve(user?.PreferredLanguage, request.Language, challenge.Language);

        // For reset challenges the outcome goes through PasswordResetResult, so errors that would
        // reveal the state of an account or address are masked.
        var started = await otp.ResendAsync(challenge, user, language, ct);
        return challenge.Purpose == "passwordReset"
            ? PasswordResetResult(started)
            : OtpResults.From(started);
    }

    [HttpPost("otp/change-email")]
    [AllowAnonymous]
    [EnableRateLimiting(RateLimitPolicies.Otp)]
    public async Task<IActionResult> ChangeOtpEmail(OtpChangeEmailRequest request, CancellationToken ct)
    {
        var challenge = await db.OtpChallenges.SingleOrDefaultAsync(c => c.Id == request.ChallengeId, ct);
        // Challenges with no user, such as anonymous reset ones, cannot have their address
        // changed.
        if (challenge is null || challenge.UserId is null) return OtpResults.NotFound();
        if (!otp.IsOpen(challenge)) return OtpResults.Expired();

        var user = await sessions.UsersWithRoles().SingleOrDefaultAsync(u => u.Id == challenge.UserId, ct);

        // The challenge must still target the user's current address; a mismatch means the code
        // was superseded by a later change.
        if (user is null || !user.IsActive || !string.Equals(user.Email, challenge.Email, StringComparison.Ordinal))
        {
            return OtpResults.Expired();
        }

        // Yalnız təsdiqlənməmiş ünvan dəyişilir. Təsdiqlənmiş ünvan bu endpoint-lə heç cür dəyişmir.
        if (challenge.Purpose != "verifyEmail" || user.EmailVerifiedAtUtc is not null)
        {
            return ApiProblem.Create(409, "E-poçtu burada dəyişmək olmaz",
                "Ünvanı yalnız e-poçtun təsdiqi zamanı dəyişmək olar.", code: OtpErrors.EmailChangeNotAllowed);
        }

        // A blank address is refused before ApplyAsync, so this endpoint can never clear the
        // email.
        if (string.IsNullOrWhiteSpace(request.Email)) return ContactUpdater.Problem(ContactRules.EmailRequired);

        // The user's existing phone is passed back unchanged, so only the email is replaced; a
        // non-null result is a ready response that rejects the new contact data.
        var rejected = await contacts.ApplyAsync(user, request.Email, user.Phone, ContactRules.IsAdmin(user), true, ct);
        if (rejected is not null) return rejected;

        // Challenge yeni ünvana keçir.
        challenge.Email = user.Email;
        // The address is masked, so the audit log never holds it in full.
        audit.Add(AuditActions.ContactUpdated, user.Id, user.UserName, nameof(UserEntity), user.Id.ToString(),
            new { email = ContactRules.MaskEmail(user.Email), via = "verification" });

        try
        {
            // The new code goes to the challenge's updated address, with the language taken from
            // the user's choice, then the request, then the challenge.
            var started = await otp.ResendAsync(challenge, user, Languages.Resolve(user.PreferredLanguage, request.Language, challenge.Language), ct, true);
            return OtpResults.From(started);
        }
        catch (DbUpdateException)
        {
            // A database update failure during the resend is answered as the address already being
            // taken by another account.
            return ContactUpdater.Problem(ContactRules.EmailTaken);
        }
    }

    [HttpPost("complete-profile")]
    [AllowAnonymous]
    [EnableRateLimiting(RateLimitPolicies.Otp)]
    public async Task<IActionResult> CompleteProfile(CompleteProfileRequest request, CancellationToken ct)
    {
        // TryReadUserId only extracts an id; the token is trusted only after profiles.Verify
        // checks it against the loaded user below.
        var user = ProfileTokens.TryReadUserId(request.ProfileToken, out var userId)
            ? await sessions.UsersWithRoles().SingleOrDefaultAsync(u => u.Id == userId, ct)
            : null;

        // Admin status is computed once because both MissingContact and ApplyAsync need it.
        var admin = user is not null && ContactRules.IsAdmin(user);
        // Token etibarsızdırsa və ya əlaqə məlumatı artıq tamdırsa — səhifənin müddəti bitib.
        if (user is null || !user.IsActive || !profiles.Verify(request.ProfileToken, user)
            || !ContactRules.MissingContact(user, admin))
        {
            return ApiProblem.Create(401, "Səhifənin müddəti bitib", "Yenidən daxil olun.", code: "profile_token_invalid");
        }

        // The supplied email and phone replace the user's contact data; a rejection returns before
        // any audit entry or sign-in.
        var rejected = await contacts.ApplyAsync(user, request.Email, request.Phone, admin, true, ct);
        if (rejected is not null) return rejected;

        audit.Add(AuditActions.ContactUpdated, user.Id, user.UserName, nameof(UserEntity), user.Id.ToString(), new { via = "login" });

        try
        {
            // A duplicate email surfaces from the continuation as a DbUpdateException and is
            // turned into the email-taken response.
            return await flow.ContinueAsync(HttpContext, user,
                Languages.Resolve(user.PreferredLanguage, request.Language), ct);
        }
        catch (DbUpdateException)
        {
            return ContactUpdater.Problem(ContactRules.EmailTaken);
        }
    }

    [HttpPost("register")]
    [AllowAnonymous]
    [EnableRateLimiting(RateLimitPolicies.PublicAccount)]
    public async Task<IActionResult> Register(RegisterRequest request, CancellationToken ct)
    {
        // İlk quraşdırmadan əvvəl qeydiyyat yoxdur.
        if (!await db.Users.AnyAsync(ct))
        {
            return ApiProblem.Create(409, "Proqram hələ quraşdırılmayıb",
                "Əvvəlcə ilk quraşdırmada administrator hesabı yaradılmalıdır.", code: "setup_required");
        }

        // Worked example: with 49 pending accounts one more registration is accepted, bringing the
        // count to 50; every later attempt gets 429 until the pending count drops below 50.
        if (await db.Users.CountAsync(u => u.IsPendingApproval, ct) >= MaxPendingRegistrations)
        {
            return ApiProblem.Create(429, "Təsdiq gözləyən müraciətlər çoxdur",
                "Administratora müraciət edin.", code: "too_many_pending");
        }

        var normalized = UserEntity.NormalizeUserName(request.UserName);
        // This early check gives a clear 409, but two concurrent registrations of one name can
        // both pass it, which is why the save below maps a DbUpdateException to the same answer.
        if (await db.Users.AnyAsync(u => u.NormalizedUserName == normalized, ct)) return UserNameTaken();

        // The account starts inactive and pending, so Login answers pending_approval even after
        // the password matches.
        var user = new UserEntity
        {
            UserName = request.UserName.Trim(),
            NormalizedUserName = normalized,
            FullName = request.FullName.Trim(),
            PasswordHash = hasher.Hash(request.Password),
            CreatedAtUtc = time.GetUtcNow(),
            IsActive = false,
            IsPendingApproval = true,
        };

        // ApplyAsync runs with admin set to false, so the non-admin contact rules apply; a
        // rejection returns before the user is added to the context.
        var rejected = await contacts.ApplyAsync(user, request.Email, request.Phone, false, true, ct);
        if (rejected is not null) return rejected;

        // Rol yoxdur — rolları administrator özü verir.
        db.Users.Add(user);
        audit.Add(AuditActions.Registered, user.Id, user.UserName, nameof(UserEntity), user.Id.ToString());
        try
        {
            await db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException)
        {
            return UserNameTaken();
        }
        // 201 with a pending status and no token: the registrant cannot sign in until the account
        // is activated.
        return StatusCode(StatusCodes.Status201Created, new RegisterResponse("pending"));
    }

    [HttpPost("forgot-password")]
    [AllowAnonymous]
    [EnableRateLimiting(RateLimitPolicies.PublicAccount)]
    public async Task<IActionResult> ForgotPassword(ForgotPasswordRequest request, CancellationToken ct)
    {
        var normalized = UserEntity.NormalizeUserName(request.UserName);
        var user = await db.Users.SingleOrDefaultAsync(u => u.NormalizedUserName == normalized, ct);

        // Hər halda eyni cavab — istifadəçi adının olub-olmadığını (və ya hesabın aktiv olub-olmadığını)
        // bu endpoint-dən çıxartmaq olmasın. Yalnız daxili izlə "gözləyən sorğular" görünür.
        if (user is not null && user.IsActive)
        {
            // ??= keeps the earliest request time, so repeated requests never move it forward.
            user.PasswordResetRequestedAtUtc ??= time.GetUtcNow();
            audit.Add(AuditActions.PasswordResetRequested, user.Id, user.UserName, nameof(UserEntity), user.Id.ToString());
            await db.SaveChangesAsync(ct);
        }

        return Accepted();
    }

    [HttpPost("forgot-password/email")]
    [AllowAnonymous]
    [EnableRateLimiting(RateLimitPolicies.PublicAccount)]
    public async Task<IActionResult> ForgotPasswordByEmail(ForgotPasswordEmailRequest request, CancellationToken ct)
    {
        // Trimmed input containing '@' is looked up as an email and anything else as a user name;
        // for example 'x@y' goes to NormalizedEmail and 'x' to NormalizedUserName.
        var key = request.UserNameOrEmail.Trim();
        UserEntity? user;

        if (key.Contains('@'))
        {
            var email = UserEntity.NormalizeEmail(key);
            user = await db.Users.SingleOrDefaultAsync(u => u.NormalizedEmail == email, ct);
        }
        else
        {
            var normalized = UserEntity.NormalizeUserName(key);
            user = await db.Users.SingleOrDefaultAsync(u => u.NormalizedUserName == normalized, ct);
        }

        // Yalnız aktiv hesabın təsdiqlənmiş ünvanı uyğundur.
        var eligible = user is not null && user.IsActive
            && user.Email is not null && user.EmailVerifiedAtUtc is not null;

        // The account id and name are recorded only when eligible, with matched true or false, so
        // unmatched requests leave no account in the log.
        audit.Add(AuditActions.PasswordResetEmailRequested, eligible ? user!.Id : null,
            eligible ? user!.UserName : null, details: new { matched = eligible });

        // Cavab vaxtı hesabın tapılıb-tapılmadığını göstərməsin.
        if (!eligible)
        {
            // Random.Shared.Next(150, 400) gives 150 to 399 milliseconds, and only the ineligible
            // path waits.
            await Task.Delay(Random.Shared.Next(150, 400), ct);
        }

        // StartAsync is always called, with a null user when the account is ineligible, so both
        // paths produce an outcome of the same shape; PasswordResetResult then hides send errors.
        return PasswordResetResult(await otp.StartAsync(
            eligible ? user : null, "passwordReset",
            Languages.Resolve(eligible ? user!.PreferredLanguage : null, request.Language), ct));
    }

    [HttpPost("forgot-password/reset")]
    [AllowAnonymous]
    [EnableRateLimiting(RateLimitPolicies.Otp)]
    public async Task<IActionResult> ResetPasswordByEmail(ForgotPasswordResetRequest request, CancellationToken ct)
    {
        var challenge = await db.OtpChallenges.SingleOrDefaultAsync(c => c.Id == request.ChallengeId, ct);
        // Only passwordReset challenges are accepted here, the reverse of VerifyOtp, which refuses
        // them.
        if (challenge is null || challenge.Purpose != "passwordReset")
        {
            return OtpResults.NotFound();
        }

        // Reset challenges may exist without a user; those go on with user null.
        var user = challenge.UserId is null
            ? null : await db.Users.SingleOrDefaultAsync(u => u.Id == challenge.UserId, ct);

        if (challenge.UserId is not null
            && (user is null || !user.IsActive || !string.Equals(user.Email, challenge.Email, StringComparison.Ordinal)))
        {
            // A challenge whose account has since changed is marked used so it cannot be retried.
            challenge.UsedAtUtc ??= time.GetUtcNow();
            await db.SaveChangesAsync(ct);
            return OtpResults.Expired();
        }

        var check = otp.Check(challenge, request.Code);
        // A challenge with no user never resets a password: even a code that Check accepts falls
        // into this failure branch and is audited with null ids.
        if (check.Status != OtpCheckStatus.Ok || user is null)
        {
            audit.Add(AuditActions.OtpFailed, user?.Id, user?.UserName, nameof(OtpChallenge), challenge.Id.ToString(),
                new { challenge.Purpose, status = check.Status.ToString() });
            await db.SaveChangesAsync(ct);
            return OtpResults.Problem(check);
        }

        // Clearing the failure counter and lockout lets the user sign in at once with the new
        // password, even if the account was locked.
        user.PasswordHash = hasher.Hash(request.NewPassword);
        user.MustChangePassword = false;
        user.PasswordResetRequestedAtUtc = null;
        user.FailedLoginCount = 0;
        user.LockoutEndUtc = null;
        audit.Add(AuditActions.PasswordResetByEmail, user.Id, user.UserName, nameof(UserEntity), user.Id.ToString());
        // The new hash is saved before sessions and trusted devices are revoked.
        await db.SaveChangesAsync(ct);

        await sessions.RevokeAllAsync(user.Id, ct);
        await devices.RevokeAllAsync(user.Id, ct);
        return NoContent();
    }

    [HttpPost("recover")]
    [AllowAnonymous]
    [EnableRateLimiting(RateLimitPolicies.PublicAccount)]
    public async Task<IActionResult> Recover(RecoverPasswordRequest request, CancellationToken ct)
    {
        var normalized = UserEntity.NormalizeUserName(request.UserName);
        var user = await db.Users.SingleOrDefaultAsync(u => u.NormalizedUserName == normalized, ct);
        // The code is normalized before any check, so the form hashed when the code was generated
        // is the form verified here.
        var code = RecoveryCode.Normalize(request.RecoveryCode);

        if (user is null || !user.IsActive || user.RecoveryCodeHash is null)
        {
            // "İstifadəçi yoxdur" ilə "kod səhvdir"i fərqləndirmə — adların yoxlanmasından qaçırıq.
            hasher.SimulateVerify(code);
            // The audit reason tells unknown, inactive and codeless accounts apart internally,
            // while the response stays identical for all of them.
            audit.Add(AuditActions.RecoveryFailed, user?.Id, request.UserName.Trim(), details: new
            {
                reason = user is null ? "unknown_user" : !user.IsActive ? "inactive" : "no_code",
            });
            await db.SaveChangesAsync(ct);
            return InvalidRecoveryCode();
        }

        // A malformed code is refused without running the hash verification.
        if (!RecoveryCode.IsWellFormed(code) || !hasher.Verify(code, user.RecoveryCodeHash))
        {
            audit.Add(AuditActions.RecoveryFailed, user.Id, user.UserName, details: new { reason = "wrong_code" });
            await db.SaveChangesAsync(ct);
            return InvalidRecoveryCode();
        }

        // The replacement code is generated before the save, so its hash replaces the used one in
        // the same write.
        var newCode = RecoveryCode.Generate();
        user.PasswordHash = hasher.Hash(request.NewPassword);
        // Köhnə kod təzəsi ilə dərhal əlçatmaz edilir — hər kod yalnız bir dəfə işlənir.
        user.RecoveryCodeHash = hasher.Hash(RecoveryCode.Normalize(newCode));
        user.MustChangePassword = false;
        user.PasswordResetRequestedAtUtc = null;
        user.FailedLoginCount = 0;
        user.LockoutEndUtc = null;
        audit.Add(AuditActions.PasswordRecovered, user.Id, user.UserName, nameof(UserEntity), user.Id.ToString());
        await db.SaveChangesAsync(ct);

        // Köhnə parolla açılmış hər sessiya etibarsız sayılır.
        await sessions.RevokeAllAsync(user.Id, ct);
        await devices.RevokeAllAsync(user.Id, ct);

        // The response carries the replacement code, the only time its plaintext is shown.
        return Ok(new RecoveryCodeResponse(newCode));
    }

    [HttpPost("change-password")]
    [Authorize]
    public async Task<IActionResult> ChangePassword(ChangePasswordRequest request, CancellationToken ct)
    {
        // GetUserId reads the id from the authenticated principal; a null id or an inactive user
        // is answered as an expired session.
        var userId = User.GetUserId();
        var user = userId is null ? null : await sessions.UsersWithRoles().SingleOrDefaultAsync(u => u.Id == userId, ct);

        if (user is null || !user.IsActive) return SessionExpired();

        // A wrong current password is audited and saved before the 400 response.
        if (!hasher.Verify(request.CurrentPassword, user.PasswordHash))
        {
            audit.Add(AuditActions.PasswordChangeFailed, user.Id, user.UserName);
            await db.SaveChangesAsync(ct);
            return WrongPassword();
        }

        // Verifying the new password against the stored hash detects reuse of the current password
        // without keeping any plaintext.
        if (hasher.Verify(request.NewPassword, user.PasswordHash))
        {
            return ApiProblem.Create(400, "Yeni parol hazırkı paroldan fərqli olmalıdır", code: "same_password");
        }

        user.PasswordHash = hasher.Hash(request.NewPassword);
        user.MustChangePassword = false;
        user.PasswordResetRequestedAtUtc = null;
        audit.Add(AuditActions.PasswordChanged, user.Id, user.UserName, nameof(UserEntity), user.Id.ToString());
        // The new password is saved before the revocation runs, so a failed save keeps the sessions.
        await db.SaveChangesAsync(ct);

        // Köhnə parolla açılmış hər sessiya və cihaz etibarı ləğv edilir — cari sessiya yenidən yaradılır.
        await sessions.RevokeAllAsync(user.Id, ct);
        await devices.RevokeAllAsync(user.Id, ct);
        // Issue creates the replacement session for this request, and the second save writes
        // whatever changes it made to tracked entities.
        var response = sessions.Issue(HttpContext, user);
        await db.SaveChangesAsync(ct);
        return Ok(response);
    }

    [HttpPost("me/recovery-code")]
    [Authorize]
    public async Task<IActionResult> RegenerateRecoveryCode(RegenerateRecoveryCodeRequest request, CancellationToken ct)
    {
        var userId = User.GetUserId();
        var user = userId is null ? null : await db.Users.SingleOrDefaultAsync(u => u.Id == userId, ct);
        if (user is null || !user.IsActive) return SessionExpired();

        // Hazırkı parol tələb olunur: oğurlanmış sessiya ilə ömürlük açar çıxarmaq olmasın.
        if (!hasher.Verify(request.CurrentPassword, user.PasswordHash)) return WrongPassword();

        // The stored hash is replaced, so any earlier code stops matching in Recover.
        var code = RecoveryCode.Generate();
        user.RecoveryCodeHash = hasher.Hash(RecoveryCode.Normalize(code));
        audit.Add(AuditActions.RecoveryCodeGenerated, user.Id, user.UserName, nameof(UserEntity), user.Id.ToString());
        await db.SaveChangesAsync(ct);
        return Ok(new RecoveryCodeResponse(code));
    }

    [HttpPut("me/language")]
    [Authorize]
    public async Task<IActionResult> SetLanguage(SetLanguageRequest request, CancellationToken ct)
    {
        // Input is trimmed and lower-cased before the check, so ' AZ ' becomes 'az'.
        var language = request.Language.Trim().ToLowerInvariant();
        if (!Languages.Supported.Contains(language))
        {
            return ApiProblem.Create(400, "Bu dil dəstəklənmir", code: "unsupported_language");
        }

        // Aktiv istifadəçi tapılmasa sessiya bitmiş sayılır.
        var userId = User.GetUserId();
        // ExecuteUpdateAsync updates in the database without loading the user and returns the
        // affected row count; 0 means no active user has this id, which also covers a null userId.
        return await db.Users.Where(u => u.Id == userId && u.IsActive)
            .ExecuteUpdateAsync(s => s.SetProperty(u => u.PreferredLanguage, language), ct) == 0
            ? SessionExpired()
            : NoContent();
    }

    [HttpPut("me/contact")]
    [Authorize]
    public async Task<IActionResult> UpdateContact(UpdateContactRequest request, CancellationToken ct)
    {
        var userId = User.GetUserId();
        var user = userId is null ? null : await sessions.UsersWithRoles().SingleOrDefaultAsync(u => u.Id == userId, ct);
        if (user is null || !user.IsActive) return SessionExpired();

        // The before-values let the audit fire only when email or phone actually changed; the
        // email is compared in its normalized form.
        var emailBefore = user.NormalizedEmail;
        var phoneBefore = user.Phone;

        var rejected = await contacts.ApplyAsync(user, request.Email, request.Phone, ContactRules.IsAdmin(user), true, ct);
        if (rejected is not null) return rejected;
        if (emailBefore != user.NormalizedEmail || phoneBefore != user.Phone)
        {
            audit.Add(AuditActions.ContactUpdated, user.Id, user.UserName, nameof(UserEntity), user.Id.ToString(),
                new { emailChanged = emailBefore != user.NormalizedEmail, phoneChanged = phoneBefore != user.Phone });
        }

        try
        {
            // This path saves here itself, and a DbUpdateException is answered as the email being
            // taken.
            await db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException)
        {
            return ContactUpdater.Problem(ContactRules.EmailTaken);
        }

        // Describe builds the profile view from the same tracked user, so it already shows the new
        // contact data.
        return Ok(sessions.Describe(user));
    }

    [HttpPost("me/verify-email")]
    [Authorize]
    [EnableRateLimiting(RateLimitPolicies.Otp)]
    public async Task<IActionResult> StartEmailVerification(StartEmailVerificationRequest? request, CancellationToken ct)
    {
        var userId = User.GetUserId();
        var user = userId is null ? null : await db.Users.SingleOrDefaultAsync(u => u.Id == userId, ct);
        if (user is null || !user.IsActive) return SessionExpired();

        // A missing address gets the email-required contact problem, and an address that is
        // already verified gets 409.
        if (user.Email is null) return ContactUpdater.Problem(ContactRules.EmailRequired);
        if (user.EmailVerifiedAtUtc is not null)
        {
            return ApiProblem.Create(409, "E-poçt artıq təsdiqlənib", code: "email_already_verified");
        }

        // The request body may be absent, so its language is read through request?.Language.
        return OtpResults.From(await otp.StartAsync(user, "verifyEmail",
            Languages.Resolve(user.PreferredLanguage, request?.Language), ct));
    }

    [HttpPost("refresh")]
    [AllowAnonymous]
    public async Task<IActionResult> Refresh(CancellationToken ct)
    {
        // Refresh relies only on the refresh cookie, not an access token, which is why the action
        // allows anonymous calls.
        var raw = RefreshCookie.Read(HttpContext);
        if (raw is null) return SessionExpired();

        var now = time.GetUtcNow();
        // Tokens are looked up by hash, so the raw cookie value is never compared with stored
        // data.
        var hash = TokenService.HashRefreshToken(raw);
        var stored = await db.RefreshTokens.SingleOrDefaultAsync(t => t.TokenHash == hash, ct);
        // An unknown or expired token clears the cookie so the client stops sending it.
        if (stored is null || now >= stored.ExpiresAtUtc)
        {
            RefreshCookie.Delete(HttpContext);
            return SessionExpired();
        }

        // Worked example: a token revoked 10 seconds ago is inside the 30-second grace and is
        // rotated again; one revoked 45 seconds ago triggers revoking every session of that user.
        if (stored.RevokedAtUtc is { } revokedAt && now - revokedAt > RefreshReuseGrace)
        {
            // Artıq dəyişilmiş cookie yenə göstərilirsə — başqası oğurlayıb, hamısını ləğv et.
            await sessions.RevokeAllAsync(stored.UserId, ct);
            audit.Add(AuditActions.RefreshTokenReused, stored.UserId);
            // The save records the reuse audit after RevokeAllAsync has run.
            await db.SaveChangesAsync(ct);
            RefreshCookie.Delete(HttpContext);
            return SessionExpired();
        }

        var user = await sessions.UsersWithRoles().SingleOrDefaultAsync(u => u.Id == stored.UserId, ct);
        if (user is null || !user.IsActive)
        {
            RefreshCookie.Delete(HttpContext);
            return SessionExpired();
        }

        // ??= keeps the first revocation time, so repeated refreshes with one token inside the
        // grace window never extend that window.
        stored.RevokedAtUtc ??= now;
        // The save after Issue writes the old token's revocation time.
        var response = sessions.Issue(HttpContext, user);
        await db.SaveChangesAsync(ct);
        return Ok(response);
    }

    [HttpPost("logout")]
    [AllowAnonymous]
    public async Task<IActionResult> Logout(CancellationToken ct)
    {
        var raw = RefreshCookie.Read(HttpContext);
        if (raw is not null)
        {
            var hash = TokenService.HashRefreshToken(raw);
            var stored = await db.RefreshTokens.SingleOrDefaultAsync(t => t.TokenHash == hash, ct);
            if (stored is not null)
            {
                // Logout marks only this session's token revoked; other devices stay signed in.
                // The token also expires now, so Refresh's rotation grace cannot bring it back.
                // The cookie is deleted even if the token is unknown.
                var now = time.GetUtcNow();
                stored.RevokedAtUtc ??= now;
                stored.ExpiresAtUtc = now;
                audit.Add(AuditActions.Logout, stored.UserId);
                await db.SaveChangesAsync(ct);
            }
        }

        RefreshCookie.Delete(HttpContext);
        return NoContent();
    }

    [HttpGet("me")]
    [Authorize]
    public async Task<IActionResult> Me(CancellationToken ct)
    {
        var userId = User.GetUserId();
        // AsNoTracking fits because this action only reads the user.
        var user = userId is null ? null
            : await sessions.UsersWithRoles().AsNoTracking().SingleOrDefaultAsync(u => u.Id == userId, ct);
        if (user is null || !user.IsActive) return SessionExpired();
        return Ok(sessions.Describe(user));
    }

    /// <summary>Parol bərpası cavabı: ünvanın etibarsızlığı və göndərmə limiti barədə xəta gizlədilir.</summary>
    private static IActionResult PasswordResetResult(OtpOutcome outcome)
    {
        // Example: a rate-limited send reads like a normal start, with ResendAfterSeconds set to
        // the service's resend interval, so the client sees the usual wait either way.
        if (outcome.Error?.Code is ContactRules.EmailInvalid or OtpErrors.SendLimited)
        {
            // Cavab hesabın və ünvanın vəziyyəti barədə məlumat ötürməsin.
            outcome = outcome with { Error = null, ResendAfterSeconds = (int)OtpService.ResendInterval.TotalSeconds };
        }
        // Other errors pass through unchanged; the true flag is passed to OtpResults.From for this
        // reset flow.
        return OtpResults.From(outcome, true);
    }

    private ObjectResult LockedOut(DateTimeOffset lockoutEnd, DateTimeOffset now)
    {
        // Worked example: 4 minutes 10 seconds left gives TotalMinutes of about 4.17, rounded up
        // to 5; 20 seconds left gives 1; Math.Max keeps the reported minutes at 1 or more even
        // when the lockout has just ended.
        var minutes = Math.Max(1, (int)Math.Ceiling((lockoutEnd - now).TotalMinutes));
        return ApiProblem.Create(423, "Hesab müvəqqəti bloklanıb",
            $"Çox sayda səhv parol daxil edildi. {minutes} dəqiqədən sonra yenidən cəhd edin.",
            code: "locked_out",
            extra: new Dictionary<string, object?>
            {
                ["lockoutEndUtc"] = lockoutEnd,
                ["minutesLeft"] = minutes,
            });
    }

    /// <summary>
    /// The 403 that Login uses for inactive accounts that are not pending approval.
    /// </summary>
    private static ObjectResult AccountDisabled() =>
        ApiProblem.Create(403, "Hesab deaktiv edilib", "Administratora müraciət edin.", code: "account_disabled");

    /// <summary>
    /// The one 401 shared by every missing, inactive or unreadable session, including Refresh
    /// failures.
    /// </summary>
    private static ObjectResult SessionExpired() =>
        ApiProblem.Create(401, "Sessiyanın müddəti bitib", "Yenidən daxil olun.", code: "session_expired");

    /// <summary>
    /// The 409 that Register returns both from its pre-check and from a failed save.
    /// </summary>
    private static ObjectResult UserNameTaken() =>
        ApiProblem.Create(409, "Bu istifadəçi adı artıq mövcuddur", code: "username_taken");

    /// <summary>
    /// A 400 for a wrong current password, distinct from the 401 used for expired sessions.
    /// </summary>
    private static ObjectResult WrongPassword() =>
        ApiProblem.Create(400, "Hazırkı parol yanlışdır", code: "wrong_password");

    /// <summary>
    /// One 400 body for an unknown user, an inactive account, a missing code and a wrong code
    /// alike.
    /// </summary>
    private static ObjectResult InvalidRecoveryCode() =>
        ApiProblem.Create(400, "İstifadəçi adı və ya bərpa kodu yanlışdır", code: "invalid_recovery_code");

    /// <summary>Eyni token-i iki paralel sorğu göndərə bilər —
    /// ikincisi onu artıq ləğv edilmiş görəcək; bir az gecikməyə icazə olmasa bütün sessiyalar düşərdi.</summary>
    private static readonly TimeSpan RefreshReuseGrace = TimeSpan.FromSeconds(30);
}
