using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Norvalix.Api.Business;
using Norvalix.Api.Contracts;
using Norvalix.Api.Data;
using Norvalix.Core.Business;
using Norvalix.Core.Entities;
using Norvalix.Api.Auth;

namespace Norvalix.Api.Controllers;

/// <summary>
/// Informes y panel. Cada informe bajo <c>/reports</c> lleva su propia
/// política de autorización. El panel <c>/dashboard</c> solo exige sesión y
/// rellena cada campo según los permisos del usuario: ver la nota de
/// <see cref="Dashboard"/>.
/// </summary>
[ApiController]
[Route("api")]
[Authorize]
public sealed class ReportsController(NorvalixDbContext db, Ledger ledger, TimeProvider time) : ControllerBase
{
    /// <summary>
    /// Ventas del período (día local), más la bruta y los descuentos que el
    /// resultado restado por sí solo oculta. <c>groupBy</c> elige la agrupación
    /// del informe. Agrupar por forma de pago se agrega en el CLIENTE sobre
    /// los pagos ya traídos, no vía <c>GroupBy</c> de EF.
    /// </summary>
    [HttpGet("reports/sales")]
    [Authorize(Policy = "reports.view")]
    public async Task<SalesReport> Sales(
        DateOnly? from,
        DateOnly? to,
        SalesGroupBy? groupBy,
        CancellationToken ct)
    {
        var period = Period.Resolve(from, to, time);
        var grouping = groupBy ?? SalesGroupBy.Day;

        var sales = await db.Sales.AsNoTracking()
            .Where(s => s.CreatedAtUtc >= period.StartUtc && s.CreatedAtUtc < period.EndUtc)
            .Select(s => new { s.Id, s.Type, s.CreatedAtUtc, s.Total, s.DiscountTotal, s.CashierId, s.CashierName, s.TerminalId, TerminalCode = s.Terminal.Code, TerminalName = s.Terminal.Name })
            .ToListAsync(ct);

        // Agregación en memoria sobre las ventas ya traídas.
        //
        // NetTotal = ventas - devoluciones, tanto por fila como en los
        // totales.
        List<SalesReportRow> rows;
        if (grouping == SalesGroupBy.Payment)
        {
            // The payment join repeats the sales period filter because only payments of sales
            // inside the period may be counted.
            var payments = await db.SalePayments.AsNoTracking()
                .Join(db.Sales.Where(s => s.CreatedAtUtc >= period.StartUtc && s.CreatedAtUtc < period.EndUtc),
                    p => p.SaleId, s => s.Id,
                    (p, s) => new { p.Method, p.Amount, s.Type, s.DiscountTotal, SaleId = s.Id })
                .ToListAsync(ct);

            rows = payments.GroupBy(p => p.Method).OrderBy(g => g.Key).Select(g =>
            {
                // The key is the enum name in camelCase, for example "CreditCard" becomes
                // "creditCard", so it matches how the enum is written in JSON. The key also serves
                // as the label.
                var key = System.Text.Json.JsonNamingPolicy.CamelCase.ConvertName(g.Key.ToString());
                var salePayments = g.Where(p => p.Type == SaleType.Sale).ToList();
                var returnPayments = g.Where(p => p.Type == SaleType.Return).ToList();
                var revenue = salePayments.Sum(p => p.Amount);
                var refunds = returnPayments.Sum(p => p.Amount);
                // A sale paid with two methods counts once under each method, so the per-method
                // counts can add up to more than the sale count in the totals. The discount is 0
                // because a discount belongs to the sale, not to a single payment.
                return new SalesReportRow(key, key, salePayments.Select(p => p.SaleId).Distinct().Count(),
                    returnPayments.Select(p => p.SaleId).Distinct().Count(), revenue, refunds, 0m, revenue - refunds);
            }).ToList();
        }
        else
        {
            // La clave es el id y la etiqueta el nombre legible: agrupar por
            // ambos evita que dos usuarios con el mismo nombre se fundan en
            // una fila.
            var groups = grouping switch
            {
                SalesGroupBy.Cashier => sales.GroupBy(s => (s.CashierId?.ToString() ?? "-", s.CashierName ?? "-")),
                SalesGroupBy.Terminal => sales.GroupBy(s => (s.TerminalId.ToString(), s.TerminalCode + " · " + s.TerminalName)),
                _ => sales.GroupBy(s => { string d = Period.LocalDate(s.CreatedAtUtc).ToString("yyyy-MM-dd"); return (d, d); }),
            };
            // A return's Total is stored as a positive amount and subtracted here. Discounts
            // are summed over sales only.
            rows = groups.Select(g => new SalesReportRow(
                g.Key.Item1, g.Key.Item2,
                g.Count(s => s.Type == SaleType.Sale), g.Count(s => s.Type == SaleType.Return),
                g.Where(s => s.Type == SaleType.Sale).Sum(s => s.Total),
                g.Where(s => s.Type == SaleType.Return).Sum(s => s.Total),
                g.Where(s => s.Type == SaleType.Sale).Sum(s => s.DiscountTotal),
                g.Where(s => s.Type == SaleType.Sale).Sum(s => s.Total)
                    - g.Where(s => s.Type == SaleType.Return).Sum(s => s.Total)))
                .ToList();

            // Orden coherente con lo que se devuelve (clave asc para el día;
            // descendente por venta neta para cajero/terminal).
            rows = grouping == SalesGroupBy.Day
                ? rows.OrderBy(r => r.Key).ToList()
                : rows.OrderByDescending(r => r.NetTotal).ToList();
        }

        // Totals are taken from the sales list, not the rows, so they stay the same whichever
        // grouping is chosen.
        var totals = new SalesReportTotals(
            sales.Count(s => s.Type == SaleType.Sale),
            sales.Count(s => s.Type == SaleType.Return),
            sales.Where(s => s.Type == SaleType.Sale).Sum(s => s.Total),
            sales.Where(s => s.Type == SaleType.Return).Sum(s => s.Total),
            sales.Where(s => s.Type == SaleType.Sale).Sum(s => s.DiscountTotal),
            sales.Where(s => s.Type == SaleType.Sale).Sum(s => s.Total) - sales.Where(s => s.Type == SaleType.Return).Sum(s => s.Total));

        return new SalesReport(period.From, period.To, grouping, rows, totals);
    }

