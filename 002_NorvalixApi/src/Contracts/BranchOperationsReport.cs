using Norvalix.Core.Entities;

namespace Norvalix.Api.Contracts;

/// <summary>
/// Şubelerin seçilen tarih aralığındaki belgeleri ve kasa hareketlerinin özeti.
/// <see cref="Branches"/> rapora giren şubeleri taşır.
/// </summary>
public sealed record BranchOperationsReport(
    DateOnly From,
    DateOnly To,
    IReadOnlyList<BranchDocumentRow> Documents,
    IReadOnlyList<BranchMoneyRow> Money,
    IReadOnlyList<BranchSyncInfoDto> Branches);

/// <summary>Bir şubeye ait tek bir kasa hareketi satırı.</summary>
public sealed record BranchMoneyRow(
    string BranchId,
    Guid Id,
    MoneyTransactionKind Kind,
    DateTimeOffset DateUtc,
    decimal Amount,
    string AccountName,
    string CategoryName,
    string CounterpartyName,
    string? Note,
    string CreatedByName);
