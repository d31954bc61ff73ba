using System.Text.Json;
using System.Text.Json.Serialization;

namespace Norvalix.Licensing.Online;

/// <summary>
/// Shared client/server protocol contract.
/// </summary>
public static class OnlineProtocol
{
    /// <summary>
    /// Paths below are relative and are joined onto this base or onto a configured server URL.
    /// </summary>
    public const string DefaultServerUrl = "https://license-server.example";

    // Relative endpoint paths.
    public const string TrialPath = "/api/v1/trial";
    public const string ActivatePath = "/api/v1/activate";
    public const string CheckPath = "/api/v1/check";
    public const string MailOtpPath = "/api/v1/mail/otp";
    public const string BackupRecoveryPath = "/api/v1/backup-recovery";
    public const string BackupRecoveryStatusPath = "/api/v1/backup-recovery/status";
    public const string SupportPath = "/api/v1/support";

    /// <summary>
    /// JSON settings for requests/responses. Enums use camelCase names;
    /// property names are read case-insensitively.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };
}
