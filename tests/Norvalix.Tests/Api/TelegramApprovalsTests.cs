/*
 * Tests POS approval requests and the Telegram bot against a bot API server process started from
 * telegram_api.py on TelegramPort. One fixture keeps a single program, that server and a movable
 * clock for all tests here, so saved settings, linked chats and the sent-message list carry over
 * from test to test. Tests reach controllers directly through app.Call and Act, routed POST
 * endpoints with their MVC filters through PostRoutedAsync, and the bot server through its /_user
 * endpoints, which post user messages or button presses and list what the bot sent. Waits poll
 * that list every 100 ms for up to eight seconds.
 */
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Norvalix.Api.Approvals;
using Norvalix.Api.Business;
using Norvalix.Api.Contracts;
using Norvalix.Api.Controllers;
using Norvalix.Api.Data;
using Norvalix.Api.Telegram;
using Norvalix.Core.Entities;
using Norvalix.Core.Security;
using Xunit;

namespace Norvalix.Tests.Api;

/// <summary>
/// The program pointed at the Telegram Bot API stand-in, with short send retries and a clock the
/// tests can move forward.
/// </summary>
public sealed class TelegramApprovalsApp() : NorvalixApp("norvalix_test_telegram")
{
    /// <summary>
    /// Registered as the program's TimeProvider below, so setting Ahead moves the program's time
    /// without waiting; tests set it back to zero because the fixture is shared.
    /// </summary>
    public MovableClock Clock { get; } = new();
    /// <summary>
    /// A field initializer, so the server process starts when the fixture is built, before any
    /// test, and runs until Dispose.
    /// </summary>
    private readonly Stub _stub = StartStub("telegram_api.py", TelegramPort);
    /// <summary>
    /// Set once the server process is disposed, so a second Dispose call leaves it alone.
    /// </summary>
    private bool _stopped;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        // Sends every Bot API call the program makes to the server started above.
        builder.UseSetting("Norvalix:Telegram:ApiBaseUrl", $"http://127.0.0.1:{TelegramPort}");
        // Keeps the pause between send retries far below the eight-second limit in WaitAsync.
        builder.UseSetting("Norvalix:Telegram:RetryDelayMilliseconds", "50");
        // ConfigureTestServices runs after the program's own registrations, so this singleton
        // replaces the default TimeProvider.
        builder.ConfigureTestServices(s => s.AddSingleton<TimeProvider>(Clock));
    }

    protected override void Dispose(bool disposing)
    {
        // The program host is torn down before the server it sends to.
        base.Dispose(disposing);
        // The factory can call this twice (DisposeAsync, then Dispose).
        if (!disposing || _stopped) return;
        // Marked before the dispose call, so the second call returns at the guard above.
        _stopped = true;
        _stub.Dispose();
    }
}

/// <summary>System time, plus an offset a test sets to jump ahead.</summary>
public sealed class MovableClock : TimeProvider
{
    /// <summary>
    /// Added to every GetUtcNow reading; zero means plain system time. Example: Timeout plus one
    /// minute makes a fresh approval look older than its timeout.
    /// </summary>
    public TimeSpan Ahead { get; set; }
    /// <summary>
    /// Only GetUtcNow is shifted; GetTimestamp and timers keep the base behaviour.
    /// </summary>
    public override DateTimeOffset GetUtcNow() => base.GetUtcNow() + Ahead;
}

public sealed class TelegramApprovalsTests(TelegramApprovalsApp app) : IClassFixture<TelegramApprovalsApp>
{
    /// <summary>
    /// Saved by LinkChatAsync each time; the bad-token test expects other shapes to be refused.
    /// </summary>
    private const string Token = "123456789:TESTtoken_abcdefghij";
    /// <summary>
    /// Static, so all tests share one client for the server's /_user endpoints on the port the
    /// fixture's server listens on.
    /// </summary>
    private static readonly HttpClient Stub = new() { BaseAddress = new($"http://127.0.0.1:{NorvalixApp.TelegramPort}") };

    // ---- job 11: POS control and approvals ----

