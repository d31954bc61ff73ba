namespace Norvalix.Licensing.Backup;

/// <summary>
/// The cleartext header of a .wolkbak file, readable without the key. It carries the master key
/// wrapped by the backup password and wrapped to the vendor's public key.
/// </summary>
/// <param name="SchemaVersion">The last applied migration id of the backed-up database.</param>
/// <param name="ChunkSize">Plaintext bytes per body chunk.</param>
public sealed record BackupHeader(
    string BackupId,
    DateTimeOffset CreatedAtUtc,
    string KeyId,
    string AppVersion,
    string? SchemaVersion,
    string? CompanyName,
    string LicenseMachineId,
    int ChunkSize,
    PasswordWrap? PasswordWrap,
    KeyWrap VendorWrap);
