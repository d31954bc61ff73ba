namespace Norvalix.Api.Maintenance;

/// <summary>Axını yalnız verilmiş həddə qədər köçürür.</summary>
public static class BoundedCopy
{
    /// <summary>Throws <see cref="BackupErrors.TooLarge"/> as soon as more than <paramref name="maxBytes"/> arrive.</summary>
    public static async Task CopyWithLimitAsync(Stream source, Stream destination, long maxBytes, CancellationToken ct)
    {
        var buffer = new byte[81920];
        long total = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, ct)) > 0)
        {
            total += read;
            if (total > maxBytes) throw BackupErrors.TooLarge(maxBytes);
            await destination.WriteAsync(buffer.AsMemory(0, read), ct);
        }
    }
}