    [Fact]
    public async Task Pos_control_switches_are_saved_read_back_and_the_percent_is_checked()
    {
        var (client, admin) = await app.AdminAsync();
        // A zero percent is refused with invalid_percent.
        Assert.Equal("400 invalid_percent", (await Act<ApprovalsController>(admin, c => c.PutControl(Control(0m), default))).Outcome);

        // 12.346 is read back as 12.35 below, so the percent is stored rounded to two decimal
        // places.
        Assert.Equal("200", (await Act<ApprovalsController>(admin, c => c.PutControl(Control(12.346m), default))).Outcome);
        var read = await NorvalixApp.Json(await client.GetAsync("/api/settings/pos-control"));
        // Control sets only its fifth and sixth switches to true; they come back as returns and
        // discountEnabled.
        Assert.True(read.GetProperty("returns").GetBoolean());
        Assert.True(read.GetProperty("discountEnabled").GetBoolean());
        Assert.Equal(12.35m, read.GetProperty("discountPercent").GetDecimal());
    }

    [Fact]
    public async Task Approval_is_requested_approved_with_a_managers_password_and_cancelled()
    {
        var (client, admin) = await app.AdminAsync();
        // The admin's claims minus pos.approve, so Create leaves the request pending instead of
        // approving it at once.
        var cashier = WithoutApprove(admin);
        var id = await RequestAsync(cashier, ApprovalKind.Return);
        // Read over HTTP with the admin's client, not as the cashier.
        Assert.Equal("pending", (await NorvalixApp.Json(await client.GetAsync($"/api/approvals/{id}"))).GetProperty("status").GetString());

        // Called as the cashier: the name and password in the body, not the caller, decide who
        // approves.
        var wrong = await Act<ApprovalsController>(cashier, c => c.ApproveWithPassword(id, new("admin", "yanlış-parol"), default));
        Assert.Equal("400 invalid_credentials", wrong.Outcome);
        // A wrong password answers as an unknown name does, so the names can't be told apart.
        var unknown = await Act<ApprovalsController>(cashier, c => c.ApproveWithPassword(id, new("yoxdur", "yanlış-parol"), default));
        // Only the extension keys are compared, so both failures must carry the same set of
        // fields.
        Assert.Equal(((ProblemDetails)unknown.Value!).Extensions.Keys, ((ProblemDetails)wrong.Value!).Extensions.Keys);
        var approved = await Act<ApprovalsController>(cashier, c => c.ApproveWithPassword(id, new("admin", NorvalixApp.AdminPassword), default));
        Assert.Equal("200", approved.Outcome);
        var dto = (ApprovalDto)approved.Value!;
        // DecidedVia marks the password path and DecidedBy holds the approver's display name, not
        // the user name typed.
        Assert.Equal((ApprovalStatus.Approved, ApprovalVia.Password, "Baş Admin"), (dto.Status, dto.DecidedVia, dto.DecidedBy));
        // A second approval of the same request answers 409 because it is no longer pending.
        Assert.Equal("409 approval_not_pending", (await Act<ApprovalsController>(cashier, c => c.ApproveWithPassword(id, new("admin", NorvalixApp.AdminPassword), default))).Outcome);

        var other = await RequestAsync(cashier, ApprovalKind.ClearCart);
        // app.Call returns the DTO itself, and business errors come out as BusinessException, as
        // the next line shows.
        Assert.Equal(ApprovalStatus.Cancelled, (await app.Call<ApprovalsController, ApprovalDto>(cashier, c => c.Cancel(other, default))).Status);
        var missing = await Assert.ThrowsAsync<BusinessException>(() => app.Call<ApprovalsController, ApprovalDto>(cashier, c => c.Cancel(Guid.NewGuid(), default)));
        Assert.Equal("approval_not_found", missing.Code);

        // A user who holds pos.approve is not asked: the request is approved at once.
        var own = await Act<ApprovalsController>(admin, c => c.Create(new(ApprovalKind.Return, null, null), default));
        Assert.Equal(ApprovalStatus.Approved, ((ApprovalDto)own.Value!).Status);
    }

