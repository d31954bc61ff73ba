namespace Norvalix.Licensing.Online;

/// <summary>
/// The Norvalix Cloud sync channel's wire contract, shared by the client and the
/// server so the two ends cannot drift. (The client POSTs to
/// <see cref="JoinPath"/> to file a join request, then GETs
/// <see cref="JoinStatusPath"/> until it is approved.)
/// </summary>
public static class SyncProtocol
{
    /// <summary>
    /// The caller's own org, branch, and branch list—whether or not the
    /// device has joined one yet (<see cref="SyncMeResponse.Joined"/>).
    /// </summary>
    public const string MePath = "/api/v1/sync/me";

    /// <summary>The sending branch's encrypted changes.</summary>
    public const string PushPath = "/api/v1/sync/push";

    /// <summary>The receiving branch's inbox—every change addressed to it.</summary>
    public const string PullPath = "/api/v1/sync/pull";

    /// <summary>Deletes pulled changes from the server.</summary>
    public const string AckPath = "/api/v1/sync/ack";

    /// <summary>
    /// The joining device's route: consume a setup code and file a join
    /// request.
    /// </summary>
    public const string JoinPath = "/api/v1/sync/join";

    /// <summary>The route for the join request this device filed.</summary>
    public const string JoinStatusPath = "/api/v1/sync/join/status";

    /// <summary>The head office's route: the org's pending join requests.</summary>
    public const string JoinRequestsPath = "/api/v1/sync/join-requests";

    /// <summary>
    /// The route template for approving a join request.
    /// </summary>
    public const string JoinApproveRoute = "/api/v1/sync/join-requests/{id}/approve";

    /// <summary>
    /// The route template for rejecting a join request.
    /// </summary>
    public const string JoinRejectRoute = "/api/v1/sync/join-requests/{id}/reject";

    /// <summary>
    /// The approve path for one join request.
    /// </summary>
    public static string JoinApprovePath(string requestId) =>
        $"{JoinRequestsPath}/{Uri.EscapeDataString(requestId)}/approve";

    /// <summary>
    /// The reject path for one join request.
    /// </summary>
    public static string JoinRejectPath(string requestId) =>
        $"{JoinRequestsPath}/{Uri.EscapeDataString(requestId)}/reject";

    /// <summary>
    /// The HKDF context label for the org shared key.
    /// </summary>
    public const string OrgKeyContext = "daldabex-org-key-v1";

    /// <summary>The org shared key's length in bytes.</summary>
    public const int OrgKeyLength = 32;

    /// <summary>The AES-GCM nonce length.</summary>
    public const int NonceLength = 12;

    /// <summary>The AES-GCM tag length.</summary>
    public const int TagLength = 16;

    /// <summary>
    /// The most messages a single push may carry.
    /// </summary>
    public const int MaxMessagesPerPush = 500;

    /// <summary>
    /// The single message size the receiver accepts (1 MiB).
    /// </summary>
    public const int MaxMessageBytes = 1024 * 1024;

    /// <summary>
    /// The batch size the receiver accepts (5 MiB).
    /// </summary>
    public const int MaxPushBytes = 5 * 1024 * 1024;

    /// <summary>
    /// The request body the receiver accepts—the batch size plus
    /// headroom, so a conforming batch is never refused for its encoding.
    /// </summary>
    public const int MaxPushBodyBytes = 8 * 1024 * 1024;

    /// <summary>
    /// The most messages a pull returns at once.
    /// </summary>
    public const int MaxPullLimit = 500;

    /// <summary>
    /// The serialized-body size a pull's messages travel in (5 MiB).
    /// </summary>
    public const int MaxPullBytes = 5 * 1024 * 1024;

    /// <summary>
    /// The message type length cap.
    /// </summary>
    public const int MaxTypeLength = 64;

    /// <summary>The branch display name cap.</summary>
    public const int MaxBranchNameLength = 100;

    /// <summary>The minimum acceptable length of a branch code.</summary>
    public const int BranchCodeMinLength = 2;

    /// <summary>The maximum acceptable length of a branch code.</summary>
    public const int BranchCodeMaxLength = 8;

    /// <summary>
    /// Whether a branch code is in the accepted form (2-8 uppercase ASCII
    /// letters or digits).
    /// </summary>
    public static bool IsValidBranchCode(string? code) =>
        code is not null &&
        code.Length is >= BranchCodeMinLength and <= BranchCodeMaxLength &&
        code.All(c => c is >= '0' and <= '9' or >= 'A' and <= 'Z');

    /// <summary>
    /// Whether a message type is in the accepted form (ASCII letters,
    /// digits, '.', ':', '_' and '-').
    /// </summary>
    public static bool IsValidType(string? type) =>
        type is not null &&
        type.Length is > 0 and <= MaxTypeLength &&
        type.All(c => char.IsAsciiLetterOrDigit(c) ||
            c is '.' or ':' or '_' or '-');

    /// <summary>
    /// The short join-request code—the request ID's first eight hex
    /// digits, uppercase, in two groups of four.
    /// </summary>
    public static string ShortCode(Guid requestId)
    {
        // The "N" format always yields 32 hex digits with no hyphens or braces, so the slices
        // below never run past the end. It yields lowercase, and ToUpperInvariant makes the code
        // the same on every culture. For example, a request ID beginning 3f2a9c01-... becomes
        // "3F2A9C01..." here.
        var hex = requestId.ToString("N").ToUpperInvariant();
        // Only the first eight of the 32 digits are kept, so "3F2A9C01..." becomes "3F2A-9C01".
        // Any request ID whose first eight digits match yields the same short code, so the code
        // can't be turned back into the full ID.
        return $"{hex[..4]}-{hex[4..8]}";
    }
}

/// <summary>
/// The well-known recipient identifiers. A branch recipient is
/// <c>branch:</c> followed by the branch id.
/// </summary>
public static class SyncRecipients
{
    /// <summary>
    /// A change for head office alone.
    /// </summary>
    public const string HeadOffice = "hq";

    /// <summary>
    /// A change for every branch of the org.
    /// </summary>
    public const string All = "all";

    /// <summary>
    /// The prefix of a single branch recipient. The suffix is a branch id.
    /// </summary>
    public const string BranchPrefix = "branch:";

    /// <summary>
    /// The recipient string for a single branch.
    /// </summary>
    public static string Branch(string branchId) => BranchPrefix + branchId;
}
