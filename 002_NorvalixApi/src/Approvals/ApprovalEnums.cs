namespace Norvalix.Api.Approvals;

/// <summary>POS actions a manager may have to approve.</summary>
public enum ApprovalKind { RemoveLine, DecreaseQuantity, ClearCart, DeleteHeld, Return, Discount }

/// <summary>Pending comes first: a new entry starts in it.</summary>
public enum ApprovalStatus { Pending, Approved, Rejected, Expired, Cancelled }

/// <summary>Where a manager decided.</summary>
public enum ApprovalVia { Telegram, Password }

public enum DecisionOutcome { Decided, NotPending, NotFound }

/// <summary>Result of a decision; Entry is null only for NotFound.</summary>
public sealed record ApprovalDecision(DecisionOutcome Outcome, ApprovalEntry? Entry);
