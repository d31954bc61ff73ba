using Norvalix.Licensing;
using Norvalix.Licensing.Online;

namespace Norvalix.Api.Licensing;

/// <summary>Lisenziya əməliyyatının nəticəsi: nə baş verdi və yenilənmiş vəziyyət.</summary>
public sealed record LicenseOperationResult(
    LicenseOperationKind Kind,
    OnlineLicenseStatus? Status,
    LicenseDocument? Document,
    string? Key = null,
    string? RequestId = null
);
