using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Norvalix.Api.Auditing;
using Norvalix.Api.Contracts;
using Norvalix.Api.Data;
using Norvalix.Api.Options;
using Norvalix.Core.Entities;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace Norvalix.Api.Auth;

// The outcome of asking for a code. A failed send still creates the challenge —
// the account holder can retry the SAME code entry rather than losing context —
// so `Error` and `Challenge` are not mutually exclusive.
public sealed record OtpOutcome(OtpChallenge Challenge, OtpSendError? Error, string? DebugCode,
    int ResendAfterSeconds);

/// <summary>
/// Status says how a code check ended; AttemptsLeft is filled only for Invalid and stays 0 for
/// every other status.
/// </summary>
public sealed record OtpCheck(OtpCheckStatus Status, int AttemptsLeft = 0);

/// <summary>How a code check ended.</summary>
public enum OtpCheckStatus { Ok, Invalid, Expired, TooManyAttempts, NotFound }

// One place for the lifecycle (issue / deliver / verify / resend), so every flow that
// asks for a code shares identical rules and can never drift apart.
public sealed class OtpService
{
    /// <summary>
    /// Wrong entries allowed per challenge. A resend sets Attempts back to zero, so these five are
    /// counted per code, not per challenge.
    /// </summary>
    public const int MaxAttempts = 5;
    /// <summary>
    /// Successful deliveries per challenge, counting the first one. Failed sends do not raise
    /// SendCount.
    /// </summary>
    public const int MaxSends = 5;
    /// <summary>
    /// Each successful send pushes ExpiresAtUtc out again, so the ten minutes run from the latest
    /// delivery.
    /// </summary>
    public static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan ResendInterval = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan ChallengeLifetime = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Rows are deleted only when a new challenge starts, and only once they are older than a day.
    /// </summary>
    private static readonly TimeSpan KeepFor = TimeSpan.FromDays(1);

    private readonly NorvalixDbContext db;
    private readonly OtpMailer mailer;
    private readonly AuditLogger audit;
    private readonly IOptions<NorvalixOptions> options;
    private readonly IHostEnvironment environment;
    private readonly TimeProvider time;

    // Echoing the code in a response (tests reading it straight back) is a
    // production-safety hole unlike any other knob: anyone who knows the email address
    // could take the account. So it is never allowed in Production, whatever the option says.
    private bool ExposeCode =>
        !environment.IsProduction() && options.Value.Otp.ExposeCodeForTests;

    public OtpService(NorvalixDbContext db, OtpMailer mailer, AuditLogger audit,
        IOptions<NorvalixOptions> options, IHostEnvironment environment, TimeProvider time)
    {
        this.db = db;
        this.mailer = mailer;
        this.audit = audit;
        this.options = options;
        this.environment = environment;
        this.time = time;
    }

    public async Task<OtpOutcome> StartAsync(User? user, string purpose, string? language,
        CancellationToken ct)
    {
        var now = time.GetUtcNow();

        // Opportunistically drop dead rows: a challenge nobody came back for has no
        // further use, and keeping it would invite someone to fill the table.
        var cutoff = now - KeepFor;
        // This runs before the new row is added and compares against CreatedAtUtc, so open
        // challenges (at most thirty minutes old) are never touched.
        await db.OtpChallenges.Where(c => c.CreatedAtUtc < cutoff).ExecuteDeleteAsync(ct);

        var challenge = new OtpChallenge
        {
            UserId = user?.Id,
            Purpose = purpose,
            Email = user?.Email,
            Language = Languages.Resolve(language),
            CreatedAtUtc = now,
            ExpiresAtUtc = now + CodeLifetime,
            CodeHash = string.Empty,
        };
        // The code is hashed with challenge.Id as an input, so the Id must be set before this
        // line, which means the entity has to generate it itself. The plain code is held only in
        // memory and passed on to delivery.
        var code = NewCode();
        challenge.CodeHash = Hash(challenge.Id, code);
        // The row is saved before the mail is sent, so a failed delivery still leaves a challenge
        // the caller can resend on.
        db.OtpChallenges.Add(challenge);
        await db.SaveChangesAsync(ct);

        return await DeliverAsync(challenge, user, code);
    }

    public async Task<OtpOutcome> ResendAsync(OtpChallenge challenge, User? user, string language,
        CancellationToken ct, bool ignoreInterval = false)
    {
        var now = time.GetUtcNow();
        // ignoreInterval skips only the sixty-second wait; the MaxSends cap below still applies.
        // With 20 s elapsed, wait = ceil(60 − 20) = 40.
        if (!ignoreInterval && challenge.LastSentAtUtc is { } last && now - last < ResendInterval)
        {
            var wait = (int)Math.Ceiling((ResendInterval - (now - last)).TotalSeconds);
            return new OtpOutcome(challenge,
                new OtpSendError(StatusCodes.Status429TooManyRequests, OtpErrors.ResendTooSoon, wait), DebugCode: null, wait);
        }
        // This runs after the interval check, so a caller who is both too early and over the cap
        // sees the wait first.
        if (challenge.SendCount >= MaxSends)
        {
            return new OtpOutcome(challenge,
                new OtpSendError(StatusCodes.Status429TooManyRequests, OtpErrors.ResendLimit), DebugCode: null, 0);
        }

        // The new code replaces the old hash, so any earlier code stops matching as soon as this
        // is saved.
        var code = NewCode();
        challenge.CodeHash = Hash(challenge.Id, code);
        // The new code gets a fresh set of five attempts.
        challenge.Attempts = 0;
        challenge.Language = Languages.Resolve(language);
        // The new hash is saved before delivery, so even if the send fails, the old code is
        // already dead.
        await db.SaveChangesAsync(ct);
        return await DeliverAsync(challenge, user, code);
    }

