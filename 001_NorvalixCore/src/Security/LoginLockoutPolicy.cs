using Norvalix.Core.Entities;

namespace Norvalix.Core.Security;

/// <summary>
/// Locks an account for a while after too many wrong passwords in a row. It keeps no state: the
/// counter and the lockout end live on the user and are saved by the caller.
/// </summary>
public sealed class LoginLockoutPolicy
{
    private static readonly TimeSpan LockoutDuration = TimeSpan.FromMinutes(15);

    public int MaxFailedAttempts { get; } = 5;

    public bool IsLockedOut(User user, DateTimeOffset now) => user.LockoutEndUtc > now;

    /// <summary>
    /// Counts one wrong password. Returns true only when this failure starts a lockout; the counter
    /// then starts again from zero, so the next window has the full number of attempts.
    /// </summary>
    public bool RegisterFailure(User user, DateTimeOffset now)
    {
        user.FailedLoginCount++;
        if (user.FailedLoginCount < MaxFailedAttempts) return false;
        user.FailedLoginCount = 0;
        user.LockoutEndUtc = now + LockoutDuration;
        return true;
    }

    /// <summary>Clears the counter and the lockout and records the sign-in time.</summary>
    public void RegisterSuccess(User user, DateTimeOffset now)
    {
        user.FailedLoginCount = 0;
        user.LockoutEndUtc = null;
        user.LastLoginAtUtc = now;
    }
}
