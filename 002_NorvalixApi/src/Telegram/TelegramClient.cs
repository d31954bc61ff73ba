using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;
using Norvalix.Api.Options;

namespace Norvalix.Api.Telegram;

/// <summary>
/// Thin Telegram Bot API client over a shared <see cref="HttpClient"/>. No SDK —
/// the surface Norvalix needs is a handful of long-poll / send / edit / callback
/// calls, so a typed minimal client keeps the dependency surface small.
/// </summary>
public sealed class TelegramClient
{
    /// <summary>
    /// Bot API fields are snake_case, e.g. ChatId becomes chat_id. Null fields are left out, so a
    /// missing reply markup or callback text sends no key at all.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly HttpClient _http;
    private readonly string _baseUrl;

    public TelegramClient(HttpClient http, IOptions<NorvalixOptions> options)
    {
        _http = http;
        _baseUrl = options.Value.Telegram.ApiBaseUrl.TrimEnd('/');
    }

    /// <summary>
    /// An empty object is still posted, so every method goes through the same POST-with-JSON path.
    /// </summary>
    public Task<TgUser> GetMeAsync(string token, CancellationToken ct)
        => CallAsync<TgUser>(token, "getMe", new { }, ct);

    /// <summary>
    /// Detaches any registered webhook so the long-poll <c>getUpdates</c> path
    /// works: while a webhook is registered Telegram rejects <c>getUpdates</c> with
    /// HTTP 409, which would otherwise spin the poller's loop forever. Called once
    /// when a polling session starts; DropPendingUpdates = false leaves
    /// pending updates queued, so nothing typed while polling was off is dropped.
    /// </summary>
    public Task<bool> DeleteWebhookAsync(string token, CancellationToken ct)
        => CallAsync<bool>(token, "deleteWebhook", new DeleteWebhookParams(false), ct);

    /// <summary>
    /// Long-polls for updates. <paramref name="offset"/> is the next update id to
    /// fetch (acknowledges everything below it); pass <c>null</c> on first use.
    /// </summary>
    public async Task<IReadOnlyList<TgUpdate>> GetUpdatesAsync(
        string token, long? offset, int timeoutSeconds, CancellationToken ct)
        => await CallAsync<List<TgUpdate>>(token, "getUpdates",
            new GetUpdatesParams(offset, timeoutSeconds, ["message", "callback_query"]), ct);

    /// <summary>
    /// Text is sent in HTML parse mode, so callers must escape any user-supplied text. Link
    /// previews are turned off.
    /// </summary>
    public Task<TgMessage> SendMessageAsync(
        string token, long chatId, string html, TgInlineKeyboardMarkup? replyMarkup, CancellationToken ct)
        => CallAsync<TgMessage>(token, "sendMessage", new SendMessageParams(chatId, html, "HTML", new TgLinkPreviewOptions(true), replyMarkup), ct);

    /// <summary>
    /// The result is taken as raw JSON because the API may answer with either a message or a plain
    /// true.
    /// </summary>
    public Task<JsonElement> EditMessageTextAsync(
        string token, long chatId, long messageId, string html, TgInlineKeyboardMarkup? replyMarkup, CancellationToken ct)
        => CallAsync<JsonElement>(token, "editMessageText", new EditMessageTextParams(chatId, messageId, html, "HTML", new TgLinkPreviewOptions(true), replyMarkup), ct);

    public Task<bool> AnswerCallbackQueryAsync(string token, string callbackQueryId, string? text, CancellationToken ct)
        => CallAsync<bool>(token, "answerCallbackQuery", new AnswerCallbackQueryParams(callbackQueryId, text), ct);

    private async Task<T> CallAsync<T>(string token, string method, object payload, CancellationToken ct)
    {
        // The token is part of the URL path, so the URL must not be logged as it stands.
        using var response = await _http.PostAsJsonAsync($"{_baseUrl}/bot{token}/{method}", payload, Json, ct);
        TgResponse<T>? body = null;
        try
        {
            // A non-JSON error body makes body stay null here, and the status code still reaches
            // the exception below.
            body = await response.Content.ReadFromJsonAsync<TgResponse<T>>(Json, ct);
        }
        catch (JsonException)
        {
            // fall through to TelegramApiException below with the non-success status
        }

        // Any failure throws: a non-2xx status, an unreadable body, ok=false, or a null result. So
        // a call whose result is JSON false or an empty list still returns normally, because only
        // null is rejected.
        if (!response.IsSuccessStatusCode || body is null || !body.Ok || body.Result is null)
            throw new TelegramApiException(method, (int)response.StatusCode, body?.Description);

        return body.Result;
    }

    /// <summary>
    /// Whether a Telegram call that failed is a transient infrastructure problem
    /// worth degrading (DNS glitch, reset connection, timeout, 429/5xx) rather than
    /// treated as fatal. A 4xx API error (bad token, bad chat id) is <b>not</b>
    /// transient — the caller should surface that and stop.
    /// </summary>
    public static bool IsTransient(Exception e) =>
        e is HttpRequestException or JsonException ||
        (e is TaskCanceledException tce && tce.InnerException is TimeoutException) ||
        (e is TelegramApiException t && (t.StatusCode == 0 || t.StatusCode == (int)HttpStatusCode.TooManyRequests || t.StatusCode >= 500));

    /// <summary>
    /// Whether a Telegram call failed for a network/Telegram reason (transient
    /// OR a fatal API error such as a rejected token), as distinct from a local
    /// database problem. Used to keep the Telegram link screen open and show the
    /// message instead of capturing a valid token and failing on a local write.
    /// </summary>
    public static bool IsTelegramError(Exception e) =>
        e is HttpRequestException or TelegramApiException or JsonException ||
        (e is TaskCanceledException tce && tce.InnerException is TimeoutException);

    private sealed record DeleteWebhookParams(bool DropPendingUpdates);

    /// <summary>
    /// AllowedUpdates limits delivery to messages and button presses, so other update kinds never
    /// reach the caller.
    /// </summary>
    private sealed record GetUpdatesParams(long? Offset, int Timeout, IReadOnlyList<string> AllowedUpdates);

    private sealed record SendMessageParams(
        long ChatId,
        string Text,
        string ParseMode,
        TgLinkPreviewOptions LinkPreviewOptions,
        TgInlineKeyboardMarkup? ReplyMarkup);

    private sealed record EditMessageTextParams(
        long ChatId,
        long MessageId,
        string Text,
        string ParseMode,
        TgLinkPreviewOptions LinkPreviewOptions,
        TgInlineKeyboardMarkup? ReplyMarkup);

    private sealed record AnswerCallbackQueryParams(string CallbackQueryId, string? Text);
}

/// <summary>
/// StatusCode is the HTTP status of the response. IsTransient treats a value of 0, 429 or 500 and
/// above as retryable.
/// </summary>
public sealed class TelegramApiException(string method, int statusCode, string? description)
    : Exception($"Telegram {method} failed ({statusCode}): {description ?? "unknown error"}")
{
    public int StatusCode { get; } = statusCode;
}