    [Fact]
    public async Task Sweeper_expires_an_unanswered_approval_and_edits_its_telegram_message()
    {
        var (client, admin) = await app.AdminAsync();
        // canApprove true makes chat 4001 receive the request with buttons, the message the
        // sweeper must later edit.
        await LinkChatAsync(admin, 4001, "az", canApprove: true);
        var id = await RequestAsync(WithoutApprove(admin), ApprovalKind.DeleteHeld);
        // Kept so the later edit can be matched to this message_id.
        var message = await WaitSentAsync(s => Buttons(s, 4001, id));

        // One minute past ApprovalService.Timeout lets the sweeper's next pass treat the request
        // as expired without the test waiting that long.
        app.Clock.Ahead = ApprovalService.Timeout + TimeSpan.FromMinutes(1);
        try
        {
            // Polls until a sweep has run; WaitAsync fails the test if that takes over eight
            // seconds.
            await WaitAsync(async () =>
                (await NorvalixApp.Json(await client.GetAsync($"/api/approvals/{id}"))).GetProperty("status").GetString() == "expired");
        }
        finally { app.Clock.Ahead = TimeSpan.Zero; }
        // The edit must target the original message, carry the expired mark and have no
        // reply_markup, so the buttons leave the chat.
        await WaitSentAsync(s => Method(s, "editMessageText", 4001)
            && s.GetProperty("message_id").GetInt64() == message.GetProperty("message_id").GetInt64()
            && s.GetProperty("text").GetString()!.Contains('⌛') && !s.TryGetProperty("reply_markup", out _));
    }

    [Fact]
    public async Task Approval_filter_lets_a_large_discount_or_a_return_through_only_with_a_one_use_grant()
    {
        var (_, admin) = await app.AdminAsync();
        // With a 10 percent limit and a price of 10, a 0.5 discount (5 percent) passes and a 5
        // discount (50 percent) needs approval.
        await Act<ApprovalsController>(admin, c => c.PutControl(Control(10m), default));
        var product = await ProductAsync(admin, "Filtr məhsulu", 10m);
        Guid terminal;
        // SingleAsync throws unless the test database holds exactly one POS terminal.
        using (var scope = app.Services.CreateScope())
            terminal = await scope.ServiceProvider.GetRequiredService<NorvalixDbContext>().PosTerminals.Select(t => t.Id).SingleAsync();
        // Opened with a zero float; every sale and return below uses this shift id.
        var shift = await app.Call<PosController, ShiftDto>(admin, c => c.OpenShift(new(terminal, 0m), default));
        // Each call gets a fresh Guid as its first argument, and the cash payment is 10 minus the
        // discount, matching the single discounted line.
        SaleRequest Sale(decimal discount) => new(Guid.NewGuid(), terminal, shift.Id, null,
            [new SaleLineRequest(product, 1m, discount)], 0m, [new PaymentDto(PaymentMethod.Cash, 10m - discount)], null);

        Assert.Equal("200", await PostRoutedAsync(admin, "api/pos/sales", Sale(0.5m)));
        var large = Sale(5m);
        // This same object, with the same id, is posted twice below with the grant.
        Assert.Equal("403 approval_required", await PostRoutedAsync(admin, "api/pos/sales", large));

        // The admin holds pos.approve, so this request is approved at once and its id can be sent
        // as the grant header.
        var grant = await RequestAsync(admin, ApprovalKind.Discount);
        // A discount grant does not open the returns route, which still asks for approval.
        Assert.Equal("403 approval_required", await PostRoutedAsync(admin, "api/pos/returns",
            new ReturnRequest(Guid.NewGuid(), Guid.NewGuid(), terminal, shift.Id, PaymentMethod.Cash, [new(Guid.NewGuid(), 1m)]), grant));
        // The first sale with the grant passes the filter.
        Assert.Equal("200", await PostRoutedAsync(admin, "api/pos/sales", large, grant));
        // The identical sale again also answers 200, yet a new sale with the same grant is refused
        // below, so the grant covers one sale.
        Assert.Equal("200", await PostRoutedAsync(admin, "api/pos/sales", large, grant));
        Assert.Equal("403 approval_required", await PostRoutedAsync(admin, "api/pos/sales", Sale(5m), grant));
    }

    // ---- job 12: Telegram ----

