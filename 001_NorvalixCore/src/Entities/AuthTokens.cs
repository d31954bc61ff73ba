/*
 * Three records tied to a user by UserId: a refresh token, a trusted device and an e-mailed
 * one-time challenge. Each gets a new random Guid Id when it is constructed, and each keeps a hash
 * string and UTC timestamps.
 */
namespace Norvalix.Core.Entities;

public class RefreshToken
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid UserId { get; set; }
    public string TokenHash { get; set; } = "";
    public DateTimeOffset CreatedAtUtc { get; set; }
    public DateTimeOffset ExpiresAtUtc { get; set; }
    /// <summary>
    /// Nullable, so a token that has not been revoked keeps this empty.
    /// </summary>
    public DateTimeOffset? RevokedAtUtc { get; set; }
}

public class TrustedDevice
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid UserId { get; set; }
    public string TokenHash { get; set; } = "";
    public DateTimeOffset CreatedAtUtc { get; set; }
    public DateTimeOffset LastUsedAtUtc { get; set; }
    public string UserAgent { get; set; } = "";
}

/// <summary>One e-mailed code. UserId is null for a reset asked for an unknown account.</summary>
public class OtpChallenge
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid? UserId { get; set; }
    public string Purpose { get; set; } = "";
    public string? Email { get; set; }
    public string Language { get; set; } = "";
    public DateTimeOffset CreatedAtUtc { get; set; }
    public DateTimeOffset ExpiresAtUtc { get; set; }
    public string CodeHash { get; set; } = "";
    public DateTimeOffset? LastSentAtUtc { get; set; }
    /// <summary>
    /// SendCount and Attempts start at zero on a new challenge, and LastSentAtUtc starts empty.
    /// </summary>
    public int SendCount { get; set; }
    public int Attempts { get; set; }
    /// <summary>
    /// Null until the code has been used.
    /// </summary>
    public DateTimeOffset? UsedAtUtc { get; set; }
}
