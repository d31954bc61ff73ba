/*
 * Sends license-server requests as JSON POSTs through one named HttpClient and turns each outcome
 * into a typed response or a BusinessException. The requests are trial, activation, check, backup
 * recovery and recovery status. Each public call passes a path and an error mapper to the shared
 * SendAsync, which checks configuration, posts, and then branches on the HTTP status. A success
 * body is parsed by ReadResponseAsync. A failure body is reduced to its "code" field by
 * ReadProblemCodeAsync and handed to the mapper. Configure sets up the named client, and the send
 * methods use relative paths that depend on the base address it sets. The support lookup is a
 * separate GET that turns failures into null instead of throwing.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Options;
using Norvalix.Api.Business;
using Norvalix.Api.Infrastructure;
using Norvalix.Api.Maintenance;
using Norvalix.Api.Options;
using Norvalix.Licensing.Online;

namespace Norvalix.Api.Licensing;

/// <summary>
/// Lisenziya serveri (daldabex-license) HTTP çağırışçısı: aktivləşmə, sınaq, hesabın yoxlanması,
/// backup bərpası və dəstək əlaqəsi. Bütün çağırışlar <see cref="HttpClientName"/> adlı müştəri ilə edilir.
/// </summary>
public sealed class LicenseServerClient(
    IHttpClientFactory httpClients,
    IOptionsMonitor<NorvalixOptions> options,
    ILogger<LicenseServerClient> logger)
{
    /// <summary>Named HttpClient adı.</summary>
    public const string HttpClientName = "license-server";

    /// <summary>Lisenziya serveri sorğularının ümumi gözləmə müddəti.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// The options are re-read on every access, so a changed URL counts at once, but the client's
    /// base address comes only from Configure.
    /// </summary>
    public bool IsConfigured => ServerUri(options.CurrentValue) is not null;

    /// <summary>
    /// All three license calls share the mapping in SendAsync&lt;TRequest&gt;; for example, a
    /// "trial_used" code becomes LicenseErrors.TrialUsed().
    /// </summary>
    public Task<OnlineLicenseResponse> TrialAsync(TrialRequest request, CancellationToken ct)
        => SendAsync("/api/v1/trial", request, ct);

    public Task<OnlineLicenseResponse> ActivateAsync(ActivateRequest request, CancellationToken ct)
        => SendAsync("/api/v1/activate", request, ct);

    public Task<OnlineLicenseResponse> CheckAsync(CheckRequest request, CancellationToken ct)
        => SendAsync("/api/v1/check", request, ct);

    /// <summary>
    /// The backup-recovery calls use RecoveryError instead, which can also map a bare status code
    /// when the body carries no code.
    /// </summary>
    public Task<BackupRecoveryResponse> RequestBackupRecoveryAsync(BackupRecoveryRequest request,
        CancellationToken ct)
        => SendAsync<BackupRecoveryRequest, BackupRecoveryResponse>(
            "/api/v1/backup-recovery", request, RecoveryError, ct);

    public Task<BackupRecoveryResponse> BackupRecoveryStatusAsync(BackupRecoveryStatusRequest request,
        CancellationToken ct)
        => SendAsync<BackupRecoveryStatusRequest, BackupRecoveryResponse>(
            "/api/v1/backup-recovery/status", request, RecoveryError, ct);

    /// <summary>
    /// Onlayn dəstək əlaqəsini qısa gözləmə ilə alır. Bütün xəta və zaman aşımları boş cavaba çevrilir.
    /// </summary>
    public async Task<SupportContacts?> GetSupportAsync(TimeSpan timeout, CancellationToken ct)
    {
        // Unlike SendAsync, which throws when the server is unconfigured, this returns null
        // without any network call.
        if (!IsConfigured)
        {
            return null;
        }

        // Linking to the caller's token keeps caller cancellation working, while CancelAfter adds
        // the short local limit; whichever of this limit or the client's Timeout ends first stops
        // the call.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutSource.CancelAfter(timeout);
        // Timeouts are swallowed only when the caller's token is not cancelled, so a real caller
        // cancellation still propagates as OperationCanceledException.
        try
        {
            using var response = await httpClients.CreateClient(HttpClientName)
                .GetAsync("/api/v1/support", timeoutSource.Token);
            // A non-success status yields null rather than an error, just like a failed request.
            return response.IsSuccessStatusCode
                ? await response.Content.ReadFromJsonAsync<SupportContacts>(
                    OnlineProtocol.Json, timeoutSource.Token)
                : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or NotSupportedException
                                   || ex is OperationCanceledException && !ct.IsCancellationRequested)
        {
            logger.LogInformation("Dəstək əlaqəsi alınmadı: {Error}", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// A known code wins over the status. A 404 with code "backup_recovery_unavailable" gives
    /// RecoveryUnavailableError, while a 404 with no code gives RecoveryNotFoundError. A 429
    /// carries retryAfterSeconds only when RetryAfter can compute it. Unmatched statuses are logged
    /// with the request path, or "?" if none is known.
    /// </summary>
    private BusinessException RecoveryError(HttpResponseMessage response, string? code)
        => code switch
        {
            "backup_recovery_unavailable" => BackupErrors.RecoveryUnavailableError(),
            "backup_recovery_not_found" => BackupErrors.RecoveryNotFoundError(),
            _ => response.StatusCode switch
            {
                HttpStatusCode.BadRequest => BackupErrors.RecoveryInvalidError(),
                HttpStatusCode.NotFound => BackupErrors.RecoveryNotFoundError(),
                HttpStatusCode.TooManyRequests => new BusinessException(
                    429,
                    "too_many_requests",
                    "Çox sorğu göndərilib. Bir az sonra yenidən cəhd edin.",
                    RetryAfter(response) is { } retryAfter
                        ? new Dictionary<string, object?> { ["retryAfterSeconds"] = retryAfter }
                        : null),
                HttpStatusCode.ServiceUnavailable => BackupErrors.RecoveryUnavailableError(),
                _ => UnexpectedStatus(response,
                                      response.RequestMessage?.RequestUri?.AbsolutePath ?? "?",
                                      code),
            },
        };

    /// <summary>
    /// Retry-After is either a delta or an absolute date. A delta of 2.3 s gives 3. A date 10.2 s
    /// ahead gives 11. A date already past is clamped to 1, but a zero delta returns 0. A missing
    /// header gives null.
    /// </summary>
    private static int? RetryAfter(HttpResponseMessage response)
    {
        if (response.Headers.RetryAfter?.Delta is { } delta)
        {
            return (int)Math.Ceiling(delta.TotalSeconds);
        }

        return response.Headers.RetryAfter?.Date is { } date
            ? Math.Max(1, (int)Math.Ceiling((date - DateTimeOffset.UtcNow).TotalSeconds))
            : null;
    }

    /// <summary>
    /// Named HttpClient-i qurur: baza ünvanı, gözləmə müddəti və User-Agent.
    /// </summary>
    public static void Configure(IServiceProvider services, HttpClient client)
    {
        // The options are read once per client setup; an invalid URL leaves BaseAddress unset, and
        // the send methods check IsConfigured before posting a relative path.
        var server = services.GetRequiredService<IOptionsMonitor<NorvalixOptions>>().CurrentValue;
        if (ServerUri(server) is { } uri)
        {
            client.BaseAddress = uri;
        }

        // The same limit covers every call on this client; its expiry surfaces as
        // TaskCanceledException, which SendAsync reports as unreachable.
        client.Timeout = Timeout;
        client.DefaultRequestHeaders.UserAgent.ParseAdd($"DaldaBex/{AppInfo.Version}");
    }

    /// <summary>Ünvan konfiqurasiya olunubsa və http/https-dirsə — onu, əks halda null qaytarır.</summary>
    private static Uri? ServerUri(NorvalixOptions options)
        => Uri.TryCreate(options.LicenseServerUrl?.Trim(), UriKind.Absolute, out var uri)
           && uri.Scheme is "http" or "https"
            ? uri
            : null;

    /// <summary>
    /// The path is captured by the mapper lambda so that UnexpectedStatus can log which endpoint
    /// failed.
    /// </summary>
    private Task<OnlineLicenseResponse> SendAsync<TRequest>(string path, TRequest body,
        CancellationToken ct)
        => SendAsync<TRequest, OnlineLicenseResponse>(path, body, (response, code) => code switch
        {
            "license_key_invalid" => LicenseErrors.KeyInvalid(),
            "license_key_not_found" => LicenseErrors.KeyNotFound(),
            "trial_used" => LicenseErrors.TrialUsed(),
            "too_many_requests" => LicenseErrors.TooManyRequests(),
            _ => UnexpectedStatus(response, path, code),
        }, ct);

    /// <summary>
    /// Each failure, including transport errors, timeouts, bad statuses and unreadable bodies, ends
    /// as a BusinessException; only the caller's own cancellation passes through unchanged.
    /// </summary>
    private async Task<TResponse> SendAsync<TRequest, TResponse>(string path, TRequest body,
        Func<HttpResponseMessage, string?, BusinessException> onError, CancellationToken ct)
        where TResponse : class
    {
        if (!IsConfigured)
        {
            throw LicenseErrors.OnlineDisabled();
        }

        var client = httpClients.CreateClient(HttpClientName);

        HttpResponseMessage response;
        try
        {
            response = await client.PostAsJsonAsync(path, body, OnlineProtocol.Json, ct);
        }
        catch (HttpRequestException ex)
        {
            // Yol yoxdur (DNS, rədd, proksi əlçatmaz).
            logger.LogWarning("Lisenziya serverinə qoşulmaq olmadı ({Path}): {Error}", path, ex.Message);
            throw LicenseErrors.Unreachable();
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reaching here means the client's Timeout fired rather than the caller cancelling,
            // since the filter excludes a cancelled caller token.
            logger.LogWarning("Lisenziya serveri {Timeout} saniyə ərzində cavab vermədi ({Path}).",
                              Timeout.TotalSeconds, path);
            throw LicenseErrors.Unreachable();
        }

        // The response is disposed only after the body is read or the mapper has run, so the
        // mapper can still inspect headers such as Retry-After.
        using (response)
        {
            if (response.IsSuccessStatusCode)
            {
                // A success status with an unreadable body still fails, as ServerError.
                return await ReadResponseAsync<TResponse>(response, path, ct);
            }

            // 404 kimi ümumi cavablarda gövdə API konverti olmaya bilər; o halda kod null olur
            // və xəta çevricisinə elə ötürülür.
            var code = await ReadProblemCodeAsync(response, ct);
            // The mapper builds the exception and this method throws it, so a mapper that returns
            // is never treated as success.
            throw onError(response, code);
        }
    }

    private async Task<TResponse> ReadResponseAsync<TResponse>(HttpResponseMessage response,
        string path, CancellationToken ct)
        where TResponse : class
    {
        try
        {
            var parsed = await response.Content.ReadFromJsonAsync<TResponse>(OnlineProtocol.Json, ct);
            // A literal JSON null body parses to null and falls through to ServerError, like a
            // parse failure.
            if (parsed is not null)
            {
                return parsed;
            }
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or HttpRequestException)
        {
            logger.LogWarning("Lisenziya serverinin cavabı oxunmadı ({Path}): {Error}", path, ex.Message);
        }

        // Uyğunsuz/anlaşılmaz cavab — ümumi «server xətası» halı.
        throw LicenseErrors.ServerError();
    }

    /// <summary>Xəta cavabından <c>code</c> sahəsi; gövdə JSON obyekt deyilsə və ya sahə yoxdursa, null.</summary>
    private static async Task<string?> ReadProblemCodeAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            // The whole body is read as text; a non-JSON body throws JsonException and gives null,
            // and a non-string "code" such as a number also gives null.
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("code", out var code)
                && code.ValueKind == JsonValueKind.String
                ? code.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Logs the numeric status and the code, with "-" when there is none, then returns the generic
    /// server error so callers see a single failure kind.
    /// </summary>
    private BusinessException UnexpectedStatus(HttpResponseMessage response, string path, string? code)
    {
        logger.LogWarning("Lisenziya serveri gözlənilməz cavab qaytardı ({Path}): HTTP {Status}, kod {Code}.",
                          path, (int)response.StatusCode, code ?? "-");
        return LicenseErrors.ServerError();
    }
}