    [Fact]
    public async Task Bot_is_set_a_chat_links_with_its_start_code_and_is_set_tested_and_unlinked()
    {
        // A null language links the chat but skips UpdateChat, so the chat keeps its defaults
        // checked below.
        var (client, admin) = await app.AdminAsync();
        await LinkChatAsync(admin, 6001, null, false);
        var status = await NorvalixApp.Json(await client.GetAsync("/api/settings/telegram"));
        Assert.Equal("test_bot", status.GetProperty("botUserName").GetString());
        var chat = status.GetProperty("chats").EnumerateArray().Single(c => c.GetProperty("chatId").GetInt64() == 6001);
        Assert.False(chat.GetProperty("canApprove").GetBoolean());
        // A new chat starts with every notification kind on and without approving rights.
        Assert.Equal(TelegramNotifications.All.Count, chat.GetProperty("notifications").GetArrayLength());

        // Sent as "EN" with money first; read back as "en" with shiftOpened first, so the language
        // is lower-cased and the list order is not kept as sent.
        var set = (TelegramChatDto)(await Act<TelegramController>(admin, c => c.UpdateChat(6001, new("EN", ["money", "shiftOpened"], true), default))).Value!;
        Assert.Equal(("en", "shiftOpened,money", true), (set.Language, string.Join(",", set.Notifications), set.CanApprove));
        // Test answers 204 without returning the message; the sent list is polled for it next.
        Assert.Equal("204", (await Act<TelegramController>(admin, c => c.Test(6001, default))).Outcome);
        await WaitSentAsync(s => Method(s, "sendMessage", 6001) && s.GetProperty("text").GetString()!.Contains(TelegramTexts.For("en").TestText));
        Assert.Equal("204", (await Act<TelegramController>(admin, c => c.RemoveChat(6001, default))).Outcome);
        // Unlinking sends the chat a last message in its set language.
        await WaitSentAsync(s => Method(s, "sendMessage", 6001) && s.GetProperty("text").GetString() == TelegramTexts.For("en").Unlinked);

        // Clears the bot settings; later tests run LinkChatAsync, which saves the token again.
        Assert.Equal("204", (await Act<TelegramController>(admin, c => c.Remove(default))).Outcome);
        Assert.False((await NorvalixApp.Json(await client.GetAsync("/api/settings/telegram"))).GetProperty("configured").GetBoolean());
    }

    [Fact]
    public async Task Telegram_buttons_decide_approvals_only_from_approving_chats_and_the_messages_lose_their_buttons()
    {
        var (client, admin) = await app.AdminAsync();
        var cashier = WithoutApprove(admin);
        // Only chat 5001 may approve; 5002 is linked with the same language to show the
        // difference.
        await LinkChatAsync(admin, 5001, "az", canApprove: true);
        await LinkChatAsync(admin, 5002, "az", canApprove: false);
        // With an approving chat linked, the pos-control settings report telegram as true.
        Assert.True((await NorvalixApp.Json(await client.GetAsync("/api/settings/pos-control"))).GetProperty("telegram").GetBoolean());
        var texts = TelegramTexts.For("az");

        var id = await RequestAsync(cashier, ApprovalKind.Discount);
        var message = await WaitSentAsync(s => Buttons(s, 5001, id));
        // SentAsync reads the list once without waiting, so this checks only what was sent by the
        // time 5001's message appeared.
        Assert.DoesNotContain(await SentAsync(), s => Buttons(s, 5002, id));
        // A press from the non-approving chat is refused and leaves the request pending, so the
        // next press can still approve it.
        await PressAsync(5002, "approve:" + id, texts.NotAllowed);
        await PressAsync(5001, "approve:" + id, texts.AnswerApproved);
        var read = await NorvalixApp.Json(await client.GetAsync($"/api/approvals/{id}"));
        // decidedBy holds the first_name sent with the press by PressAsync.
        Assert.Equal(("approved", "telegram", "Ann"), (read.GetProperty("status").GetString(),
            read.GetProperty("decidedVia").GetString(), read.GetProperty("decidedBy").GetString()));
        await WaitSentAsync(s => Method(s, "editMessageText", 5001)
            && s.GetProperty("message_id").GetInt64() == message.GetProperty("message_id").GetInt64()
            && s.GetProperty("text").GetString()!.Contains('✅') && !s.TryGetProperty("reply_markup", out _));
        // Any button pressed on an already decided request gets the AlreadyDecided answer.
        await PressAsync(5001, "reject:" + id, texts.AlreadyDecided);

        var second = await RequestAsync(cashier, ApprovalKind.RemoveLine);
        await WaitSentAsync(s => Buttons(s, 5001, second));
        // A reject press answers AnswerRejected and sets the status to rejected.
        await PressAsync(5001, "reject:" + second, texts.AnswerRejected);
        Assert.Equal("rejected", (await NorvalixApp.Json(await client.GetAsync($"/api/approvals/{second}"))).GetProperty("status").GetString());
    }

