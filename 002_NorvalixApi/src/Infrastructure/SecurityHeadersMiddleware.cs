/*
 * Adds fixed security headers to every response that passes through, then hands the request on.
 */
using Microsoft.AspNetCore.Http;

namespace Norvalix.Api.Infrastructure;

/// Cavablara MIME-sniffing / clickjacking müdafiə başlıqları və Content-Security-Policy əlavə edir.
public sealed class SecurityHeadersMiddleware(RequestDelegate next)
{
    /// <summary>
    /// Inline scripts and styles are allowed, as are data: URIs for images and fonts; plugins and
    /// any framing of the pages are refused.
    /// </summary>
    private const string Csp =
        "default-src 'self'; script-src 'self' 'unsafe-inline'; style-src 'self' 'unsafe-inline'; img-src 'self' data:; font-src 'self' data:; connect-src 'self'; object-src 'none'; base-uri 'self'; form-action 'self'; frame-ancestors 'none'";

    public Task InvokeAsync(HttpContext context)
    {
        var headers = context.Response.Headers;
        headers["X-Content-Type-Options"] = "nosniff";
        headers["X-Frame-Options"] = "DENY";
        headers["Referrer-Policy"] = "no-referrer";
        headers["Content-Security-Policy"] = Csp;
        // The headers are set before the next component runs, because headers can no longer be
        // changed once the response has started.
        return next(context);
    }
}