    /// <summary>
    /// This only changes the entity in memory (Attempts, UsedAtUtc); the caller has to save for a
    /// failed attempt or a burned challenge to count.
    /// </summary>
    public OtpCheck Check(OtpChallenge challenge, string? code)
    {
        var now = time.GetUtcNow();
        // A used challenge reports NotFound, which looks the same as one that was never issued.
        if (challenge.UsedAtUtc is not null) return new OtpCheck(OtpCheckStatus.NotFound);
        // This is checked before expiry, so a locked challenge reports TooManyAttempts even after
        // it has expired.
        if (challenge.Attempts >= MaxAttempts) return new OtpCheck(OtpCheckStatus.TooManyAttempts);
        // A wrong or malformed code after expiry returns here and does not use up an attempt.
        if (now >= challenge.ExpiresAtUtc) return new OtpCheck(OtpCheckStatus.Expired);

        // Spaces and dashes are cosmetic: people type 312 485 or 312-485, and an inbox
        // can wrap the code onto its own line. Nothing else about the value is flexible.
        var normalized = new string((code ?? string.Empty).Where(c => !char.IsWhiteSpace(c)
            && c != '-').ToArray());

        // A challenge with no account behind it can never be satisfied.
        var correct = challenge.UserId is not null && normalized.Length == 6
            && normalized.All(char.IsAsciiDigit)
            && CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(Hash(challenge.Id, normalized)),
                Encoding.ASCII.GetBytes(challenge.CodeHash));

        // Input with the wrong length or non-digits still counts as a wrong attempt below; it is
        // not rejected for free.
        if (correct)
        {
            challenge.UsedAtUtc = now;
            return new OtpCheck(OtpCheckStatus.Ok);
        }

        challenge.Attempts++;
        if (challenge.Attempts >= MaxAttempts)
        {
            // Burn the challenge rather than just refusing it: the caller restarts with
            // their password, which is the proof a guesser does not have.
            challenge.UsedAtUtc = now;
            return new OtpCheck(OtpCheckStatus.TooManyAttempts);
        }
        // Example: after the 2nd miss, 5 − 2 = 3 attempts are left.
        return new OtpCheck(OtpCheckStatus.Invalid, MaxAttempts - challenge.Attempts);
    }

    // A challenge is also capped at thirty minutes overall, not just per code.
    public bool IsOpen(OtpChallenge challenge) =>
        challenge.UsedAtUtc is null && time.GetUtcNow() - challenge.CreatedAtUtc < ChallengeLifetime;

    /// <summary>
    /// Returns 0 if nothing has been sent yet or the wait is over. Partial seconds round up, so 0.2
    /// s left returns 1.
    /// </summary>
    public int ResendAfterSeconds(OtpChallenge challenge)
    {
        if (challenge.LastSentAtUtc is not { } last) return 0;
        var wait = ResendInterval - (time.GetUtcNow() - last);
        return wait > TimeSpan.Zero ? (int)Math.Ceiling(wait.TotalSeconds) : 0;
    }

    private async Task<OtpOutcome> DeliverAsync(OtpChallenge challenge, User? user, string code)
    {
        // Email delivery uses CancellationToken.None, so an aborted request cannot stop halfway
        // after a mail may already have gone out.
        OtpSendError? error = user is not null && challenge.Email is not null
            ? await mailer.SendAsync(challenge.Email, code, challenge.Purpose, challenge.Language,
                CancellationToken.None)
            : null; // no address to reach: nothing is sent

        var now = time.GetUtcNow();
        // If no user or address exists, error is null, so the challenge is stamped as sent with
        // nothing actually mailed. This keeps the reply the same as for a real account.
        if (error is null)
        {
            challenge.LastSentAtUtc = now;
            challenge.SendCount++;
            challenge.ExpiresAtUtc = now + CodeLifetime;
            if (user is not null)
            {
                // Only a challenge with an account behind it records a send.
                audit.Add(AuditActions.OtpSent, user.Id, user.UserName, "OtpChallenge",
                    challenge.Id.ToString(), new
                    {
                        challenge.Purpose,
                        Email = ContactRules.MaskEmail(challenge.Email),
                    });
            }
        }
        else
        {
            // A challenge that reached nobody still leaves a trace behind.
            audit.Add(AuditActions.OtpSendFailed, user?.Id, user?.UserName, "OtpChallenge",
                challenge.Id.ToString(), new { challenge.Purpose, error.Code });
        }
        // The save also ignores cancellation, so the send stamp and audit entry are stored once
        // the mail has left.
        await db.SaveChangesAsync(CancellationToken.None);

        // After a success, the full sixty-second wait is reported; after a failure, whatever is
        // left of an earlier wait.
        return new OtpOutcome(challenge, error,
            error is null && user is not null && ExposeCode ? code : null,
            error is null ? (int)ResendInterval.TotalSeconds : ResendAfterSeconds(challenge));
    }

    /// <summary>
    /// Codes are uniform in 0–999999 and zero-padded to six digits, so 42 becomes "000042".
    /// </summary>
    private static string NewCode() =>
        RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6", CultureInfo.InvariantCulture);

    // Keyed and bound to the challenge: a leaked database alone cannot be walked offline
    // (the HMAC key is in configuration).
    private string Hash(Guid challengeId, string code)
    {
        // The key comes from the JWT signing key with its own prefix, so changing the signing key
        // makes every open code stop matching.
        var key = SHA256.HashData(Encoding.UTF8.GetBytes("norvalix-otp-v1|" + options.Value.Jwt.SigningKey));
        return Convert.ToHexString(
            HMACSHA256.HashData(key, Encoding.UTF8.GetBytes($"{challengeId:N}:{code}")));
    }
}