    [Fact]
    public async Task Store_events_reach_only_the_chats_subscribed_to_them_in_their_language()
    {
        var (_, admin) = await app.AdminAsync();
        // 7001 follows products in English; 7002 follows only shiftOpened and money in az.
        await LinkChatAsync(admin, 7001, "en", false, "products");
        await LinkChatAsync(admin, 7002, "az", false, "shiftOpened", "money");
        // A random suffix, so messages from other tests in the shared sent list cannot match.
        var name = "Qiyməti dəyişən " + Guid.NewGuid().ToString("N")[..6];
        var product = await ProductAsync(admin, name, 10m);
        // Changing the price from 10 to 12 raises the price-changed notice.
        await app.Call<CatalogController, ProductDetails>(admin, c => c.UpdateProduct(product, Input(name, 12m), default));

        await WaitSentAsync(s => Method(s, "sendMessage", 7001) && s.GetProperty("text").GetString()!.Contains(name)
            && s.GetProperty("text").GetString()!.Contains(TelegramTexts.For("en").PriceChanged));
        // Waits, bounded to five seconds, for the notifier to go idle, so the negative check below
        // isn't made while sends may still be pending.
        await app.Services.GetRequiredService<TelegramNotifier>().WaitIdleAsync().WaitAsync(TimeSpan.FromSeconds(5));
        Assert.DoesNotContain(await SentAsync(), s => Method(s, "sendMessage", 7002) && s.GetProperty("text").GetString()!.Contains(name));
    }

    [Fact]
    public async Task Bot_settings_refuse_bad_tokens_codes_chats_and_values()
    {
        var (_, admin) = await app.AdminAsync();
        // Removed first, so CreateLink runs with no bot set, whatever earlier tests left.
        Assert.Equal("204", (await Act<TelegramController>(admin, c => c.Remove(default))).Outcome);
        Assert.Equal("400 telegram_not_configured", (await Act<TelegramController>(admin, c => c.CreateLink(default))).Outcome);
        Assert.Equal("400 telegram_token_invalid", (await Act<TelegramController>(admin, c => c.SaveToken(new("123:short"), default))).Outcome);
        // A token of the right outer shape is refused here too, with the same code.
        Assert.Equal("400 telegram_token_invalid", (await Act<TelegramController>(admin, c => c.SaveToken(new("123456789:badtoken_abcdef"), default))).Outcome);

        // Sets the bot again, since Remove above cleared it.
        await LinkChatAsync(admin, 8001, "az", false);
        var texts = TelegramTexts.For("az");
        // A code CreateLink never issued gets the LinkCodeInvalid text instead of linking.
        await PostUserAsync("message", new { chat_id = 8001, text = "/start ZZZZ2222", first_name = "Ann" });
        await WaitSentAsync(s => Method(s, "sendMessage", 8001) && s.GetProperty("text").GetString() == texts.LinkCodeInvalid);
        Assert.Equal("400 unsupported_language", (await Act<TelegramController>(admin, c => c.UpdateChat(8001, new("xx", [], false), default))).Outcome);
        // "sales" is not a notification kind, so validation fails.
        Assert.Equal("400 validation_failed", (await Act<TelegramController>(admin, c => c.UpdateChat(8001, new("az", ["sales"], false), default))).Outcome);
        // Chat 8999 was never linked, so update and test both answer 404.
        Assert.Equal("404 not_found", (await Act<TelegramController>(admin, c => c.UpdateChat(8999, new("az", [], false), default))).Outcome);
        Assert.Equal("404 not_found", (await Act<TelegramController>(admin, c => c.Test(8999, default))).Outcome);
    }

    // ---- helpers ----

    private static PosControlSettings Control(decimal percent) => new(false, false, false, false, true, true, percent);

    private static ProductInput Input(string name, decimal price) =>
        new(name, null, null, Unit.Piece, price, null, 0m, null, true, null);

