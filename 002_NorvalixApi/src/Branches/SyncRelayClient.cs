/*
 * Sends requests to the sync relay and turns every outcome into either a typed response or a
 * BusinessException. Each public endpoint method names a path and passes its request to SendAsync,
 * which posts it as JSON through a named HttpClient. A readable success body is returned.
 * Transport failures and timeouts become an unreachable error, and an unreadable or null body
 * becomes a server error. Failure responses go to ErrorAsync, which keeps the relay's status and
 * code only for codes in KnownCodes. It maps an unlisted 429 to a fixed too_many_requests error,
 * and logs everything else and reports it as a server error.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Norvalix.Api.Business;
using Norvalix.Api.Licensing;
using Norvalix.Licensing.Online;

namespace Norvalix.Api.Branches;

/// <summary>
/// Relay ilə danışan client. Relay-ə gedən hər şey bu sinifdən keçir və relay xətası
/// <see cref="BusinessException"/>-a çevrilir.
/// </summary>
public sealed class SyncRelayClient
{
    /// <summary>
    /// SendAsync passes this name to CreateClient, so the client's base address and timeout come
    /// from whatever was registered under the same name.
    /// </summary>
    public const string HttpClientName = "sync-relay";
    /// <summary>
    /// Besides setting the client timeout in Configure, this value appears in the timeout log
    /// message in SendAsync, so changing it changes both.
    /// </summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(120);

    /// <summary>Relay-in qaytardığı və olduğu kimi <see cref="BusinessException"/>-a ötürülən kodlar.</summary>
    private static readonly HashSet<string> KnownCodes =
    [
        // Abunə
        "sync_not_allowed",

        // İşə salınma
        "sync_not_joined",
        "sync_not_head_office",
        "sync_no_head_office",
        "sync_already_joined",

        // Mesaj
        "sync_invalid_recipient",
        "sync_too_many_messages",
        "sync_message_too_large",
        "sync_batch_too_large",

        // Kvota
        "sync_daily_quota_exceeded",

        // Qoşulma tələbi
        "sync_join_request_not_found",
        "sync_join_request_not_pending",

        // Protokol
        "license_key_invalid",
        "validation_failed",
        "too_many_requests"
    ];

    private readonly IHttpClientFactory _httpClients;
    private readonly LicenseServerClient _server;
    private readonly ILogger<SyncRelayClient> _logger;

    public SyncRelayClient(IHttpClientFactory httpClients, LicenseServerClient server, ILogger<SyncRelayClient> logger)
    {
        _httpClients = httpClients;
        _server = server;
        _logger = logger;
    }

    /// <summary>Lisensiya serveri client-i təyin edilibsə.</summary>
    public bool IsConfigured => _server.IsConfigured;

    /// <summary>
    /// Reuses the license server client's setup for the relay client and then replaces only the
    /// timeout.
    /// </summary>
    public static void Configure(IServiceProvider services, HttpClient client)
    {
        // Lisensiya serveri client-i ilə eyni qayda, yalnız timeout fərqlidir.
        LicenseServerClient.Configure(services, client);
        // This must come after LicenseServerClient.Configure so that any timeout that call sets is
        // overwritten.
        client.Timeout = Timeout;
    }

    // --- Endpoint-lər. Hamısı eyni SendAsync-dən keçir. ---

    public Task<SyncMeResponse> MeAsync(SyncAuthRequest request, CancellationToken ct)
        => SendAsync<SyncMeResponse>(SyncProtocol.MePath, request, ct);

    public Task<SyncPushResponse> PushAsync(SyncPushRequest request, CancellationToken ct)
        => SendAsync<SyncPushResponse>(SyncProtocol.PushPath, request, ct);

    public Task<SyncPullResponse> PullAsync(SyncPullRequest request, CancellationToken ct)
        => SendAsync<SyncPullResponse>(SyncProtocol.PullPath, request, ct);

    public Task<SyncAckResponse> AckAsync(SyncAckRequest request, CancellationToken ct)
        => SendAsync<SyncAckResponse>(SyncProtocol.AckPath, request, ct);

    public Task<SyncJoinResponse> JoinAsync(SyncJoinRequest request, CancellationToken ct)
        => SendAsync<SyncJoinResponse>(SyncProtocol.JoinPath, request, ct);

    public Task<SyncJoinStatusResponse> JoinStatusAsync(SyncJoinStatusRequest request, CancellationToken ct)
        => SendAsync<SyncJoinStatusResponse>(SyncProtocol.JoinStatusPath, request, ct);

    public Task<SyncJoinRequestsResponse> JoinRequestsAsync(SyncAuthRequest request, CancellationToken ct)
        => SendAsync<SyncJoinRequestsResponse>(SyncProtocol.JoinRequestsPath, request, ct);

    /// <summary>
    /// The request id is built into the path. The body still carries the authentication fields.
    /// </summary>
    public Task<SyncJoinDecisionResponse> ApproveAsync(string requestId, SyncApproveJoinRequest request, CancellationToken ct)
        => SendAsync<SyncJoinDecisionResponse>(SyncProtocol.JoinApprovePath(requestId), request, ct);

    public Task<SyncJoinDecisionResponse> RejectAsync(string requestId, SyncAuthRequest request, CancellationToken ct)
        => SendAsync<SyncJoinDecisionResponse>(SyncProtocol.JoinRejectPath(requestId), request, ct);

    /// <summary>
    /// Relay-ə sorğu göndərir və uğurlu cavabı verir. Bütün xətalar burada <see cref="BusinessException"/>-a çevrilir —
    /// çağırana heç vaxt ham <see cref="HttpRequestException"/> çatmır.
    /// </summary>
    private async Task<TResponse> SendAsync<TResponse>(string path, object body, CancellationToken ct)
        where TResponse : class
    {
        // This check runs before a client is created, so no network call happens when the license
        // server client has no configuration.
        if (!IsConfigured)
            throw LicenseErrors.OnlineDisabled();

        var client = _httpClients.CreateClient(HttpClientName);
        HttpResponseMessage response;

        try
        {
            // Because body is typed as object, it is serialized by its runtime type with the
            // shared protocol options.
            response = await client.PostAsJsonAsync(path, body, OnlineProtocol.Json, ct);
        }
        catch (HttpRequestException ex)
        {
            _logger.LogInformation("Relay-ə qoşulmaq olmadı ({Path}): {Error}", path, ex.Message);
            throw LicenseErrors.Unreachable();
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // An HttpClient timeout surfaces as TaskCanceledException. The filter above handles it
            // only when the caller's token was not cancelled, so a real caller cancellation
            // propagates unchanged.
            _logger.LogWarning("Relay {Timeout} saniyə ərzində cavab vermədi ({Path}).", Timeout.TotalSeconds, path);
            throw LicenseErrors.Unreachable();
        }

        // The response is disposed on every path after a successful send, including when the
        // exception built by ErrorAsync is thrown.
        using (response)
        {
            if (response.IsSuccessStatusCode)
            {
                try
                {
                    var result = await response.Content.ReadFromJsonAsync<TResponse>(OnlineProtocol.Json, ct);
                    // A body of literal JSON null deserializes to null and falls through to the
                    // server error below, just like an unreadable body.
                    if (result is not null)
                        return result;
                }
                catch (Exception ex) when (ex is JsonException or NotSupportedException or HttpRequestException)
                {
                    _logger.LogWarning("Relay-in cavabı oxunmadı ({Path}): {Error}", path, ex.Message);
                }

                throw LicenseErrors.ServerError();
            }

            // ErrorAsync returns the exception instead of throwing it, so the throw happens here
            // inside the using block.
            throw await ErrorAsync(response, path, ct);
        }
    }

    /// <summary>
    /// Relay-in xəta cavabını <see cref="BusinessException"/>-a çevirir. Tanınan kod, başlıq və əlavə sahələr
    /// (`reason`, `index`, `retryAfterSeconds`) olduğu kimi ötürülür.
    /// </summary>
    private async Task<BusinessException> ErrorAsync(HttpResponseMessage response, string path, CancellationToken ct)
    {
        string? code = null;
        string? title = null;
        var extra = new Dictionary<string, object?>();

        try
        {
            // An empty or non-JSON body makes Parse throw JsonException, which is swallowed below
            // and leaves code and title null.
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            var root = document.RootElement;

            // Only an object root is read. An array or string root leaves every field unset, so
            // the response can only end as a 429 or a server error.
            if (root.ValueKind == JsonValueKind.Object)
            {
                code = Text(root, "code");
                title = Text(root, "title");

                if (Text(root, "reason") is { } reason)
                    extra["reason"] = reason;
                // Only integers that fit in Int32 are kept. For example, 3 gives 3, while 3.5 or
                // "3" are skipped.
                if (root.TryGetProperty("index", out var index) && index.TryGetInt32(out var i))
                    extra["index"] = i;
            }
        }
        catch (JsonException)
        {
            // Relay JSON qaytarmayıb — kod olmadan davam edirik.
        }

        // Retry-After başlığı varsa, hansı kod olursa olsun cavaba əlavə olunur.
        static int? RetryAfterSeconds(HttpResponseMessage r)
        {
            // The delta is rounded up, so 1.2 seconds becomes 2.
            if (r.Headers.RetryAfter?.Delta is { } delta)
                return (int)Math.Ceiling(delta.TotalSeconds);

            // The time to the date is rounded up and floored at 1, so a date already in the past
            // still yields 1 second.
            if (r.Headers.RetryAfter?.Date is { } date)
                return Math.Max(1, (int)Math.Ceiling((date - DateTimeOffset.UtcNow).TotalSeconds));

            return null;
        }

        // This is added before the code is classified, so both the known-code and the 429
        // exceptions carry it. The server-error path below drops it.
        if (RetryAfterSeconds(response) is { } seconds)
            extra["retryAfterSeconds"] = seconds;

        // Tanınan kod relay-in HTTP statusu ilə olduğu kimi ötürülür.
        if (code is not null && KnownCodes.Contains(code))
            return new BusinessException((int)response.StatusCode, code, title ?? "Relay sorğunu qəbul etmədi", extra.Count > 0 ? extra : null);

        // This is reached only when the code is missing or not listed. A 429 still gets a
        // dedicated code and message instead of a generic server error.
        if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
            return new BusinessException(429, "too_many_requests",
                "Çox sorğu göndərilib. Bir az sonra yenidən cəhd edin.", extra.Count > 0 ? extra : null);

        // A missing code is logged as "-".
        _logger.LogWarning("Relay gözlənilməz cavab qaytardı ({Path}): HTTP {Status}, kod {Code}.", path, (int)response.StatusCode, code ?? "-");
        return LicenseErrors.ServerError();
    }

    /// <summary>
    /// Returns null when the property is absent or not a string. For example, a numeric "code": 42
    /// gives null, so the error counts as unknown.
    /// </summary>
    private static string? Text(JsonElement root, string name)
        => root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String ? element.GetString() : null;
}
