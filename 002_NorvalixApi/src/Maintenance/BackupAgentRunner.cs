using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Norvalix.Api.Contracts;
using Norvalix.Licensing.Backup;
using Microsoft.Extensions.Logging;

namespace Norvalix.Api.Maintenance;

/// <summary>
/// Agentin bir yoxlamasının nəticəsi.
/// </summary>
public enum AgentRunResult
{
    /// <summary>Server ünvanı və ya qovluq yazılmayıb.</summary>
    NotConfigured,

    /// <summary>Server əlçatmadır (şəbəkə yoxdur, server düşüb və s.) — növbəti dəfə yenidən soruşulur.</summary>
    Failed,

    /// <summary>Bu kompüter hələ təsdiq edilməyib — server əməliyyatı gözləyir.</summary>
    Pending,

    /// <summary>Serverdə hələ nüsxə yoxdur.</summary>
    NoBackup,

    /// <summary>Son nüsxə artıq qovluqdadır.</summary>
    UpToDate,

    /// <summary>Yeni nüsxə yüklənib çıxarıldı.</summary>
    Downloaded,

    /// <summary>Serverdə bu kompüterin icazəsi ləğv edilib — yenidən qeydiyyat lazımdır.</summary>
    Unauthorized,
}

/// <summary>
/// Agentin bir yoxlaması: lazım olsa serverdə qeydiyyatdan keçir, son nüsxəni yükləyir,
/// yoxlayır, qovluğa qoyur və nəticəni <see cref="BackupAgentConfig"/>-də saxlayır.
/// </summary>
public sealed class BackupAgentRunner(
    BackupAgentConfigFile file,
    TimeProvider time,
    ILogger<BackupAgentRunner> logger)
{
    /// <summary>HttpClient factory-də agentin klientinin adı.</summary>
    public const string HttpClientName = "backup-agent";

    /// <summary>Bir yoxlama aparır və nəticəni qaytarır.</summary>
    public async Task<AgentRunResult> RunOnceAsync(HttpClient client, CancellationToken ct)
    {
        var config = file.Load();
        if (string.IsNullOrWhiteSpace(config.ServerUrl) || string.IsNullOrWhiteSpace(config.Directory))
        {
            logger.LogWarning("Agentin faylında serverin ünvanı və ya qovluq yoxdur: {File}", file.Path);
            return AgentRunResult.NotConfigured;
        }

        // Kimlik və ya açar yoxdursa yenisini yaradırıq.
        if (config.AgentId is null || string.IsNullOrEmpty(config.Secret))
        {
            config.AgentId = Guid.NewGuid();
            // The new identity is saved before any network call, so a failed registration does not
            // create another identity on the next run.
            config.Secret = SecretHash.NewToken();
            file.Save(config);
        }

        // Trimming the trailing slash stops URLs like "host//api/..." when the configured root
        // ends in '/'.
        var server = config.ServerUrl.TrimEnd('/');

        try
        {
            if (string.IsNullOrEmpty(config.Token))
            {
                var response = await RegisterAsync(client, server, config, ct);
                if (response.Token is null)
                {
                    // Pending goes through Save so that a new identity made in RegisterAsync after
                    // a 403 is written to disk.
                    return Save(config, AgentRunResult.Pending);
                }

                config.Token = response.Token;
                file.Save(config);
            }

            return await DownloadAsync(client, server, config, ct);
        }
        catch (Exception ex) when (
            ex is HttpRequestException or IOException or JsonException
               or BackupFormatException or UnauthorizedAccessException
            || ex is TaskCanceledException && !ct.IsCancellationRequested)
        {
            logger.LogWarning("Serverdən nüsxə alınmadı: {Error}", ex.Message);
            return Save(config, AgentRunResult.Failed, ex.Message);
        }
    }

    /// <summary>Serverdə qeydiyyatdan keçir. Server hələ təsdiq etməyibsə cavabda açar olmur.</summary>
    private static async Task<AgentRegisterResponse> RegisterAsync(
        HttpClient client, string server, BackupAgentConfig config, CancellationToken ct)
    {
        using var response = await client.PostAsJsonAsync(
            server + "/api/backup/agents/register",
            new AgentRegisterRequest(config.AgentId!.Value, config.Secret!, Environment.MachineName),
            ct);

        if (response.StatusCode == HttpStatusCode.Forbidden)
        {
            // Server bu kimliyi qəbul etmir — yeni kimlik və açar yaradıb təsdiq gözləyirik.
            config.AgentId = Guid.NewGuid();
            config.Secret = SecretHash.NewToken();
            // The new AgentId and Secret are only in memory here; the Pending Save in RunOnceAsync
            // stores them.
            return new AgentRegisterResponse("pending", null);
        }

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<AgentRegisterResponse>(JsonSerializerOptions.Web, ct)
            ?? throw new JsonException("Boş cavab");
    }

    /// <summary>Son nüsxəni yükləyir, başlığını yoxlayır, qovluğa qoyur və serverə təsdiq göndərir.</summary>
    private async Task<AgentRunResult> DownloadAsync(
        HttpClient client, string server, BackupAgentConfig config, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, server + "/api/backup/agents/latest");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", config.Token);

        // Son nüsxə hələ qovluqdadırsa, server eynisini yenidən göndərməsin.
        var lastId = config.LastBackupId;
        // If-None-Match is sent only while the matching file is still on disk; if it was deleted,
        // the server sends the backup again.
        if (lastId is { Length: > 0 } && HaveLastFile(config))
        {
            request.Headers.IfNoneMatch.Add(new EntityTagHeaderValue($"\"{lastId}\""));
        }

        // ResponseHeadersRead streams the body to disk instead of buffering the whole backup in
        // memory.
        using var response = await client.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, ct);

        switch (response.StatusCode)
        {
            case HttpStatusCode.NoContent:
                return Save(config, AgentRunResult.NoBackup);
            case HttpStatusCode.NotModified:
                return Save(config, AgentRunResult.UpToDate);
            case HttpStatusCode.Unauthorized:
                // Serverdə bu kompüterin icazəsi ləğv edilib — açar silinir və növbəti
                // dəfə eyni kimliklə yenidən qeydiyyat keçilir.
                config.Token = null;
                logger.LogWarning(
                    "Serverdə bu kassa kompüterinin icazəsi ləğv edilib: yenidən qeydiyyat lazımdır.");
                return Save(config, AgentRunResult.Unauthorized);
        }

        response.EnsureSuccessStatusCode();

        var announcedId = response.Headers.TryGetValues("X-Backup-Id", out var ids)
            ? ids.FirstOrDefault()
            : null;

        var directory = config.Directory!;
        Directory.CreateDirectory(directory);
        BackupReadme.Ensure(directory);

        // Fayl əvvəl müvəqqəti adla yazılır və yalnız yoxlamadan sonra əsl adını alır.
        var partial = Path.Combine(
            directory, $"yuklenir-{Guid.NewGuid():N}.oblerel.partial");

        BackupHeader header;
        try
        {
            await using (var output = new FileStream(
                partial, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                bufferSize: 64 * 1024, useAsync: true))
            await using (var body = await response.Content.ReadAsStreamAsync(ct))
            {
                await body.CopyToAsync(output, ct);
                // Flushing to disk before the header is read and the file renamed keeps power loss
                // from leaving a renamed but empty file.
                output.Flush(flushToDisk: true);
            }

            await using (var check = File.OpenRead(partial))
            {
                header = await BackupFile.ReadHeaderAsync(check, ct);
            }

            // The check runs only when the server sent X-Backup-Id; without that header only the
            // file's own header is read.
            if (announcedId is not null && announcedId != header.BackupId)
            {
                throw new IOException(
                    "Yüklənmiş faylın başlığı serverin göstərdiyi nüsxə ilə uyğun deyil.");
            }

            var local = TimeZoneInfo.ConvertTime(header.CreatedAtUtc, time.LocalTimeZone).DateTime;
            // The name comes from the local-time creation moment, so another download of the same
            // backup overwrites it instead of making a duplicate.
            File.Move(partial, Path.Combine(directory, BackupRetention.FileName(local)), overwrite: true);
        }
        catch
        {
            TryDelete(partial);
            throw;
        }

        // Math.Max keeps a KeepCount of 0 or less from deleting the file just downloaded.
        Prune(directory, Math.Max(1, config.KeepCount));

        // These fields are changed only after the file is in place, so a failed download keeps the
        // previous If-None-Match identity.
        config.LastBackupId = header.BackupId;
        config.LastBackupCreatedAtUtc = header.CreatedAtUtc;
        config.LastDownloadAtUtc = time.GetUtcNow();

        // Serverə nüsxənin alındığını bildiririk.
        try
        {
            using var confirm = new HttpRequestMessage(HttpMethod.Post, server + "/api/backup/agents/confirm")
            {
                Content = JsonContent.Create(
                    new AgentConfirmRequest(header.BackupId, header.CreatedAtUtc)),
            };
            confirm.Headers.Authorization = new AuthenticationHeaderValue("Bearer", config.Token);

            // The confirmation status code is not checked; only transport errors are caught, and a
            // timeout or other exception goes to the caller's catch.
            using var ack = await client.SendAsync(confirm, ct);
        }
        catch (HttpRequestException)
        {
            // Təsdiq getməsə də nüsxə artıq qovluqdadır.
        }

        logger.LogInformation(
            "Serverdən yeni nüsxə köçürüldü: {BackupId} ({CreatedAt:O}).",
            header.BackupId, header.CreatedAtUtc);
        return Save(config, AgentRunResult.Downloaded);
    }

    /// <summary>Yoxlamanın nəticəsini fayla yazır.</summary>
    private AgentRunResult Save(BackupAgentConfig config, AgentRunResult result, string? error = null)
    {
        // Gözləyən və uğursuz yoxlama son yoxlama vaxtını yeniləmir ki, agent tezliklə
        // yenidən sınasın.
        if (result is not (AgentRunResult.Pending or AgentRunResult.Failed))
        {
            config.LastCheckAtUtc = time.GetUtcNow();
        }

        config.LastError = error;
        file.Save(config);
        return result;
    }

    private bool HaveLastFile(BackupAgentConfig config)
    {
        if (config.LastBackupCreatedAtUtc is not { } created)
        {
            return false;
        }

        var name = BackupRetention.FileName(TimeZoneInfo.ConvertTime(created, time.LocalTimeZone).DateTime);
        return File.Exists(Path.Combine(config.Directory!, name));
    }

    /// <summary>Qovluqda ən yeni <paramref name="keep"/> nüsxəni saxlayır, köhnələrini silir.</summary>
    private void Prune(string directory, int keep)
    {
        // Only names that BackupRetention can parse are counted; other files, including .partial
        // downloads, are never pruned here.
        var backups = Directory.EnumerateFiles(directory, $"{BackupRetention.FilePrefix}*{BackupRetention.FileExtension}")
            .Select(path => (path, valid: BackupRetention.TryParse(Path.GetFileName(path), out var date), date))
            .Where(entry => entry.valid)
            .OrderByDescending(entry => entry.date);

        // The list is newest first, so skipping keep entries leaves exactly the newest keep files.
        foreach (var (path, _, _) in backups.Skip(keep))
        {
            TryDelete(path);
        }
    }

    /// <summary>Faylı silir; alınmasa xəbərdarlıq yazır.</summary>
    private void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning("Fayl silinmədi ({File}): {Error}", path, ex.Message);
        }
    }
}
