/*
 * Names the audit event kinds as "area.event" strings. These are consts, so their values are
 * compiled into the code that uses them, and changing one takes effect there only after that code
 * is rebuilt. Each value in the class is distinct.
 */
namespace Norvalix.Core.Entities;

public static class AuditActions
{
    /// <summary>
    /// The prefix before the dot does not always follow the constant's name: PasswordResetByAdmin
    /// is "user.password_reset" while PasswordResetRequested is "auth.password_reset_requested".
    /// Compare the string values, not the identifiers.
    /// </summary>
    public const string AdminCreated = "setup.admin_created";
    public const string LoginSucceeded = "auth.login_succeeded";
    public const string LoginFailed = "auth.login_failed";
    public const string LockedOut = "auth.locked_out";
    public const string Logout = "auth.logout";
    public const string RefreshTokenReused = "auth.refresh_token_reused";
    public const string UserCreated = "user.created";
    public const string UserUpdated = "user.updated";
    public const string Registered = "auth.registered";
    public const string RegistrationApproved = "user.registration_approved";
    public const string RegistrationRejected = "user.registration_rejected";
    public const string PasswordResetRequested = "auth.password_reset_requested";
    public const string PasswordResetByAdmin = "user.password_reset";
    public const string PasswordResetRequestDismissed = "user.password_reset_request_dismissed";
    public const string PasswordChanged = "auth.password_changed";
    public const string PasswordChangeFailed = "auth.password_change_failed";
    public const string PasswordRecovered = "auth.password_recovered";
    public const string RecoveryFailed = "auth.recovery_failed";
    public const string RecoveryCodeGenerated = "auth.recovery_code_generated";
    /// <summary>
    /// LicenseActivated ("license.activated") and LicenseOnlineActivated
    /// ("license.online_activated") below are separate events and must not be treated as one.
    /// </summary>
    public const string LicenseActivated = "license.activated";

    /// <summary>
    /// These one-time code, email verification and trusted-device events mix the otp, auth, device
    /// and user prefixes. The two email-based password reset events use a "password." prefix,
    /// unlike the earlier reset events.
    /// </summary>
    public const string OtpSent = "otp.sent";
    public const string OtpSendFailed = "otp.send_failed";
    public const string OtpVerified = "otp.verified";
    public const string OtpFailed = "otp.failed";
    public const string EmailVerified = "auth.email_verified";
    public const string DeviceTrusted = "device.trusted";
    public const string ContactUpdated = "user.contact_updated";
    public const string PasswordResetEmailRequested = "password.reset_email_requested";
    public const string PasswordResetByEmail = "password.reset_by_email";

    /// <summary>
    /// The license lifecycle events all share the "license." prefix.
    /// </summary>
    public const string LicenseTrialStarted = "license.trial_started";
    public const string LicenseOnlineActivated = "license.online_activated";
    public const string LicenseChangeRequested = "license.change_requested";
    public const string LicenseChecked = "license.checked";
    public const string LicenseRevoked = "license.revoked";

    /// <summary>
    /// Backup events cover creating and restoring backups, the backup password, settings, folders,
    /// recovery and agents, all under "backup.".
    /// </summary>
    public const string BackupCreated = "backup.created";
    public const string BackupRestored = "backup.restored";
    public const string BackupPasswordSet = "backup.password_set";
    public const string BackupPasswordChanged = "backup.password_changed";
    public const string BackupSettingsUpdated = "backup.settings_updated";
    public const string BackupFolderAdded = "backup.folder_added";
    public const string BackupFolderRemoved = "backup.folder_removed";
    public const string BackupRecoveryRequested = "backup.recovery_requested";
    public const string BackupAgentApproved = "backup.agent_approved";
    public const string BackupAgentRemoved = "backup.agent_removed";

    /// <summary>
    /// Telegram events cover both the configuration itself and each linked chat.
    /// </summary>
    public const string TelegramConfigured = "telegram.configured";
    public const string TelegramRemoved = "telegram.removed";
    public const string TelegramChatLinked = "telegram.chat_linked";
    public const string TelegramChatUpdated = "telegram.chat_updated";
    public const string TelegramChatUnlinked = "telegram.chat_unlinked";

    /// <summary>
    /// PosControlUpdated uses the "settings." prefix. The approval events that follow cover a
    /// request from creation through use, expiry or a failed password.
    /// </summary>
    public const string PosControlUpdated = "settings.pos_control_updated";
    public const string ApprovalRequested = "approval.requested";
    public const string ApprovalApproved = "approval.approved";
    public const string ApprovalRejected = "approval.rejected";
    public const string ApprovalCancelled = "approval.cancelled";
    public const string ApprovalExpired = "approval.expired";
    public const string ApprovalPasswordFailed = "approval.password_failed";
    public const string ApprovalUsed = "approval.used";

    /// <summary>
    /// BranchJoinRejected ("branch.join_rejected") and BranchJoinRequestRejected
    /// ("branch.join_request_rejected") are different strings. BranchJoinApproved's value also
    /// reads "join_request_approved", unlike its name.
    /// </summary>
    public const string BranchOrgKeyCreated = "branch.org_key_created";
    public const string BranchJoinRequested = "branch.join_requested";
    public const string BranchJoined = "branch.joined";
    public const string BranchJoinRejected = "branch.join_rejected";
    public const string BranchJoinApproved = "branch.join_request_approved";
    public const string BranchJoinRequestRejected = "branch.join_request_rejected";
    public const string SyncMessageFailed = "sync.message_failed";
    public const string CatalogPublished = "catalog.published";
    public const string CatalogProductMerged = "catalog.product_merged";
    public const string CatalogConflictResolved = "catalog.conflict_resolved";
    /// <summary>
    /// BranchPriceSet is filed under "catalog.", not "branch.".
    /// </summary>
    public const string BranchPriceSet = "catalog.branch_price_set";
    public const string BranchTransferSent = "branch.transfer_sent";
    public const string BranchTransferReceived = "branch.transfer_received";
    public const string BranchTransferAccepted = "branch.transfer_accepted";
    public const string BranchTransferRejected = "branch.transfer_rejected";
    public const string BranchTransferReturned = "branch.transfer_returned";
}
