/*
 * Defines one-time-password error codes as constant strings, each prefixed otp_ and written in
 * lowercase snake case. Because these are const, their values are compiled into every referencing
 * assembly, so changing one requires rebuilding the callers.
 */
namespace Norvalix.Api.Auth;

public static class OtpErrors
{
    public const string Invalid = "otp_invalid";
    public const string Expired = "otp_expired";
    public const string TooManyAttempts = "otp_too_many_attempts";
    public const string NotFound = "otp_not_found";
    public const string ResendTooSoon = "otp_resend_too_soon";
    public const string ResendLimit = "otp_resend_limit";
    public const string ServerUnreachable = "otp_server_unreachable";
    public const string EmailNotConfigured = "otp_email_not_configured";
    public const string SendFailed = "otp_send_failed";
    public const string SendLimited = "otp_send_limited";
    public const string OnlineDisabled = "otp_online_disabled";
    public const string EmailChangeNotAllowed = "otp_email_change_not_allowed";
}
