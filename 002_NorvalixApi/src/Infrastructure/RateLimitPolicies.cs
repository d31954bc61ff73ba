/*
 * Sets up two fixed-window rate-limit policies, each keeping a separate counter per client IP, and
 * one shared rejection handler. The handler answers with status 429 and a problem-details JSON
 * body carrying a machine-readable code. The Otp policy prefixes its partition key with "otp:", so
 * its counters never mix with PublicAccount counters for the same IP. Queues are disabled in both
 * policies, so a request over the limit is refused at once rather than delayed.
 */
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;

namespace Norvalix.Api.Infrastructure;

/// Sorğu limit siyasətləri. Bölmə müştərinin IP ünvanına görədir.
public static class RateLimitPolicies
{
    /// <summary>
    /// Allows 20 requests per IP in each 15-minute window.
    /// </summary>
    public const string PublicAccount = "public-account";
    /// OTP sorğuları üçün (IP üzrə bölmə)
    public const string Otp = "otp";

    /// <summary>
    /// Sent as the code extension of every rejection body.
    /// </summary>
    public const string TooManyRequestsCode = "too_many_requests";

    public static void Configure(RateLimiterOptions options)
    {
        // Status used by the limiter itself; the handler below also sets it explicitly before
        // writing the body.
        options.RejectionStatusCode = StatusCodes.Status429TooManyRequests;

        options.OnRejected = async (context, ct) =>
        {
            var problem = new ProblemDetails
            {
                Status = StatusCodes.Status429TooManyRequests,
                Title = "Çox sayda sorğu göndərildi",
                Detail = "Bir neçə dəqiqə sonra yenidən cəhd edin.",
            };
            problem.Extensions["code"] = TooManyRequestsCode;
            context.HttpContext.Response.StatusCode = StatusCodes.Status429TooManyRequests;
            // Passing null options writes the problem with the default JSON serializer settings.
            await context.HttpContext.Response.WriteAsJsonAsync(problem, options: null,
                contentType: "application/problem+json", cancellationToken: ct);
        };

        // Connections without a remote address all share the single "unknown" partition and its
        // 20-request budget.
        options.AddPolicy(PublicAccount, http => RateLimitPartition.GetFixedWindowLimiter(
            partitionKey: http.Connection.RemoteIpAddress?.ToString() ?? "unknown",
            factory: _ => new FixedWindowRateLimiterOptions
            {
                PermitLimit = 20,          // 15 dəq üçün 20 sorğu
                Window = TimeSpan.FromMinutes(15),
                QueueLimit = 0,            // blok yığılmaz — təmiz 429
            }));

        // Hər IP üçün 10 dəqiqədə 60 sorğu.
        options.AddPolicy(Otp, http => RateLimitPartition.GetFixedWindowLimiter(
            partitionKey: $"otp:{(http.Connection.RemoteIpAddress?.ToString() ?? "unknown")}",
            factory: _ => new FixedWindowRateLimiterOptions
            {
                PermitLimit = 60,
                Window = TimeSpan.FromMinutes(10),
                QueueLimit = 0,
            }));
    }
}
