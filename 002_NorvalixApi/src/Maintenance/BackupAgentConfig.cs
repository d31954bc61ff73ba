using System.Text.Json;

namespace Norvalix.Api.Maintenance;

/// <summary>
/// Agentin diskdəki faylı.
/// </summary>
public sealed class BackupAgentConfig
{
    /// <summary>Serverin kökü, məs. http://192.168.1.10:5080.</summary>
    public string? ServerUrl { get; set; }

    /// <summary>Nüsxələrin yığılacağı qovluq.</summary>
    public string? Directory { get; set; }

    /// <summary>Qeydiyyat vaxtı yaranan kimlik. Dəyişiləndə server başqa kompüter kimi qələmə alır.</summary>
    public Guid? AgentId { get; set; }

    /// <summary>Qeydiyyatda serverə göndərilən gizli açar.</summary>
    public string? Secret { get; set; }

    /// <summary>Serverin qeydiyyatdan sonra verdiyi giriş açarı.</summary>
    public string? Token { get; set; }

    /// <summary>Son dəfə götürülən nüsxənin kimliyi — yükləyəndə <c>If-None-Match</c>-də gedir.</summary>
    public string? LastBackupId { get; set; }

    /// <summary>Diskdəki son nüsxənin yaranma vaxtı (<c>CreatedAtUtc</c>).</summary>
    public DateTimeOffset? LastBackupCreatedAtUtc { get; set; }

    /// <summary>Qovluqda saxlanan nüsxələrin sayı.</summary>
    public int KeepCount { get; set; } = 7;

    /// <summary>Serverə son uğurlu yoxlamanın vaxtı.</summary>
    public DateTimeOffset? LastCheckAtUtc { get; set; }

    /// <summary>Serverdən son nüsxənin yükləndiyi vaxt.</summary>
    public DateTimeOffset? LastDownloadAtUtc { get; set; }

    /// <summary>Son səhvin mətni.</summary>
    public string? LastError { get; set; }
}
