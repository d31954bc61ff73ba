using System.ComponentModel.DataAnnotations;

namespace Norvalix.Api.Contracts;

/// <summary>
/// Paginación: respuesta genérica con Items + contadores. La usan las
/// listas que crecen (un año de ventas o cierres no cabe en una llamada sin acotar).
/// </summary>
public sealed record Paged<T>(IReadOnlyList<T> Items, int Total, int Page, int PageSize);

/// <summary>
/// Reporte "stock por producto cross-sucursal". Rows wrapeadas en page-shape para que
/// el frontend pueda controlar pageSize sin pegarle a la DB por 1000 productos de una.
///
/// Devuelve el agregado junto con la lista de snapshots y sucursales, para que el
/// cliente renderice el desglose como columnas dinámicas sin re-pegarle a la API.
/// </summary>
public sealed record BranchStockByProductReport(
    IReadOnlyList<BranchStockProductRow> Rows,
    int Total,
    int Page,
    int PageSize,
    decimal TotalValue,
    IReadOnlyList<BranchSnapshotInfo> Snapshots,
    IReadOnlyList<BranchSyncInfoDto> Branches
);

/// <summary>
/// Data-annotation limits apply only when ASP.NET Core validates the bound model; Name must be
/// present and non-empty, while the other strings may be absent or empty. AllowNegativeStock and a
/// null CardAccountId carry no annotation, so any value binds.
/// </summary>
public sealed record CompanySettingsDto(
    [Required, StringLength(200)] string Name,
    [StringLength(32)] string? TaxId = null,
    [StringLength(256)] string? Address = null,
    [StringLength(64)] string? Phone = null,
    BusinessType BusinessType = BusinessType.Market,
    [StringLength(500)] string? ReceiptHeader = null,
    [StringLength(500)] string? ReceiptFooter = null,
    bool AllowNegativeStock = false,
    Guid? CardAccountId = null
);

public sealed record WarehouseDto(Guid Id, string Name, string Address, bool IsActive);

/// <summary>
/// MinimumLength = 1 repeats what Required already rejects for an empty Name; Address allows up to
/// 256 characters, matching the company Address limit.
/// </summary>
public sealed record WarehouseInput(
    [Required, StringLength(128, MinimumLength = 1)] string Name,
    [StringLength(256)] string? Address,
    bool IsActive
);
