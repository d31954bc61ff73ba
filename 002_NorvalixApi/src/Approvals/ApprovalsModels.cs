using Norvalix.Core;

namespace Norvalix.Api.Approvals;

/// <summary>
/// Central switches for manager-controlled point-of-sale actions.
/// Edited in the backoffice settings view.
/// </summary>
/// <param name="RemoveLine">Cashiers must obtain approval to remove one line.</param>
/// <param name="DecreaseQuantity">Cashiers must obtain approval to decrease a quantity.</param>
/// <param name="ClearCart">Cashiers must obtain approval to clear a whole sale.</param>
/// <param name="DeleteHeld">Cashiers must obtain approval to delete a parked sale.</param>
/// <param name="Returns">Cashiers must obtain approval to reverse a posted sale.</param>
/// <param name="DiscountEnabled">Cashiers must obtain approval for a discount above the unlocked one.</param>
/// <param name="DiscountPercent">The discount a cashier may apply without approval, in percent.</param>
public sealed record PosControlSettings(
    bool RemoveLine,
    bool DecreaseQuantity,
    bool ClearCart,
    bool DeleteHeld,
    bool Returns,
    bool DiscountEnabled,
    decimal DiscountPercent)
{
    /// <summary>Whether the given action needs a manager's approval.</summary>
    public bool Requires(ApprovalKind kind) => kind switch
    {
        ApprovalKind.RemoveLine => RemoveLine,
        ApprovalKind.DecreaseQuantity => DecreaseQuantity,
        ApprovalKind.ClearCart => ClearCart,
        ApprovalKind.DeleteHeld => DeleteHeld,
        ApprovalKind.Return => Returns,
        ApprovalKind.Discount => DiscountEnabled,
        _ => false,
    };

    /// <summary>
    /// A discounted request needs approval only above the configured
    /// rate, where small rounding differences do not.
    /// </summary>
    public bool DiscountNeedsApproval(decimal percent) =>
        DiscountEnabled && percent > DiscountPercent + 0.005m;

    /// <summary>The switches applied until a manager changes them.</summary>
    public static readonly PosControlSettings Default = new(false, false, false, false, false, false, 10m);
}

/// <summary>Settings answer for the backoffice editor.</summary>
public sealed record PosControlDto(
    bool RemoveLine,
    bool DecreaseQuantity,
    bool ClearCart,
    bool DeleteHeld,
    bool Returns,
    bool DiscountEnabled,
    decimal DiscountPercent,
    bool Telegram);

/// <summary>
/// A message we sent while a request waits, kept so the decided state and
/// any external decision can update it afterwards.
/// </summary>
/// <param name="ChatId">The Telegram chat.</param>
/// <param name="MessageId">The message inside the chat.</param>
/// <param name="Language">Message language.</param>
public sealed record SentMessage(long ChatId, long MessageId, string Language);

/// <summary>One request as the cashier and the backoffice see it.</summary>
public sealed class ApprovalEntry
{
    /// <summary>Approval id.</summary>
    public required Guid Id { get; init; }

    /// <summary>What the cashier is asking to do.</summary>
    public required ApprovalKind Kind { get; init; }

    /// <summary>Details shown to a manager.</summary>
    public required ApprovalDetails Details { get; init; }

    /// <summary>Requesting terminal.</summary>
    public Guid? TerminalId { get; init; }

    /// <summary>Requesting terminal name.</summary>
    public string? TerminalLabel { get; init; }

    /// <summary>Requesting user.</summary>
    public Guid? RequestedById { get; init; }

    /// <summary>Requesting user name.</summary>
    public string? RequestedByName { get; init; }

    /// <summary>Creation time.</summary>
    public required DateTimeOffset CreatedAtUtc { get; init; }

    /// <summary>End of the decision window.</summary>
    public required DateTimeOffset ExpiresAtUtc { get; init; }

    /// <summary>Mutable lifecycle state.</summary>
    public ApprovalStatus Status { get; set; }

    /// <summary>Who decided, when a manager is known.</summary>
    public string? DecidedBy { get; set; }

    /// <summary>Where the decision was made.</summary>
    public ApprovalVia? DecidedVia { get; set; }

    /// <summary>When it was decided.</summary>
    public DateTimeOffset? DecidedAtUtc { get; set; }

    /// <summary>Whether a Telegram bot is configured and at least one
    /// Telegram chat was opted in when the request was made. Captured at
    /// request time, so a configure or opt-in that lands while the request
    /// is still in flight does not flip the badge.</summary>
    public bool TelegramTargets { get; set; }

    /// <summary>Whether the configured channel refused the send; drives
    /// the cashier's note. The push is best effort and password approval works
    /// regardless.</summary>
    public bool TelegramFailed { get; set; }

    /// <summary>Set once the action was run with the resulting grant.</summary>
    public Guid? ConsumedBy { get; set; }

    /// <summary>Messages to update once the request is decided.</summary>
    public List<SentMessage> Messages { get; } = [];

    /// <summary>Serializes this entry's decide/consume and push paths.</summary>
    public Lock Gate { get; } = new();

    /// <summary>Backoffice answer shape.</summary>
    public ApprovalDto ToDto() => new(
        Id,
        Kind,
        Status,
        TelegramTargets,
        TelegramFailed,
        RequestedByName,
        CreatedAtUtc,
        ExpiresAtUtc,
        DecidedBy,
        DecidedVia,
        DecidedAtUtc,
        Details);
}

/// <summary>Pending or past approval as the backoffice sees it.</summary>
public sealed record ApprovalDto(
    Guid Id,
    ApprovalKind Kind,
    ApprovalStatus Status,
    bool Telegram,
    bool TelegramFailed,
    string? RequestedBy,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    string? DecidedBy,
    ApprovalVia? DecidedVia,
    DateTimeOffset? DecidedAtUtc,
    ApprovalDetails Details);