    /// <summary>
    /// Rebuilds the identity with authentication type "Bearer" and claim types "name" and "role",
    /// dropping only the perm claim for pos.approve.
    /// </summary>
    private static ClaimsPrincipal WithoutApprove(ClaimsPrincipal user) => new(new ClaimsIdentity(
        user.Claims.Where(c => !(c.Type == "perm" && c.Value == Permissions.PosApprove)), "Bearer", "name", "role"));

    private async Task<Guid> ProductAsync(ClaimsPrincipal admin, string name, decimal price) =>
        (await app.Call<CatalogController, ProductDetails>(admin, c => c.CreateProduct(Input(name, price), default))).Id;

    private async Task<Guid> RequestAsync(ClaimsPrincipal user, ApprovalKind kind)
    {
        // Every request carries the same details, a product name and 25 percent; only the kind and
        // the caller vary.
        var created = await Act<ApprovalsController>(user, c => c.Create(new(kind, null, new(ProductName: "Çörək", Percent: 25m)), default));
        // Create answers 201 also when it approves at once, as the admin's grant request relies
        // on.
        Assert.Equal("201", created.Outcome);
        return ((ApprovalDto)created.Value!).Id;
    }

    /// <summary>Sets the bot, links the chat with a fresh code through the poller, then sets the chat.</summary>
    private async Task LinkChatAsync(ClaimsPrincipal admin, long chatId, string? language, bool canApprove, params string[] notifications)
    {
        // Saving the same token again answers 200, which every linking call relies on.
        Assert.Equal("200", (await Act<TelegramController>(admin, c => c.SaveToken(new(Token), default))).Outcome);
        var link = (TelegramLinkResponse)(await Act<TelegramController>(admin, c => c.CreateLink(default))).Value!;
        Assert.Equal("https://t.me/test_bot?start=" + link.Code, link.Url);
        // The code is sent in lower case, so a link whose case differs from the issued code must
        // still work.
        await PostUserAsync("message", new { chat_id = chatId, text = "/start " + link.Code.ToLowerInvariant(), first_name = "Ann" });
        // The linked reply is matched exactly in az texts, the language a chat has before
        // UpdateChat sets one.
        await WaitSentAsync(s => Method(s, "sendMessage", chatId) && s.GetProperty("text").GetString() == TelegramMessages.Linked(TelegramTexts.For("az"), null));
        if (language is not null)
            Assert.Equal("200", (await Act<TelegramController>(admin, c => c.UpdateChat(chatId, new(language, notifications, canApprove), default))).Outcome);
    }

    /// <summary>Presses a button in the chat and waits for the bot's answer to that press.</summary>
    private async Task PressAsync(long chatId, string data, string answer)
    {
        // The server answers with the update it built; its callback id ties the bot's answer to
        // this press.
        var update = await PostUserAsync("press", new { chat_id = chatId, data, first_name = "Ann" });
        var callback = update.GetProperty("callback_query").GetProperty("id").GetString();
        // Matched by callback id, not chat, so an answer to an earlier press in the same chat is
        // not taken.
        var sent = await WaitSentAsync(s => s.GetProperty("method").GetString() == "answerCallbackQuery"
            && s.GetProperty("callback_query_id").GetString() == callback);
        Assert.Equal(answer, sent.GetProperty("text").GetString());
    }

    /// <summary>Runs a controller action and reads its result as "status code" plus the value.</summary>
    private async Task<(string Outcome, object? Value)> Act<T>(ClaimsPrincipal user, Func<T, Task<IActionResult>> action) where T : ControllerBase
    {
        try
        {
            // The ProblemDetails case must come before plain ObjectResult, or error results would
            // lose their code; a null status on an object result counts as 200, and unknown result
            // types throw so they show up in the test.
            return await app.Call<T, IActionResult>(user, action) switch
            {
                ObjectResult { Value: ProblemDetails p } o => ($"{o.StatusCode} {p.Extensions["code"]}", p),
                ObjectResult o => ($"{o.StatusCode ?? 200}", o.Value),
                IStatusCodeActionResult s => ($"{s.StatusCode}", null),
                var other => throw new InvalidOperationException(other.GetType().Name),
            };
        }
        catch (BusinessException e)
        {
            // Gives business errors the same "status code" form as problem results, so assertions
            // need not know which path reported the error.
            return ($"{e.Status} {e.Code}", null);
        }
    }