    /// <summary>
    /// Productos vendidos en el período: ventas suman, devoluciones restan.
    /// El coste sale del coste unitario guardado en cada línea. Ordenado por
    /// <c>sort</c> (<c>quantity</c>, <c>profit</c>; si no, ingresos).
    /// </summary>
    [HttpGet("reports/products")]
    [Authorize(Policy = "reports.view")]
    public async Task<ProductSalesReport> Products(
        DateOnly? from,
        DateOnly? to,
        string? sort,
        int? limit,
        CancellationToken ct)
    {
        var period = Period.Resolve(from, to, time);

        var lines = await db.SaleLines.AsNoTracking()
            .Join(db.Sales.Where(s => s.CreatedAtUtc >= period.StartUtc && s.CreatedAtUtc < period.EndUtc),
                l => l.SaleId, s => s.Id,
                (l, s) => new { l.ProductId, l.Name, l.Unit, l.Quantity, l.Total, l.UnitCost, s.Type })
            .ToListAsync(ct);

        var rows = lines.GroupBy(l => l.ProductId).Select(g =>
        {
            // Returns count as negative quantity and revenue, so a product that was sold and
            // fully returned in the period nets to zero.
            var qty = g.Sum(l => l.Type == SaleType.Sale ? l.Quantity : -l.Quantity);
            var revenue = g.Sum(l => l.Type == SaleType.Sale ? l.Total : -l.Total);
            // Each line's cost is rounded to cents before summing, so the total cost equals the
            // sum of the per-line costs. For example, 3 × 0.333 gives 1.00, and a return of
            // that line subtracts the same 1.00.
            var cost = g.Sum(l => (l.Type == SaleType.Sale ? 1 : -1) * Money.Round2(l.Quantity * l.UnitCost));
            // All lines of a product share its id, so the first line's stored name and unit label
            // the row; a later rename is not reflected.
            var first = g.First();
            return new ProductSalesRow(g.Key, first.Name, first.Unit, qty, revenue, cost, revenue - cost);
        });

        rows = sort switch
        {
            "quantity" => rows.OrderByDescending(r => r.Quantity),
            "profit" => rows.OrderByDescending(r => r.Profit),
            _ => rows.OrderByDescending(r => r.Revenue),
        };

        // The limit defaults to 50 and is clamped to 1–1000. A zero or negative limit still
        // returns one row.
        var take = Math.Clamp(limit ?? 50, 1, 1000);
        var shown = rows.Take(take).ToList();
        var totalRows = lines.Count == 0 ? new List<ProductSalesRow>() : rows.ToList();

        return new ProductSalesReport(
            period.From,
            period.To,
            shown,
            new ProductSalesTotals(totalRows.Sum(r => r.Revenue), totalRows.Sum(r => r.Cost), totalRows.Sum(r => r.Profit)));
    }

    /// <summary>
    /// Valoración del inventario — reusa el agregado de <c>/api/stock</c>
    /// y suma el valor a coste, el valor a precio de venta y las filas bajo
    /// mínimo.
    /// </summary>
    [HttpGet("reports/stock")]
    [Authorize(Policy = Policies.StockReportRead)]
    public async Task<StockReport> Stock(Guid? warehouseId, CancellationToken ct)
    {
        // El mismo agregado que devuelve /api/stock, sin filtro de
        // familia.
        var lines = await InventoryController.StockRowsAsync(db, warehouseId, null, ct);
        // Rows without a value count as 0 toward the cost value. The sale-price value is rounded
        // per row before summing.
        return new StockReport(
            warehouseId,
            lines,
            new StockReportTotals(
                lines.Sum(r => r.Value ?? 0), lines.Sum(r => Money.Round2(r.Quantity * r.SalePrice)),
                lines.Count(r => r.BelowMin)));
    }

