/*
 * Set, Read and Delete share the cookie name and the /api/auth path, so Delete clears exactly the
 * cookie that Set wrote.
 */
using Microsoft.AspNetCore.Http;

namespace Norvalix.Api.Auth;

// The refresh token as an HTTP-only cookie scoped to the auth routes.
public static class RefreshCookie
{
    public const string Name = "norvalix_refresh";
    private const string CookiePath = "/api/auth";

    /// <summary>
    /// Secure follows the incoming request, so over plain HTTP the cookie is written without the
    /// Secure flag.
    /// </summary>
    public static void Set(HttpContext context, string token, DateTimeOffset expiresAtUtc)
    {
        context.Response.Cookies.Append(Name, token, new CookieOptions
        {
            HttpOnly = true,
            SameSite = SameSiteMode.Strict,
            Secure = context.Request.IsHttps,
            Path = CookiePath,
            Expires = expiresAtUtc,
            IsEssential = true,
        });
    }

    /// <summary>
    /// An empty cookie value is treated the same as a missing one and gives null.
    /// </summary>
    public static string? Read(HttpContext context) =>
        context.Request.Cookies.TryGetValue(Name, out var value) && !string.IsNullOrEmpty(value)
            ? value
            : null;

    public static void Delete(HttpContext context)
    {
        context.Response.Cookies.Delete(Name, new CookieOptions
        {
            Path = CookiePath,
            SameSite = SameSiteMode.Strict,
        });
    }
}
