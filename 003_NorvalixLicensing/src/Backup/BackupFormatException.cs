namespace Norvalix.Licensing.Backup;

/// <summary>The file is not a backup, or it is damaged or cut short.</summary>
public sealed class BackupFormatException(string message, Exception? inner = null) : Exception(message, inner);
