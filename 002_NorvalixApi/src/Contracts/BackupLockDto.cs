namespace Norvalix.Api.Contracts;

/// <summary>Estado de bloqueo de un backup.</summary>
public sealed record BackupLockDto(
    int Failures,
    int AttemptsLeft,
    DateTimeOffset? LockedUntilUtc,
    bool Blocked);
