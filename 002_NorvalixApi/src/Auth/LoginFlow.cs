/*
 * Picks the next step after a user's credentials are accepted. A user with missing contact details
 * gets a profile token. An admin gets an OTP challenge, first to verify the email and then for an
 * untrusted device. Everyone else gets a session. IssueAsync records the success, writes an audit
 * entry, issues tokens and saves once.
 */
using Norvalix.Api.Auditing;
using Microsoft.AspNetCore.Mvc;
using Norvalix.Api.Contracts;
using Norvalix.Api.Data;
using Norvalix.Core.Security;
using Norvalix.Core.Entities;

namespace Norvalix.Api.Auth;

    public sealed class LoginFlow(NorvalixDbContext db, AuthSessionService sessions,
        OtpService otp, TrustedDeviceService devices, ProfileTokens profiles,
        LoginLockoutPolicy lockout, AuditLogger audit, TimeProvider time)
    {
        public async Task<IActionResult> ContinueAsync(HttpContext http, User user, string language,
            CancellationToken ct)
        {
            var isAdmin = ContactRules.IsAdmin(user);
            if (ContactRules.MissingContact(user, isAdmin))
            {
                // Saves tracked changes here because this early return never reaches the save in
                // IssueAsync.
                await db.SaveChangesAsync(ct);
                return new OkObjectResult(new ProfileRequiredResponse(
                    profiles.Create(user), isAdmin, user.FullName, user.UserName, user.Email, user.Phone));
            }

            // Only admins face OTP challenges, and an unverified email is handled before device
            // trust.
            if (isAdmin)
            {
                if (user.EmailVerifiedAtUtc is null)
                    return OtpResults.From(await otp.StartAsync(user, "verifyEmail", language, ct),
                        false);
                if (!await devices.IsTrustedAsync(http, user.Id, ct))
                    return OtpResults.From(await otp.StartAsync(user, "newDevice", language, ct),
                        false);
            }

            return new OkObjectResult(await IssueAsync(http, user, ct));
        }

        /// <summary>
        /// One SaveChangesAsync after these calls persists the refresh token that Issue adds,
        /// together with any other tracked changes.
        /// </summary>
        public async Task<LoginResponse> IssueAsync(HttpContext http, User user, CancellationToken ct)
        {
            lockout.RegisterSuccess(user, time.GetUtcNow());
            audit.Add(AuditActions.LoginSucceeded, user.Id, user.UserName);
            var response = sessions.Issue(http, user);
            await db.SaveChangesAsync(ct);
            return response;
        }
    }
