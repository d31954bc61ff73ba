namespace Norvalix.Api.Maintenance;

public enum AgentRunResult
{
    /// <summary>
    /// Outcomes are grouped: not configured, then normal outcomes, then errors. Numbers follow this
    /// order.
    /// </summary>
    NotConfigured,

    Pending,
    NoBackup,
    UpToDate,
    Downloaded,

    Unauthorized,
    Failed,
}
