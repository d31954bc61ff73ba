/*
 * Sets up and runs the application as top-level statements. A leading "backup-agent" argument
 * hands control to a separate agent runner before any web host exists. Otherwise the code builds a
 * host that can run as a Windows service, binds NorvalixOptions, and registers the database,
 * licensing, backup, branch sync, Telegram and approval services along with their background
 * workers. It also registers JWT bearer authentication, permission policies, rate limiting and
 * controllers. After Build it refuses the Cloud edition, checks the signing key, and optionally
 * migrates and seeds the database. The "migrate" and "reset-password" commands exit before the
 * HTTP pipeline is assembled in a fixed middleware order and served.
 */
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using Norvalix.Api.Auth;
using Norvalix.Api.Auditing;
using Norvalix.Api.Data;
using Norvalix.Api.Business;
using Norvalix.Api.Branches;
using Norvalix.Api.Licensing;
using Norvalix.Api.Options;
using Norvalix.Api.Telegram;
using Norvalix.Api.Tenancy;
using Norvalix.Api.Infrastructure;
using Norvalix.Api.Approvals;
using Norvalix.Api.Maintenance;
using Microsoft.Extensions.Hosting.WindowsServices;
using Norvalix.Core.Security;

// "backup-agent" — ehtiyat nüsxə agenti ayrı prosesdə işləyir və veb
// host qurulmadan əvvəl yönləndirilir.
if (args.Length > 0 && args[0] == "backup-agent")
{
    // The slice args[1..] drops the "backup-agent" verb, so the agent receives only its own
    // arguments, and its return value becomes the process exit code.
    Environment.ExitCode = await BackupAgentProgram
        .RunAsync(args[1..]);
    return;
}

// A Windows service does not start in the install folder, so the content root is pinned to
// AppContext.BaseDirectory; null keeps the default content root otherwise.
var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    ContentRootPath = WindowsServiceHelpers.IsWindowsService()
        ? AppContext.BaseDirectory : null
});
// Windows xidməti kimi işləyəndə xidmətin adı.
builder.Host.UseWindowsService(o => o.ServiceName = "FentabexPos");

// Sertləşmə: cavabda Server başlığı (işlədən əməliyyat sistemi/versiya
// barədə ötürücü) aradan qaldırılır.
builder.WebHost.ConfigureKestrel(o => o.AddServerHeader = false);

// Quraşdırma zamanı yazılmış konfiqurasiya — bax: InstalledConfiguration.
InstalledConfiguration.Add(builder);

// NorvalixOptions is read through IOptions in two places: the JWT bearer setup below and the
// startup checks after Build.
builder.Services.Configure<NorvalixOptions>(
    builder.Configuration.GetSection(NorvalixOptions.SectionName));

builder.Services.AddSingleton(TimeProvider.System);
// Tək-firma (local): hər model cari firmaya aiddir.
builder.Services.AddSingleton<ITenantContext, LocalTenantContext>();
// The connection string comes from ITenantContext each time a context is created. Both
// interceptors are resolved from the provider at that moment, which works because they are
// registered as singletons further down.
builder.Services.AddDbContext<NorvalixDbContext>((sp, options) =>
    options
        .UseNpgsql(sp.GetRequiredService<ITenantContext>().ConnectionString)
        .UseSnakeCaseNamingConvention()
        .AddInterceptors(
            sp.GetRequiredService<TelegramEventInterceptor>(),
            sp.GetRequiredService<SyncOutboxInterceptor>()));
builder.Services.AddSingleton<PasswordHasher>();
builder.Services.AddSingleton<LoginLockoutPolicy>();
builder.Services.AddSingleton<TokenService>();
builder.Services.AddSingleton<LicenseService>();
// ILicenseProvider forwards to the same LicenseService singleton, so both service types share one
// instance and its state.
builder.Services.AddSingleton<Norvalix.Licensing.ILicenseProvider>(
    sp => sp.GetRequiredService<LicenseService>());
