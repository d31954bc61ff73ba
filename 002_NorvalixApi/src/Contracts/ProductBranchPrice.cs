namespace Norvalix.Api.Contracts;

/// <summary>Bir ürünün şubeye özel satış fiyatları sayfasındaki şube satırı.</summary>
/// <param name="BranchId">Şubenin kimliği.</param>
/// <param name="Code">Şubenin kodu.</param>
/// <param name="Name">Şubenin adı.</param>
/// <param name="Joined">Şube katılmış mı.</param>
/// <param name="Price">Şubenin kayıtlı satış fiyatı; henüz girilmediyse <see langword="null"/>.</param>
/// <param name="UpdatedAtUtc">Fiyatın en son güncellendiği an; fiyat hiç girilmediyse <see langword="null"/>.</param>
public sealed record ProductBranchPriceDto(
    string BranchId,
    string Code,
    string Name,
    bool Joined,
    decimal? Price,
    DateTimeOffset? UpdatedAtUtc);

/// <summary>Bir ürünün şubeye özel satış fiyatları sayfasının bütünü: satış fiyatı ve şube satırları.</summary>
public sealed record ProductBranchPricesDto(
    Guid ProductId,
    decimal SalePrice,
    IReadOnlyList<ProductBranchPriceDto> Branches);
