using System.Security.Claims;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Norvalix.Api.Auth;
using Norvalix.Api.Data;
using Norvalix.Core.Entities;

namespace Norvalix.Api.Auditing;

/// <summary>
/// Appends to the audit log without saving — the caller's SaveChanges persists it (and
/// therefore shares the business operation's transaction where one exists). Actor is taken
/// from the current request when not given explicitly.
///
/// This logger never updates or deletes history. Details is serialized JSON; keep it to small,
/// non-sensitive context (who/what/old value → new value) — never credentials or raw tokens.
/// </summary>
public sealed class AuditLogger
{
    private readonly NorvalixDbContext _db;
    private readonly IHttpContextAccessor _http;
    private readonly TimeProvider _time;

    public AuditLogger(NorvalixDbContext db, IHttpContextAccessor httpContextAccessor, TimeProvider time)
    {
        _db = db;
        _http = httpContextAccessor;
        _time = time;
    }

    public void Add(string action, Guid? userId = null, string? userName = null,
        string? entityType = null, string? entityId = null, object? details = null)
    {
        var principal = _http.HttpContext?.User;
        _db.AuditLog.Add(new AuditLogEntry
        {
            TimestampUtc = _time.GetUtcNow(),
            Action = action,
            UserId = userId ?? principal?.GetUserId(),
            UserName = Truncate(userName ?? principal?.GetUserName(), 64),
            EntityType = entityType,
            EntityId = entityId,
            Details = details is null ? null : JsonSerializer.Serialize(details),
            IpAddress = _http.HttpContext?.Connection.RemoteIpAddress?.ToString()
        });
    }

    private static string? Truncate(string? value, int max) =>
        value is not null && value.Length > max ? value[..max] : value;
}
