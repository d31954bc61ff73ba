using System.Text.Json.Serialization;

namespace Norvalix.Licensing.Online;

/// <summary>
/// Support contact details shown to operators when a device needs help.
/// Every field is optional.
/// </summary>
public sealed record SupportContacts(
    [property: JsonPropertyName("email")] string? Email = null,
    [property: JsonPropertyName("phone")] string? Phone = null,
    [property: JsonPropertyName("whatsapp")] string? WhatsApp = null,
    [property: JsonPropertyName("telegram")] string? Telegram = null)
{
    /// <summary>The contact details shown when the server returns none of its own.</summary>
    public static readonly SupportContacts Default = new("destek@helpdesk.example");
}
