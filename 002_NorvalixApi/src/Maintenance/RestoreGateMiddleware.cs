/*
 * Short-circuits API requests with a 503 problem response while BackupRestoreService reports a
 * restore in progress, and passes every other request on.
 */
using Microsoft.AspNetCore.Mvc;

namespace Norvalix.Api.Maintenance;

/// <summary>Nüsxədən bərpa gedərkən <c>/api</c> sorğularına (sağlamlıq yoxlamasından başqa)
/// 503 cavabı verir.</summary>
public sealed class RestoreGateMiddleware
{
    private readonly RequestDelegate next;

    public RestoreGateMiddleware(RequestDelegate next)
        => this.next = next;

    public async Task InvokeAsync(HttpContext context, BackupRestoreService restore)
    {
        var path = context.Request.Path;
        // StartsWithSegments matches /api and paths below it but not /apix, and /api/health still
        // reaches the pipeline. The flag stays set after a successful restore, so rejection lasts
        // until the process exits.
        if (restore.InProgress && path.StartsWithSegments("/api") && !path.StartsWithSegments("/api/health"))
        {
            var problem = new ProblemDetails
            {
                Status = StatusCodes.Status503ServiceUnavailable,
                Title = "Bərpa gedir",
                Detail = "Proqram nüsxədən bərpa olunur və bir azdan yenidən başlayacaq.",
            };
            problem.Extensions["code"] = "backup_restore_in_progress";
            context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
            await context.Response.WriteAsJsonAsync(problem, options: null, contentType: "application/problem+json");
            return;
        }

        await this.next(context);
    }
}
