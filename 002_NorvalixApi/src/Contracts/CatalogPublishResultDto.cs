namespace Norvalix.Api.Contracts;

/// <summary>
/// Bir katalog yayınının özeti: gönderilen kategori, ürün, fiyat ve mesaj sayıları.
/// </summary>
public sealed record CatalogPublishResultDto(
    int Categories,
    int Products,
    int Prices,
    int Messages);
