using Norvalix.Core.Entities;

namespace Norvalix.Api.Telegram;

/// <summary>Kassadan pul çıxarılması hadisəsi.</summary>
public sealed record MoneyOutEvent(Guid TransactionId, MoneyTransactionKind Kind,
    DateTimeOffset AtUtc, string? Actor) : TelegramEvent("money", AtUtc, Actor);