    /// <summary>
    /// Deudas netas de cada cliente — delega en el Ledger para no duplicar la
    /// regla del signo. Descarta empates a 0 y ordena por saldo descendente de
    /// valor absoluto — para que el que más deba o más tenga a su favor quede
    /// arriba. Visible con cualquier permiso que amplíe el informe.
    /// </summary>
    [HttpGet("reports/debts")]
    [Authorize(Policy = Policies.DebtsRead)]
    public async Task<DebtsReport> Debts(CancellationToken ct)
    {
        // Only counterparties that have a ledger balance are loaded. The balance sign comes from
        // the Ledger, and this code does not reinterpret it.
        var balances = await ledger.CounterpartyBalancesAsync(ct);
        var rows = (await db.Counterparties.AsNoTracking().Where(c => balances.Keys.Contains(c.Id)).ToListAsync(ct))
            .Select(c => new DebtRow(c.Id, c.Name, c.Kind, c.Phone, balances[c.Id]))
            .Where(r => r.Balance != 0)
            .OrderByDescending(r => Math.Abs(r.Balance))
            .ToList();

        // Positive and negative balances are totalled separately, and the negative side is
        // reported as a positive amount.
        return new DebtsReport(rows, new DebtTotals(
            rows.Where(r => r.Balance > 0).Sum(r => r.Balance),
            rows.Where(r => r.Balance < 0).Sum(r => -r.Balance)));
    }

    /// <summary>
    /// Panel de inicio: resumen de ventas de hoy, ganancia estimada, bajo
    /// mínimo, últimos 7 días y turnos abiertos. Algunos campos dependen de un
    /// permiso — <c>reports.view</c> para la ganancia, <c>warehouse.view</c> o
    /// <c>reports.view</c> para el stock bajo mínimo. Sin ellos, la ganancia
    /// queda a null y el bajo mínimo a cero.
    /// </summary>
    [HttpGet("dashboard")]
    public async Task<DashboardDto> Dashboard(CancellationToken ct)
    {
        var today = Period.Today(time);
        // The window runs from six days before today up to today, which is seven local days
        // including today.
        var weekStart = today.AddDays(-6);
        // The query bound is the UTC instant of local midnight on the first day, so early-morning
        // local sales on that day are not lost to the offset.
        var since = Period.ToUtc(weekStart);

        var sales = await db.Sales.AsNoTracking()
            .Where(s => s.CreatedAtUtc >= since)
            .Select(s => new { s.CreatedAtUtc, s.Type, s.Total, s.CostTotal })
            .ToListAsync(ct);

        // Today is matched by local date, not by UTC, so sales near midnight land on the day the
        // shop saw them.
        var todays = sales.Where(s => Period.LocalDate(s.CreatedAtUtc) == today).ToList();

        decimal salesToday = todays.Sum(s => s.Type == SaleType.Sale ? s.Total : -s.Total);
        int countToday = todays.Count(s => s.Type == SaleType.Sale);

        // Without the reports.view claim the profit stays null rather than 0, so the client can
        // tell "hidden" from "no profit".
        decimal? profitToday = User.HasClaim(NorvalixClaims.Permission, "reports.view")
            ? todays
                .Sum(s => (s.Type == SaleType.Sale ? 1 : -1) * (s.Total - s.CostTotal))
            : null;

        int belowMin = 0;
        // Either claim is enough. Without one, belowMin stays 0 and the stock query is skipped.
        if (User.HasClaim(NorvalixClaims.Permission, "warehouse.view") || User.HasClaim(NorvalixClaims.Permission, "reports.view"))
        {
            var lines = await InventoryController.StockRowsAsync(db, null, null, ct);
            belowMin = lines.Count(r => r.BelowMin);
        }

        // Every one of the seven days is emitted, including days with no sales, which show 0, so
        // the chart always has seven points in date order.
        var lastDays = Enumerable.Range(0, 7).Select(i => weekStart.AddDays(i))
            .Select(day => new DayTotal(day, sales
                .Where(s => Period.LocalDate(s.CreatedAtUtc) == day)
                .Sum(s => s.Type == SaleType.Sale ? s.Total : -s.Total)))
            .ToList();

        // A shift is open while ClosedAtUtc is null. This count covers all terminals and users.
        int openShifts = await db.Shifts.CountAsync(s => s.ClosedAtUtc == null, ct);

        // The average ticket is the net sales divided by the number of sales, rounded to cents.
        // Returns reduce the numerator but not the count. Zero sales gives 0 instead of
        // dividing by zero.
        return new DashboardDto(salesToday, countToday, Money.Round2(countToday == 0 ? 0 : salesToday / countToday), profitToday, belowMin, openShifts, lastDays);
    }
}
