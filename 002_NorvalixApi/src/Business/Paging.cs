/*
 * Clamps requested paging values and turns a query into one page plus its total count.
 */
using Microsoft.EntityFrameworkCore;
using Norvalix.Api.Contracts;

namespace Norvalix.Api.Business;

/// <summary>Siyahılar üçün vahid səhifələmə — <c>page</c>/<c>pageSize</c> üçün default və yuxarı hədd bir yerdədir.</summary>
public static class Paging
{
    public const int MaxPageSize = 200;

    /// <summary>
    /// A missing or low page becomes 1. pageSize defaults to 50 and is clamped to 1..200, so 500
    /// gives 200.
    /// </summary>
    public static (int Page, int PageSize) Normalize(int? page, int? pageSize) =>
        (Math.Max(1, page ?? 1), Math.Clamp(pageSize ?? 50, 1, MaxPageSize));

    public static async Task<Paged<TOut>> ToPagedAsync<TIn, TOut>(
        this IQueryable<TIn> query, int? page, int? pageSize, Func<TIn, TOut> map, CancellationToken ct)
    {
        var (p, size) = Normalize(page, pageSize);
        var total = await query.CountAsync(ct);
        // Page 3 of size 50 skips 100 rows. The map runs in memory after loading.
        var items = await query.Skip((p - 1) * size).Take(size).ToListAsync(ct);
        return new Paged<TOut>(items.Select(map).ToList(), total, p, size);
    }
}
