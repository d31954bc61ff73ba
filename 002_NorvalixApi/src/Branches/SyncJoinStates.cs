namespace Norvalix.Api.Branches;

/// <summary>
/// Sinxronizasiyaya qoşulmanın vəziyyətləri (sadə string dəyərlər).
/// </summary>
public static class SyncJoinStates
{
    /// <summary>
    /// Plain strings rather than an enum, so any stored value must match one of these exactly, case
    /// included.
    /// </summary>
    public const string None = "none";
    public const string Pending = "pending";
    public const string Approved = "approved";
    public const string Rejected = "rejected";
    public const string Expired = "expired";
}
