/*
 * Failure from sending a code: HTTP status, error code and an optional retry delay in seconds.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Norvalix.Api.Infrastructure;

namespace Norvalix.Api.Auth;

public sealed record OtpSendError(int Status, string Code, int? RetryAfterSeconds = null);
