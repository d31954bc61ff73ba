using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.Text.Json;

namespace Norvalix.Api.Auth;

// A reset-issued token is single-purpose: it is sealed until the caller has this account
// set their own password. Blocking it here — instead of trusting the browser to come back
// and change the password — means a lost connection cannot leave a working password sitting
// behind the forced-change door.
public sealed class PasswordChangeRequiredMiddleware
{
    /// <summary>
    /// Clients match these codes literally.
    /// </summary>
    public const string PasswordChangeRequiredCode = "password_change_required";
    public const string ProfileIncompleteCode = "profile_incomplete";
    public const string BackupPasswordRequiredCode = "backup_password_required";

    // The routes a session still owing something may reach: signing in, setup and health.
    private static readonly PathString[] AllowedPrefixes =
    [
        "/api/auth",
        "/api/setup",
        "/api/health",
    ];

    private readonly RequestDelegate next;

    public PasswordChangeRequiredMiddleware(RequestDelegate next) => this.next = next;

    public async Task InvokeAsync(HttpContext context)
    {
        var path = context.Request.Path;
        // Health and setup probing are left alone (they carry no such claims anyway).
        if (path.StartsWithSegments("/api") && !AllowedPrefixes.Any(p => path.StartsWithSegments(p)))
        {
            // If a session owes several things, the checks run in this order: password first, then
            // profile, then backup password. Only the first one is reported.
            if (context.User.HasClaim(NorvalixClaims.MustChangePassword, "true"))
            {
                await WriteAsync(context, PasswordChangeRequiredCode, "Parolu dəyişmək lazımdır",
                    "Davam etmək üçün özünüzə yeni parol təyin edin.");
                return;
            }

            if (context.User.HasClaim(NorvalixClaims.ProfileRequired, "true"))
            {
                await WriteAsync(context, ProfileIncompleteCode, "Profili tamamlamaq lazımdır",
                    "Davam etmək üçün e-poçtunuzu və telefonunuzu daxil edin (administrator e-poçtu təsdiq kodu ilə təsdiqləməlidir).");
                return;
            }

            // The backup password is the only block with an opening of its own, so the session can
            // reach the route that clears it.
            if (context.User.HasClaim(NorvalixClaims.BackupPasswordRequired, "true") && !path.StartsWithSegments(BackupPasswordPath))
            {
                await WriteAsync(context, BackupPasswordRequiredCode, "Nüsxə parolunu təyin etmək lazımdır",
                    "Ehtiyat nüsxələr şifrələnsin deyə davam etməzdən əvvəl nüsxə parolunu təyin edin.");
                return;
            }
        }

        await next(context);
    }

    /// <summary>
    /// No further pipeline runs after this, so the 403 problem body is the full response.
    /// </summary>
    private static Task WriteAsync(HttpContext context, string code, string title, string detail)
    {
        var problem = new ProblemDetails { Status = StatusCodes.Status403Forbidden, Title = title, Detail = detail };
        problem.Extensions["code"] = code;
        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        return context.Response.WriteAsJsonAsync(problem, (JsonSerializerOptions?)null, "application/problem+json");
    }

    // The one route a session still owing a backup password may reach, so it can set one.
    private static readonly PathString BackupPasswordPath = "/api/backup/password";
}
