namespace Norvalix.Licensing.Online;

/// <summary>Licence server answer to trial/activate/check (camelCase on the wire).</summary>
public enum OnlineLicenseStatus
{
    /// <summary>A signed licence is returned.</summary>
    Active,
    Approved,
    /// <summary>The request waits for the vendor's decision.</summary>
    Waiting,
    Blocked,
    /// <summary>The licence was moved to another machine.</summary>
    Deleted,
}

/// <summary>State of a branch join request.</summary>
public enum SyncJoinStatus
{
    Pending,
    Approved,
    Rejected,
}

/// <summary>State of a backup master-key recovery request.</summary>
public enum BackupRecoveryStatus
{
    Pending,
    Approved,
    Rejected,
    Expired,
}