    /// <summary>
    /// Runs a routed POST endpoint after the middleware, as the request pipeline would (MVC filters
    /// included), and answers "status" or "status code".
    /// </summary>
    private async Task<string> PostRoutedAsync(ClaimsPrincipal user, string route, object body, Guid? approval = null)
    {
        // Found by raw route text and POST method; Single fails if none or several endpoints
        // match.
        var endpoint = app.Services.GetRequiredService<EndpointDataSource>().Endpoints.OfType<RouteEndpoint>()
            .Single(e => e.RoutePattern.RawText == route && e.Metadata.GetMetadata<IHttpMethodMetadata>()!.HttpMethods.Contains("POST"));
        using var scope = app.Services.CreateScope();
        // A fresh scope stands in for the request's services, and the user is set directly,
        // skipping authentication.
        var context = new DefaultHttpContext { RequestServices = scope.ServiceProvider, User = user };
        context.Request.Method = "POST";
        context.Request.ContentType = "application/json";
        // Serialized with web options, camelCase names as the API reads its JSON.
        context.Request.Body = new MemoryStream(JsonSerializer.SerializeToUtf8Bytes(body, JsonSerializerOptions.Web));
        // The grant travels in the header PosApprovalFilter reads.
        if (approval is { } id) context.Request.Headers[PosApprovalFilter.Header] = id.ToString();
        context.Response.Body = new MemoryStream();
        // The endpoint is set on the context, then its RequestDelegate runs the action with its
        // MVC filters, skipping the middleware before routing.
        context.SetEndpoint(endpoint);
        await endpoint.RequestDelegate!(context);
        // A 200 returns without reading the body; any other status must carry a problem body with
        // code, or the parse below throws.
        if (context.Response.StatusCode == 200) return "200";
        // Rewound, since the action wrote the body from the start and left the position at its
        // end.
        context.Response.Body.Position = 0;
        var problem = await JsonDocument.ParseAsync(context.Response.Body);
        return $"{context.Response.StatusCode} {problem.RootElement.GetProperty("code").GetString()}";
    }

    /// <summary>
    /// what is "message" or "press"; the server returns the update it queued for the bot.
    /// </summary>
    private static async Task<JsonElement> PostUserAsync(string what, object body) =>
        await NorvalixApp.Json(await Stub.PostAsJsonAsync("/_user/" + what, body));

    /// <summary>
    /// The whole list each call; it only grows over the fixture's life.
    /// </summary>
    private static async Task<JsonElement[]> SentAsync() =>
        [.. (await NorvalixApp.Json(await Stub.GetAsync("/_user/sent"))).EnumerateArray()];

    private static bool Method(JsonElement s, string method, long chatId) =>
        s.GetProperty("method").GetString() == method && s.GetProperty("chat_id").GetInt64() == chatId;

    /// <summary>
    /// Only the first button of the first row is read, and it must be approve for this id, so
    /// messages for other approvals do not match.
    /// </summary>
    private static bool Buttons(JsonElement s, long chatId, Guid id) =>
        Method(s, "sendMessage", chatId) && s.GetProperty("reply_markup").ValueKind == JsonValueKind.Object
        && s.GetProperty("reply_markup").GetProperty("inline_keyboard")[0][0].GetProperty("callback_data").GetString() == "approve:" + id;

    /// <summary>The first thing the bot sent that matches, waiting a few seconds at most.</summary>
    private static async Task<JsonElement> WaitSentAsync(Func<JsonElement, bool> match)
    {
        JsonElement found = default;
        // found is set inside the predicate; a default JsonElement has kind Undefined, so the wait
        // goes on until a match exists.
        await WaitAsync(async () => (found = (await SentAsync()).FirstOrDefault(match)).ValueKind != JsonValueKind.Undefined);
        return found;
    }

    private static async Task WaitAsync(Func<Task<bool>> done)
    {
        // The deadline is checked only after a failed try, so a try that starts before eight
        // seconds still counts.
        var deadline = DateTime.UtcNow.AddSeconds(8);
        while (!await done())
        {
            // Fails the test with a message instead of polling forever.
            Assert.True(DateTime.UtcNow < deadline, "waited too long");
            await Task.Delay(100);
        }
    }
}
