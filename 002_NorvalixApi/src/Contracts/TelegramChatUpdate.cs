using System.ComponentModel.DataAnnotations;

namespace Norvalix.Api.Contracts;

/// <summary>Chat-a aid yenilənəcək sahələr.</summary>
public sealed record TelegramChatUpdate(
    [Required, StringLength(8)] string Language,
    [Required] IReadOnlyList<string> Notifications,
    bool CanApprove);
