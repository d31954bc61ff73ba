/*
 * Sends one-time codes by email through the license server and reports failures as OtpSendError,
 * with null meaning sent. It posts the address, code, purpose, language, machine id and app
 * version. Network errors and timeouts give 503 ServerUnreachable. A 429 gives SendLimited with a
 * retry delay. Two known server codes get their own errors and any other failure gives 502.
 * Outside production a fake-delivery option skips the request and only logs.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Norvalix.Api.Infrastructure;
using Norvalix.Api.Licensing;
using Norvalix.Api.Options;
using Microsoft.Extensions.Options;
using Norvalix.Licensing.Online;

namespace Norvalix.Api.Auth;

public sealed class OtpMailer(
    IHttpClientFactory httpClients,
    LicenseServerClient server,
    LicenseService licenses,
    IOptions<NorvalixOptions> options,
    IHostEnvironment environment,
    ILogger<OtpMailer> logger)
{
    /// <summary>
    /// Fake delivery needs both a non-production environment and the option; production always
    /// sends.
    /// </summary>
    public bool FakeDelivery => !environment.IsProduction() && options.Value.Otp.FakeDelivery;

    public async Task<OtpSendError?> SendAsync(string email, string code, string purpose, string language,
        CancellationToken ct)
    {
        if (FakeDelivery)
        {
            // Logs the masked address and the purpose, never the code.
            logger.LogInformation("Təsdiq kodu məktubu göndərilmədi (Norvalix:Otp:FakeDelivery): {Email}, {Purpose}.",
                ContactRules.MaskEmail(email), purpose);
            return null;
        }

        // 400 OnlineDisabled when no license server is configured; no request is made.
        if (!server.IsConfigured)
            return new OtpSendError(StatusCodes.Status400BadRequest, OtpErrors.OnlineDisabled);

        var client = httpClients.CreateClient(LicenseServerClient.HttpClientName);
        var request = new MailOtpRequest(email, code, purpose, language, licenses.MachineId, AppInfo.Version);

        HttpResponseMessage response;
        try
        {
            response = await client.PostAsJsonAsync(OnlineProtocol.MailOtpPath, request, OnlineProtocol.Json, ct);
        }
        catch (HttpRequestException ex)
        {
            logger.LogWarning("Təsdiq kodu məktubu: lisenziya serverinə qoşulmaq olmadı: {Error}", ex.Message);
            return Unreachable();
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // The filter on this catch treats a cancellation the caller did not request as an
            // HttpClient timeout. A real caller cancellation propagates.
            logger.LogWarning(
                "Təsdiq kodu məktubu: lisenziya serveri {Timeout} saniyə ərzində cavab vermədi.",
                LicenseServerClient.Timeout.TotalSeconds);
            return Unreachable();
        }

        // The response is disposed on every return path below.
        using (response)
        {
            if (response.IsSuccessStatusCode)
                return null;

            var serverCode = await ReadProblemCodeAsync(response, ct);
            var to = ContactRules.MaskEmail(email);

            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                // Uses the Retry-After delta rounded up, so 2.3 s gives 3. Without a delta
                // (missing header or date form) it uses 60 s, and the reported value is at least
                // 1.
                var seconds = (int)Math.Ceiling((response.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(60)).TotalSeconds);
                logger.LogWarning("Təsdiq kodu məktubu: server limiti ({Email}), {Seconds} saniyə gözləmək lazımdır.",
                    to, seconds);
                return new OtpSendError(StatusCodes.Status429TooManyRequests,
                    OtpErrors.SendLimited, Math.Max(1, seconds));
            }

            // Only these two server codes are mapped; any other failure falls through to 502
            // SendFailed.
            switch (serverCode)
            {
                case "email_invalid":
                    return new OtpSendError(StatusCodes.Status400BadRequest, ContactRules.EmailInvalid);
                case "email_not_configured":
                    logger.LogWarning("Təsdiq kodu məktubu: lisenziya serverində e-poçt xidməti qoşulmayıb.");
                    return new OtpSendError(StatusCodes.Status503ServiceUnavailable, OtpErrors.EmailNotConfigured);
            }

            logger.LogWarning("Təsdiq kodu məktubu göndərilmədi ({Email}): HTTP {Status}, kod {Code}.",
                to, (int)response.StatusCode, serverCode ?? "-");
            return new OtpSendError(StatusCodes.Status502BadGateway, OtpErrors.SendFailed);
        }
    }

    private static OtpSendError Unreachable() =>
        new(StatusCodes.Status503ServiceUnavailable, OtpErrors.ServerUnreachable);

    /// <summary>
    /// Returns the string "code" property of a JSON object body. A non-object body, a missing or
    /// non-string code, or invalid JSON (an empty body included) gives null.
    /// </summary>
    private static async Task<string?> ReadProblemCodeAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                   document.RootElement.TryGetProperty("code", out var code) &&
                   code.ValueKind == JsonValueKind.String
                ? code.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
