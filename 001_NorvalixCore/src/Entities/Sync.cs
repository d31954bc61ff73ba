/*
 * Sync storage: inbox rows for messages received from the relay, outbox rows for sealed messages
 * waiting to go out, and a single SyncState row. That row holds the pull cursor and the times of
 * the last push, pull, snapshot, cleanup and error. Inbox and outbox rows both keep the payload as
 * Nonce and Data byte arrays.
 */
namespace Norvalix.Core.Entities;

/// <summary>A relay message received by this server. Id is the relay's message id.</summary>
public class SyncInboxMessage
{
    public Guid Id { get; set; }
    public long Seq { get; set; }
    public string FromBranch { get; set; } = "";
    public string To { get; set; } = "";
    public string Type { get; set; } = "";
    public DateTimeOffset CreatedAtUtc { get; set; }
    public DateTimeOffset ReceivedAtUtc { get; set; }
    public SyncInboxStatus Status { get; set; }
    /// <summary>
    /// Attempts, ProcessedAtUtc and Error record how handling of the message went.
    /// </summary>
    public int Attempts { get; set; }
    public DateTimeOffset? ProcessedAtUtc { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// Nullable here, unlike the outbox, where Nonce and Data default to empty arrays.
    /// </summary>
    public byte[]? Nonce { get; set; }
    public byte[]? Data { get; set; }
}

/// <summary>A sealed message waiting to be pushed to the relay.</summary>
public class SyncOutboxMessage
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string To { get; set; } = "";
    public string Type { get; set; } = "";
    public DateTimeOffset CreatedAtUtc { get; set; }
    public byte[] Nonce { get; set; } = [];
    public byte[] Data { get; set; } = [];
    /// <summary>
    /// Stored apart from Data, so the size can be read without loading the payload.
    /// </summary>
    public int Size { get; set; }
    public Guid? CorrelationId { get; set; }
    /// <summary>
    /// Null while the message is still waiting to go out.
    /// </summary>
    public DateTimeOffset? SentAtUtc { get; set; }
    public DateTimeOffset? FailedAtUtc { get; set; }
    public string? Error { get; set; }
}

/// <summary>The single sync state row (Id 1), created on first write.</summary>
public class SyncState
{
    public int Id { get; set; } = 1;
    /// <summary>
    /// Starts at zero when the row is first created.
    /// </summary>
    public long PullCursor { get; set; }
    public DateTimeOffset? LastPushAtUtc { get; set; }
    public DateTimeOffset? LastPullAtUtc { get; set; }
    public DateTimeOffset? LastSnapshotAtUtc { get; set; }
    public DateTimeOffset? LastCleanupAtUtc { get; set; }
    public string? LastErrorCode { get; set; }
    public string? LastError { get; set; }
    public DateTimeOffset? LastErrorAtUtc { get; set; }
}
