/*
 * Lets holders of the settings-manage permission connect a Telegram bot and manage the chats
 * linked to it. Saving a token checks its shape with a regex, then asks Telegram for the bot's
 * identity under a ten-second timeout before storing it; switching to a different bot drops the
 * linked chats, pending link codes and polling status. Link codes become a t.me deep link through
 * which a chat binds itself, and linked chats can then be edited, removed or sent a test message.
 * State-changing actions add an audit entry and then save the database context.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Norvalix.Api.Auditing;
using Norvalix.Api.Business;
using Norvalix.Api.Contracts;
using Norvalix.Api.Data;
using Norvalix.Api.Infrastructure;
using Norvalix.Api.Options;
using Norvalix.Api.Telegram;
using Norvalix.Core.Entities;
using Norvalix.Core.Security;

namespace Norvalix.Api.Controllers;

/// <summary>İçdaxili bildiriş kanalı admin əməliyyatları.</summary>
[ApiController]
[Route("api/settings/telegram")]
[Authorize(Policy = Permissions.SettingsManage)]
public sealed partial class TelegramController : ControllerBase
{
    private readonly TelegramSettingsStore _store;
    private readonly TelegramClient _client;
    private readonly TelegramLinkCodes _linkCodes;
    private readonly TelegramPollStatus _pollStatus;
    private readonly TelegramMessages _messages;
    private readonly CompanySettingsStore _company;
    private readonly AuditLogger _audit;
    private readonly NorvalixDbContext _db;
    private readonly IOptions<NorvalixOptions> _options;
    private readonly ILogger<TelegramController> _logger;

    public TelegramController(
        TelegramSettingsStore store,
        TelegramClient client,
        TelegramLinkCodes linkCodes,
        TelegramPollStatus pollStatus,
        TelegramMessages messages,
        CompanySettingsStore company,
        AuditLogger audit,
        NorvalixDbContext db,
        IOptions<NorvalixOptions> options,
        ILogger<TelegramController> logger)
    {
        _store = store;
        _client = client;
        _linkCodes = linkCodes;
        _pollStatus = pollStatus;
        _messages = messages;
        _company = company;
        _audit = audit;
        _db = db;
        _options = options;
        _logger = logger;
    }

    [HttpGet]
    public async Task<TelegramStatusDto> Get(CancellationToken ct)
        => ToDto(await _store.GetAsync(ct));

    [HttpPut]
    public async Task<IActionResult> SaveToken(TelegramTokenRequest request, CancellationToken ct)
    {
        // A missing token becomes empty, which fails the format check and returns the
        // invalid-token problem without contacting Telegram.
        var token = request.BotToken?.Trim() ?? "";
        if (!TokenFormat().IsMatch(token))
            return InvalidToken();

        TgUser me;
        try
        {
            // Linked to the request token so a client abort still cancels, but capped at
            // SendTimeout so an unreachable server cannot hold the request open.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(SendTimeout);
            me = await _client.GetMeAsync(token, timeout.Token);
        }
        // 401/404 — token yanlışdır; qalan xətalar bağlantı/server xətası sayılır.
        catch (TelegramApiException apiError) when (apiError.StatusCode is 401 or 404)
        {
            return InvalidToken();
        }
        catch (Exception error) when (TelegramClient.IsTelegramError(error)
                                      || error is OperationCanceledException && !ct.IsCancellationRequested)
        {
            // Reached for Telegram client errors and for a cancellation the caller did not
            // request, which here means the timeout fired; if the request itself was cancelled,
            // the exception propagates instead.
            _logger.LogWarning(error, "Telegram botunun tokeni yoxlanmadı");
            return ApiProblem.Create(StatusCodes.Status502BadGateway,
                "Telegram-a qoşulmaq mümkün olmadı", "İnternet bağlantısını yoxlayıb yenidən cəhd edin.",
                "telegram_unreachable");
        }

        if (!me.IsBot)
            return InvalidToken();

        var current = await _store.GetAsync(ct);
        // Captured before the update so the reset check and the audit Replaced flag reflect
        // whether the bot identity changed.
        var previousBotId = current.BotId;

        // Same bot id: only the token and display names are refreshed and linked chats are kept; a
        // different bot starts a fresh config with an empty chat list.
        var updated = await _store.UpdateAsync(c =>
            c.BotId == me.Id
                ? c with { BotToken = token, BotUserName = me.Username, BotName = me.FirstName }
                : new TelegramConfig(token, me.Id, me.Username, me.FirstName, []), ct);

        // Bot dəyişsə, köhnə bağlama kodları və sorğu vəziyyəti sıfırlanır.
        if (previousBotId != me.Id)
        {
            _linkCodes.Clear();
            _pollStatus.Reset();
        }

        _audit.Add(AuditActions.TelegramConfigured, entityType: "Telegram",
            details: new { BotUserName = me.Username, Replaced = previousBotId != me.Id });
        await _db.SaveChangesAsync(ct);

        return Ok(ToDto(updated));
    }

    [HttpDelete]
    public async Task<IActionResult> Remove(CancellationToken ct)
    {
        // Also clears link codes and poll status, as the bot-change branch of SaveToken does, so
        // nothing from the removed bot carries over.
        await _store.RemoveAllAsync(ct);
        _linkCodes.Clear();
        _pollStatus.Reset();

        _audit.Add(AuditActions.TelegramRemoved, entityType: "Telegram");
        await _db.SaveChangesAsync(ct);
        return NoContent();
    }

    [HttpPost("link")]
    public async Task<IActionResult> CreateLink(CancellationToken ct)
    {
        var config = await _store.GetAsync(ct);
        // The deep link needs the bot username, so a configured bot without one is treated as not
        // configured.
        if (!config.Configured || string.IsNullOrEmpty(config.BotUserName))
            return NotConfigured();

        var (code, expiresAt) = _linkCodes.Create();
        return Ok(new TelegramLinkResponse(code,
            "https://t.me/" + config.BotUserName + "?start=" + code, expiresAt));
    }

    [HttpPut("chats/{chatId:long}")]
    public async Task<IActionResult> UpdateChat(long chatId, TelegramChatUpdate input, CancellationToken ct)
    {
        // Lowered before the check, so "EN " is accepted and stored as "en".
        var language = input.Language.Trim().ToLowerInvariant();
        if (!Languages.Supported.Contains(language))
            return ApiProblem.Create(StatusCodes.Status400BadRequest,
                "Bu dil dəstəklənmir", null, "unsupported_language");

        // Trimmed and de-duplicated ordinally, so " a" and "a" collapse into one entry while "A"
        // stays separate and then fails the catalogue check.
        var notifications = input.Notifications
            .Select(n => n.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToList();
        if (notifications.Any(n => !TelegramNotifications.All.Contains(n)))
            return ApiProblem.Create(StatusCodes.Status400BadRequest,
                "Bildirişin növü düzgün deyil", null, "validation_failed");

        var existing = await _store.GetAsync(ct);
        if (existing.Chat(chatId) is null)
            throw SettingsController.NotFoundError();

        // Sıra — kataloqdakı kimi.
        var ordered = TelegramNotifications.All.Where(notifications.Contains).ToList();

        var updated = await _store.UpdateAsync(c => c with
        {
            Chats = c.Chats.Select(x => x.ChatId != chatId
                    ? x
                    : x with { Language = language, Notifications = ordered, CanApprove = input.CanApprove })
                .ToList()
        }, ct);
        // Looked up again in the config UpdateAsync returns; if the chat is absent there,
        // not-found is thrown and no audit entry is saved.
        var chat = updated.Chat(chatId) ?? throw SettingsController.NotFoundError();

        _audit.Add(AuditActions.TelegramChatUpdated, entityType: "TelegramChat",
            entityId: chatId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            details: new { chat.Title, chat.Language, chat.Notifications, chat.CanApprove });
        await _db.SaveChangesAsync(ct);

        return Ok(ToDto(chat));
    }

    [HttpDelete("chats/{chatId:long}")]
    public async Task<IActionResult> RemoveChat(long chatId, CancellationToken ct)
    {
        var config = await _store.GetAsync(ct);
        // Read before removal so the title and language are still available for the audit entry
        // and the farewell message.
        var chat = config.Chat(chatId) ?? throw SettingsController.NotFoundError();

        await _store.UpdateAsync(c => c with
        {
            Chats = c.Chats.Where(x => x.ChatId != chatId).ToList()
        }, ct);

        _audit.Add(AuditActions.TelegramChatUnlinked, entityType: "TelegramChat",
            entityId: chatId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            details: new { chat.Title });
        // Saved before the farewell is sent; the send result is ignored, so an unreachable chat
        // still ends in 204.
        await _db.SaveChangesAsync(ct);

        // YALNIZ bu çat susdu — token qaldı, qalan çatlara axın davam edir.
        await TrySendAsync(config.BotToken, chatId, TelegramTexts.For(chat.Language).Unlinked);
        return NoContent();
    }

    [HttpPost("chats/{chatId:long}/test")]
    public async Task<IActionResult> Test(long chatId, CancellationToken ct)
    {
        var config = await _store.GetAsync(ct);
        if (!config.Configured) return NotConfigured();
        var chat = config.Chat(chatId) ?? throw SettingsController.NotFoundError();

        var company = await _company.GetAsync(ct);
        // The test text uses the chat's own language and the company name; a false result from
        // TrySendAsync becomes a 502.
        if (!await TrySendAsync(config.BotToken, chatId, _messages.Test(TelegramTexts.For(chat.Language), company.Name)))
            return ApiProblem.Create(StatusCodes.Status502BadGateway,
                "Telegram mesajı göndərilmədi", "İnternet bağlantısını yoxlayın. Çatda bot bloklanıbsa, botu yenidən başladın (/start).",
                "telegram_send_failed");
        return NoContent();
    }

    private async Task<bool> TrySendAsync(string? token, long chatId, string html)
    {
        try
        {
            // Səhv sazlanmış yol çatmayan ünvanı asılmış gözləyiş kimi göstərməsin.
            using var timeout = new CancellationTokenSource(SendTimeout);
            // Not linked to a request token, so a send is bounded only by SendTimeout.
            await _client.SendMessageAsync(token!, chatId, html, null, timeout.Token);
            return true;
        }
        catch (Exception e) when (TelegramClient.IsTelegramError(e) || e is OperationCanceledException)
        {
            // Telegram errors and any cancellation, including the timeout, become false; other
            // exceptions propagate.
            _logger.LogWarning(e, "Telegram mesajı göndərilmədi (çat {ChatId})", chatId);
            return false;
        }
    }

    /// <summary>
    /// Bot names are withheld while unconfigured, and Failing is reported only for a configured
    /// bot.
    /// </summary>
    private TelegramStatusDto ToDto(TelegramConfig c) => new(
        c.Configured,
        c.Configured ? c.BotUserName : null,
        c.Configured ? c.BotName : null,
        c.Chats.Select(ToDto).ToList(),
        _options.Value.Telegram.PollingEnabled,
        _pollStatus.LastOkAtUtc,
        _pollStatus.LastErrorAtUtc,
        c.Configured && _pollStatus.Failing,
        _store.DefaultLanguage,
        TelegramNotifications.All);

    private static TelegramChatDto ToDto(TelegramChatSettings c) =>
        new(c.ChatId, c.Title, c.Type, c.Language, c.Notifications, c.CanApprove, c.LinkedAtUtc);

    private static ObjectResult InvalidToken() => ApiProblem.Create(
        StatusCodes.Status400BadRequest,
        "Botun tokeni yanlışdır", "Tokeni BotFather-dən tam köçürün (məs. 123456789:AA...).",
        "telegram_token_invalid");

    private static ObjectResult NotConfigured() => ApiProblem.Create(
        StatusCodes.Status400BadRequest,
        "Telegram botu qoşulmayıb", "Əvvəlcə botun tokenini daxil edin.",
        "telegram_not_configured");

    /// <summary>
    /// Accepts 3–20 digits, a colon, then 10–100 letters, digits, underscores or hyphens.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^\d{3,20}:[A-Za-z0-9_-]{10,100}$")]
    private static partial System.Text.RegularExpressions.Regex TokenFormat();

    /// <summary>
    /// Shared by the token check in SaveToken and every message send.
    /// </summary>
    private static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(10);
}