builder.Services.AddScoped<AuthSessionService>();
builder.Services.AddScoped<AuditLogger>();
builder.Services.AddSingleton<ProfileTokens>();
builder.Services.AddSingleton<OtpMailer>();
builder.Services.AddScoped<OtpService>();
builder.Services.AddScoped<TrustedDeviceService>();
builder.Services.AddScoped<ContactUpdater>();
builder.Services.AddScoped<LoginFlow>();
builder.Services.AddScoped<Numbering>();
builder.Services.AddScoped<CompanySettingsStore>();
builder.Services.AddScoped<UserSeats>();
builder.Services.AddScoped<StockService>();
builder.Services.AddScoped<Ledger>();

// Lisenziya serverinə HTTP müştəri (rotasiya + yoxlama + qeydiyyat).
builder.Services.AddHttpContextAccessor();
builder.Services.AddHttpClient(LicenseServerClient.HttpClientName, LicenseServerClient.Configure);
builder.Services.AddSingleton<LicenseServerClient>();
builder.Services.AddSingleton<OnlineLicenseManager>();
builder.Services.AddSingleton<LicenseCheckWorker>();
// The worker is registered as a singleton and then exposed as a hosted service through a factory.
// The running worker is therefore the same instance that other services can inject;
// AddHostedService<LicenseCheckWorker>() alone would create a separate one.
builder.Services.AddHostedService(sp => sp.GetRequiredService<LicenseCheckWorker>());

// Ehtiyat nüsxə: açarlar, qovluqlar, yaradılma, kilidin açılması və
// bərpa — hamısı proqram-səviyyəli singleton.
builder.Services.AddSingleton<SettingsJson>();
builder.Services.AddSingleton<BackupPaths>();
builder.Services.AddSingleton<BackupKeyStore>();
builder.Services.AddSingleton<BackupFolderStore>();
builder.Services.AddSingleton<BackupTrigger>();
builder.Services.AddSingleton<BackupService>();
builder.Services.AddSingleton<BackupUnlockService>();
builder.Services.AddSingleton<BackupRecoveryService>();
builder.Services.AddSingleton<SupportContactsService>();
// Ehtiyat nüsxədən qaytarma.
builder.Services.AddSingleton<BackupRestoreService>();
builder.Services.AddSingleton<BackupAgentStore>();
builder.Services.AddSingleton<IAppRestarter, ProcessAppRestarter>();
// Singleton + IHostedService: cədvəl üzrə ehtiyat nüsxə.
builder.Services.AddSingleton<BackupWorker>();
// Same singleton-plus-factory pattern as LicenseCheckWorker, so the scheduled worker is the
// injectable instance.
builder.Services.AddHostedService(sp => sp.GetRequiredService<BackupWorker>());

// Filial sinxronu (relay): yerli outbox + gələn məlumatların emalı.
builder.Services.AddHttpClient("sync-relay", SyncRelayClient.Configure)
    .RemoveAllLoggers();
// Uses the "sync-relay" named client configured just above, which has its HttpClient logging
// removed.
builder.Services.AddSingleton<SyncRelayClient>();
builder.Services.AddSingleton<SyncKeyStore>();
builder.Services.AddSingleton<SyncIdentity>();
builder.Services.AddSingleton<SyncSignals>();
builder.Services.AddSingleton<SyncOutboxInterceptor>();
builder.Services.AddSingleton<CatalogPublisher>();
builder.Services.AddScoped<BranchTransferService>();
builder.Services.AddSingleton<BranchService>();
builder.Services.AddSingleton<SyncInboxProcessor>();
builder.Services.AddSingleton<StockSnapshotService>();
builder.Services.AddSingleton<SyncWorker>();
// Singleton-plus-factory again, so the worker that runs is the same SyncWorker instance other
// services receive.
builder.Services.AddHostedService(sp => sp.GetRequiredService<SyncWorker>());

// Telegram inteqrasiyası: ayarlar/bağlama/mesajlar singleton,
// göndərmə və yeniləmələrin emalı scoped; dispatcher və poller.
builder.Services.AddSingleton<TelegramNotifier>();
builder.Services.AddSingleton<TelegramEventInterceptor>();
builder.Services.AddSingleton<TelegramSettingsStore>();
builder.Services.AddSingleton<TelegramLinkCodes>();
builder.Services.AddSingleton<TelegramPollStatus>();
builder.Services.AddSingleton<TelegramMessages>();
builder.Services.AddScoped<TelegramSender>();
builder.Services.AddScoped<TelegramEventRenderer>();
builder.Services.AddScoped<TelegramEventSender>();
builder.Services.AddScoped<ApprovalTelegram>();
builder.Services.AddScoped<TelegramUpdateHandler>();
// Long-polling uzun müddət gözlədiyi üçün HttpClient timeout 60 s.
builder.Services.AddHttpClient<TelegramClient>(client =>
        client.Timeout = TimeSpan.FromSeconds(60))
    .RemoveAllLoggers();
