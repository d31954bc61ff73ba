namespace Norvalix.Core.Entities;

/// <summary>UserId has no foreign key, so the log outlives deleted users.</summary>
public class AuditLogEntry
{
    public long Id { get; set; }
    public DateTimeOffset TimestampUtc { get; set; }
    public string Action { get; set; } = "";
    public Guid? UserId { get; set; }
    public string? UserName { get; set; }
    public string? EntityType { get; set; }
    public string? EntityId { get; set; }
    public string? Details { get; set; }
    public string? IpAddress { get; set; }
}
