using System.Text.Json.Serialization;

namespace Norvalix.Api.Telegram;

/// <summary>Generic Bot API envelope: every response carries ok/result/description.</summary>
public sealed record TgResponse<T>(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("result")] T? Result,
    [property: JsonPropertyName("error_code")] int? ErrorCode,
    [property: JsonPropertyName("description")] string? Description);