// The dispatcher is registered only as a hosted service, so no other service can inject it, unlike
// the poller below.
builder.Services.AddHostedService<TelegramDispatcher>();
builder.Services.AddSingleton<TelegramPoller>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<TelegramPoller>());

// Təsdiq qapıları: POS əməliyyatları üçün gözləyən sorğular +
// timeout-təmizləyici.
builder.Services.AddSingleton<PosControlStore>();
builder.Services.AddSingleton<ApprovalService>();
// The sweeper runs only as a hosted service and is not injectable.
builder.Services.AddHostedService<ApprovalSweeper>();

// JWT bearer becomes the default scheme, so every request is authenticated from the bearer token.
builder.Services
    .AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
    .AddJwtBearer();

// Bound through IOptions so that issuer, audience and key come from the "Norvalix:Jwt" section when
// the bearer options are first built.
builder.Services.AddOptions<JwtBearerOptions>(
        JwtBearerDefaults.AuthenticationScheme)
    .Configure<IOptions<NorvalixOptions>>((options, norvalixOptions) =>
    {
        var jwt = norvalixOptions.Value.Jwt;
        // Turning off inbound claim mapping keeps claim types exactly as issued, so the
        // NorvalixClaims names used for name, role and permission match without translation.
        options.MapInboundClaims = false;
        options.TokenValidationParameters = new TokenValidationParameters
        {
            ValidIssuer = jwt.Issuer,
            ValidAudience = jwt.Audience,
            IssuerSigningKey = TokenService.CreateSigningKey(jwt),
            ValidAlgorithms = new[] { SecurityAlgorithms.HmacSha256 },
            NameClaimType = NorvalixClaims.UserName,
            RoleClaimType = NorvalixClaims.Role,
            ClockSkew = TimeSpan.FromSeconds(30)
        };
    });

// Any endpoint without its own authorization metadata requires an authenticated user. That is why
// the health, OpenAPI, API 404 and SPA fallback endpoints below opt out with AllowAnonymous.
builder.Services.AddAuthorizationBuilder()
    .SetFallbackPolicy(new AuthorizationPolicyBuilder()
        .RequireAuthenticatedUser()
        .Build());

builder.Services.AddAuthorization(options =>
{
    // Hər icazə üçün ad = dəyər: [Authorize(Policy = "sales.create")]
    foreach (var permission in Permissions.All)
    {
        // A request passes policy "sales.create" only if its token carries a permission claim
        // whose value is exactly "sales.create"; the role alone does not grant it.
        options.AddPolicy(permission, policy => policy
            .RequireAuthenticatedUser()
            .RequireClaim(NorvalixClaims.Permission, permission));
    }

    // Further named policies beyond the one-per-permission set are added here.
    Policies.Register(options);
});

// Endpoint-başına limitlər — siyahı: RateLimitPolicies.
builder.Services.AddRateLimiter(RateLimitPolicies.Configure);

builder.Services.AddProblemDetails();

// Both filters apply to every controller action.
builder.Services.AddControllers(o =>
    {
        o.Filters.Add<BusinessExceptionFilter>();
        o.Filters.Add<PosApprovalFilter>();
    })
    .AddJsonOptions(o =>
        o.JsonSerializerOptions.Converters.Add(
            new System.Text.Json.Serialization.JsonStringEnumConverter(
                System.Text.Json.JsonNamingPolicy.CamelCase)))
    .ConfigureApiBehaviorOptions(o => o.InvalidModelStateResponseFactory = ctx =>
    {
        // Replaces the default model-validation response while keeping the per-field errors from
        // ModelState, and adds a "validation_failed" code that clients can match on.
        var problem = new ValidationProblemDetails(ctx.ModelState)
        {
            Status = 400,
            Title = "Məlumatlar düzgün daxil edilməyib",
            Extensions = { ["code"] = "validation_failed" }
        };
        var result = new BadRequestObjectResult(problem);
        // Declaring application/problem+json makes the response use the problem media type.
        result.ContentTypes.Add("application/problem+json");
        return result;
    });
