using Norvalix.Core.Entities;

namespace Norvalix.Api.Contracts;

/// <summary>
/// Hesap ekstresindeki tek bir hareket. Borç pozitif (müşteri bize borçlu arttıkça),
/// alacak negatif ile gelir; ekranda ayırmak isteyen istemci <see cref="Amount"/>
/// değerinin işaretine bakar.
/// </summary>
/// <param name="Date">Belge tarihi.</param>
/// <param name="Source">Satış / tahsilat / ödeme / iade / açılış.</param>
/// <param name="DocumentNumber">Belge no (fiş no, dekont no). Manuel girdide <c>null</c>.</param>
/// <param name="Note">Serbest açıklama.</param>
/// <param name="Amount">Signed delta. Positive → bize borçlandı; negative → borç kapandı.</param>
/// <param name="Balance">Bu satıra kadar olan koşan bakiye.</param>
public sealed record LedgerEntryDto(
    System.DateTimeOffset Date,
    DebtSource            Source,
    string?               DocumentNumber,
    string?               Note,
    decimal               Amount,
    decimal               Balance);