builder.Services.AddOpenApi();

var app = builder.Build();

// CLI əmrləri:
//   dotnet run -- migrate
//   dotnet run -- reset-password
var options = app.Services.GetRequiredService<IOptions<NorvalixOptions>>().Value;

// The Cloud edition stops startup here, before migrations or any request handling.
if (options.Edition == Edition.Cloud)
{
    throw new NotSupportedException(
        "Bulud rejimi hələ hazır deyil (10-cu mərhələ). Norvalix:Edition = Local istifadə edin.");
}

// İmza açarı başlanğıcda yoxlanılır — yararsız açar varsa xəta
// ilk girişdə yox, elə indi görünür.
TokenService.CreateSigningKey(options.Jwt);

// "migrate" runs migrations even when AutoMigrate is off. A scope is created because the DbContext
// is registered as scoped.
var migrateOnly = args.Length > 0 && args[0] == "migrate";
if (options.AutoMigrate || migrateOnly)
{
    using var scope = app.Services.CreateScope();
    var db = scope.ServiceProvider.GetRequiredService<NorvalixDbContext>();
    await db.Database.MigrateAsync();
    // Seeding runs after MigrateAsync so that the tables it writes to already exist.
    await DbSeeder.SeedAsync(db);
}

// Returning before app.Run means the migrate command never starts the web server.
if (migrateOnly)
{
    Console.WriteLine("Baza yeniləndi.");
    return;
}

if (args.Length > 0 && args[0] == "reset-password")
{
    // The command runs after the optional migration step and receives the full args array,
    // including the "reset-password" verb.
    Environment.ExitCode = await ResetPasswordCommand.RunAsync(app.Services, args);
    return;
}

// The exception handler goes first so it catches exceptions thrown by every later middleware. With
// AddProblemDetails, it and UseStatusCodePages produce problem bodies for errors and for empty
// error statuses.
app.UseExceptionHandler();
app.UseStatusCodePages();
app.UseMiddleware<SecurityHeadersMiddleware>();

// Gözləyən ehtiyat nüsxədən qaytarma varsa — qaytarma bitənə qədər
// iş girişi bağlanır.
app.UseMiddleware<RestoreGateMiddleware>();

// The OpenAPI document is mapped only in Development.
if (app.Environment.IsDevelopment())
{
    app.MapOpenApi("/openapi/{documentName}.json")
        .AllowAnonymous();
}

// Front-end (wwwroot) varsa — login səhifəsi, POS və admin-panel
// brauzerdən gəlir. Yoxdursa (sırf API) static-qat heç toxunulmur.
var hasFrontEnd = File.Exists(Path.Combine(
    app.Environment.WebRootPath ?? "wwwroot", "index.html"));
if (hasFrontEnd)
{
    // UseDefaultFiles must come before UseStaticFiles, so that "/" is rewritten to index.html
    // before the static file handler looks for a file.
    app.UseDefaultFiles();
    app.UseStaticFiles();
}

// HttpContext.User is populated here, before the password-change, read-only, rate-limiting and
// authorization stages that follow.
app.UseAuthentication();
// İlk girişdə parol dəyişmə zorunluluğu.
app.UseMiddleware<PasswordChangeRequiredMiddleware>();
// Sınaq/abunəlik müddəti bitəndə yalnız oxuma rejimi.
app.UseMiddleware<ReadOnlyModeMiddleware>();
app.UseRateLimiter();
app.UseAuthorization();
app.MapControllers();

// The health check is anonymous so it answers without a token.
app.MapGet("/api/health", () => Results.Ok(new { status = "ok" }))
    .AllowAnonymous();
// Marşrut-uyğun olmayan /api sorğuları SPA-ya düşməsin — düzgün 404.
app.Map("/api/{**rest}", () => Results.Problem(statusCode: 404, title: "Tapılmadı"))
    .AllowAnonymous();
// The fallback serves index.html only for requests no other endpoint matched. Unmatched /api paths
// have already been answered with 404 by the catch-all above.
if (hasFrontEnd)
{
    app.MapFallbackToFile("index.html").AllowAnonymous();
}

// Blocks and serves requests until the host shuts down.
app.Run();
