using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Norvalix.Api.Branches;
using Norvalix.Api.Business;
using Norvalix.Api.Contracts;
using Norvalix.Core.Business;
using Norvalix.Core.Entities;
using Norvalix.Licensing.Online;

namespace Norvalix.Api.Controllers;

// Markaz: har filialning sotuv, to'lov, kassa va ombor natijalari.
[ApiController]
[Route("api/reports/branches")]
[Authorize(Policy = "reports.view")]
public sealed partial class BranchReportsController(
    NorvalixDbContext db, BranchSyncService sync, LicenseManager license, TimeProvider clock) : ControllerBase
{
    [HttpGet]
    public async Task<ActionResult<IReadOnlyList<BranchSyncInfoDto>>> Branches(CancellationToken ct)
    {
        if (sync.SelfBranch == null) return StatusCode(503, new { error = "not_head_office" });
        return Ok(await BranchListAsync(ct));
    }

    [HttpGet("snapshots")]
    public async Task<ActionResult<IReadOnlyList<BranchSnapshotInfo>>> Snapshots(CancellationToken ct)
    {
        if (sync.SelfBranch == null) return StatusCode(503, new { error = "not_head_office" });
        var branches = await BranchListAsync(ct);
        var snapshots = await db.BranchStockRows
            .GroupBy(r => r.BranchId)
            .Select(g => new { g.Key, TakenAt = g.Max(r => r.TakenAtUtc) })
            .ToListAsync(ct);
        // Self always reports now as its snapshot time, since its stock is read live; a peer with
        // no snapshot rows gets null.
        return Ok(branches.Select(b => new BranchSnapshotInfo(b.BranchId,
                b.IsSelf ? clock.GetUtcNow() : snapshots.FirstOrDefault(s => s.Key == b.BranchId)?.TakenAt))
            .ToList());
    }

    // Ro'yxatdagi filiallar va ro'yxatda yo'q, lekin xabar yuborgan filiallar.
    private async Task<IReadOnlyList<BranchSyncInfoDto>> BranchListAsync(CancellationToken ct)
    {
        var self = sync.SelfBranch;
        if (self == null) return [];
        var me = await license.SyncMeAsync(ct);
        var lastMessages = (await db.SyncMessages
                .GroupBy(m => m.BranchId)
                .Select(g => new { g.Key, Last = g.Max(m => m.ReceivedAtUtc) })
                .ToListAsync(ct))
            .ToDictionary(x => x.Key, x => x.Last);
        var lastSnapshots = (await db.BranchStockRows
                .GroupBy(r => r.BranchId)
                .Select(g => new { g.Key, Last = g.Max(r => r.TakenAtUtc) })
                .ToListAsync(ct))
            .ToDictionary(x => x.Key, x => x.Last);
        var now = clock.GetUtcNow();
        var staleAfter = sync.StaleAfter;
        var known = me.Branches.Select(b => b.BranchId).ToHashSet();
        var rows = me.Branches.Select(b =>
        {
            var isSelf = b.BranchId == self.BranchId;
            DateTimeOffset? lastMessage = lastMessages.TryGetValue(b.BranchId, out var message) ? message : null;
            DateTimeOffset? lastSnapshot = lastSnapshots.TryGetValue(b.BranchId, out var snapshot) ? snapshot : null;
            // Last seen is the later of the registry's last-seen time and the newest sync message,
            // so either source alone keeps a branch fresh.
            var lastSeen = isSelf ? now : Max(b.LastSeenAtUtc, lastMessage);
            // Self is never stale. A peer with no last-seen time and no message is stale;
            // otherwise stale means more than StaleAfter has passed since last seen.
            var stale = !isSelf && (!lastSeen.HasValue || now - lastSeen.Value > staleAfter);
            return new BranchSyncInfoDto(b.BranchId, b.Code, b.Name, b.IsHeadOffice, isSelf,
                b.Joined, isSelf ? now : b.LastSeenAtUtc, lastMessage, isSelf ? now : lastSnapshot, lastSeen, stale);
        }).ToList();
        // Branches that sent messages but are not in the licence registry still get a row, using
        // their id as code and name, so their data is not hidden.
        foreach (var id in lastMessages.Keys.Where(k => !known.Contains(k)))
        {
            var last = lastMessages[id];
            DateTimeOffset? lastSnapshot = lastSnapshots.TryGetValue(id, out var snapshot) ? snapshot : null;
            // For unregistered branches the last message time is both last message and last seen,
            // and join and registry last-seen are null.
            rows.Add(new BranchSyncInfoDto(id, id, id, false, false, null, null, last, lastSnapshot, last,
                now - last > staleAfter));
        }
        return rows;
    }

    [HttpGet("sales")]
    public async Task<ActionResult<BranchSalesResponse>> Sales(
        [FromQuery] DateOnly from, [FromQuery] DateOnly to, CancellationToken ct)
    {
        var self = sync.SelfBranch;
        if (self == null) return StatusCode(503, new { error = "not_head_office" });
        var (start, end) = Period.UtcRange(from, to);

        var facts = await LoadFactsAsync(start, end, null, ct);
        var expenses = (await db.BranchExpenses
                .Where(e => e.CreatedAtUtc >= start && e.CreatedAtUtc < end)
                .GroupBy(e => e.BranchId)
                .Select(g => new { g.Key, Sum = g.Sum(e => e.Amount) })
                .ToListAsync(ct))
            .ToDictionary(x => x.Key, x => x.Sum);
        // Head-office expenses come from its own table and replace any BranchExpenses total stored
        // under the same id.
        expenses[self.BranchId] = await db.Expenses
            .Where(e => e.CreatedAtUtc >= start && e.CreatedAtUtc < end)
            .SumAsync(e => e.Amount, ct);

        // To'lovlar: markaz — to'lov yozuvlaridan, filiallar — sotuvdagi naqd/karta/nasiya summalaridan.
        var selfPayments = await db.Payments
            .Where(p => p.Sale.CreatedAtUtc >= start && p.Sale.CreatedAtUtc < end)
            .Select(p => new { p.Sale.Type, p.Method, p.Amount })
            .ToListAsync(ct);
        var peerSales = await db.BranchSales
            .Where(s => s.CreatedAtUtc >= start && s.CreatedAtUtc < end)
            .Select(s => new { s.BranchId, s.Type, s.CashAmount, s.CardAmount, s.CreditAmount })
            .ToListAsync(ct);
        // Each peer sale yields three rows, one per method; after grouping by branch and method,
        // zero totals are dropped, so a method unused in the period does not appear.
        var payments = selfPayments
            .Select(p => (self.BranchId, p.Method, Signed(p.Type, p.Amount)))
            .Concat(peerSales.SelectMany(s => new[]
            {
                (s.BranchId, PaymentMethod.Cash, Signed(s.Type, s.CashAmount)),
                (s.BranchId, PaymentMethod.Card, Signed(s.Type, s.CardAmount)),
                (s.BranchId, PaymentMethod.Credit, Signed(s.Type, s.CreditAmount)),
            }))
            .GroupBy(p => (p.Item1, p.Item2))
            .Select(g => new BranchPaymentRow(g.Key.Item1, g.Key.Item2, g.Sum(p => p.Item3)))
            .Where(p => p.Amount != 0)
            .OrderBy(p => p.BranchId).ThenBy(p => p.Method)
            .ToList();

        var branches = await BranchListAsync(ct);
        // The union keeps branches with no sales (zero summary) and branches with sales but not in
        // the list.
        var byBranch = branches.Select(b => b.BranchId)
            .Union(facts.Select(f => f.BranchId))
            .Select(id => Summary(id, facts.Where(f => f.BranchId == id), expenses.GetValueOrDefault(id)))
            .ToList();
        return Ok(new BranchSalesResponse(from, to, byBranch, payments));
    }

    [HttpGet("days")]
    public async Task<ActionResult<IReadOnlyList<BranchDayRow>>> Days(
        [FromQuery] DateOnly from, [FromQuery] DateOnly to, [FromQuery] string? branchId, CancellationToken ct)
    {
        if (sync.SelfBranch == null) return StatusCode(503, new { error = "not_head_office" });
        var (start, end) = Period.UtcRange(from, to);
        var facts = await LoadFactsAsync(start, end, branchId, ct);
        // Days are grouped by local date of the UTC time, so one sale near midnight can land on a
        // different day than its UTC date. Only sales count toward the count; returns reduce
        // totals and profit through Signed.
        return Ok(facts
            .GroupBy(f => (Period.LocalDate(f.CreatedAtUtc), f.BranchId))
            .Select(g => new BranchDayRow(g.Key.Item1, g.Key.Item2,
                g.Count(f => f.Type == SaleType.Sale),
                g.Sum(f => Signed(f.Type, f.Total)),
                g.Sum(f => Signed(f.Type, f.Total - f.Cost))))
            .OrderBy(d => d.Date).ThenBy(d => d.BranchId)
            .ToList());
    }

    // Yopilgan smenalar: markazniki sotuv va to'lovlardan hisoblanadi, filiallarniki tayyor keladi.
    [HttpGet("shifts")]
    public async Task<ActionResult<IReadOnlyList<BranchShiftRow>>> Shifts(
        [FromQuery] DateOnly from, [FromQuery] DateOnly to, CancellationToken ct)
    {
        var self = sync.SelfBranch;
        if (self == null) return StatusCode(503, new { error = "not_head_office" });
        var (start, end) = Period.UtcRange(from, to);
        // Only closed shifts are shown, filtered by close time, so a shift opened before the
        // period but closed inside it is included.
        var shifts = await db.Shifts
            .Where(s => s.ClosedAtUtc != null && s.ClosedAtUtc >= start && s.ClosedAtUtc < end)
            .ToListAsync(ct);
        var ids = shifts.Select(s => s.Id).ToList();
        // Sales and payments are loaded in two queries for all shifts at once and split in memory
        // per shift.
        var sales = await db.Sales
            .Where(s => s.ShiftId != null && ids.Contains(s.ShiftId.Value))
            .Select(s => new { ShiftId = s.ShiftId!.Value, s.Type, s.Total, s.DiscountTotal })
            .ToListAsync(ct);
        var payments = await db.Payments
            .Where(p => p.Sale.ShiftId != null && ids.Contains(p.Sale.ShiftId.Value))
            .Select(p => new { ShiftId = p.Sale.ShiftId!.Value, p.Sale.Type, p.Method, p.Amount })
            .ToListAsync(ct);

        var rows = new List<BranchShiftRow>();
        foreach (var shift in shifts)
        {
            var shiftSales = sales.Where(s => s.ShiftId == shift.Id).ToList();
            var shiftPayments = payments.Where(p => p.ShiftId == shift.Id).ToList();
            decimal Paid(PaymentMethod method) =>
                shiftPayments.Where(p => p.Method == method).Sum(p => Signed(p.Type, p.Amount));
            // Sales and returns are summed unsigned here, and net is their difference; payments
            // per method are signed so returns reduce them.
            var salesTotal = shiftSales.Where(s => s.Type == SaleType.Sale).Sum(s => s.Total);
            var returnsTotal = shiftSales.Where(s => s.Type == SaleType.Return).Sum(s => s.Total);
            rows.Add(new BranchShiftRow(
                self.BranchId,
                shift.Id,
                shift.Number,
                shift.TerminalCode,
                shift.TerminalName,
                shift.OpenedAtUtc,
                shift.ClosedAtUtc!.Value,
                shift.ClosedByName,
                shiftSales.Count(s => s.Type == SaleType.Sale),
                shiftSales.Count(s => s.Type == SaleType.Return),
                salesTotal,
                returnsTotal,
                shiftSales.Where(s => s.Type == SaleType.Sale).Sum(s => s.DiscountTotal),
                Paid(PaymentMethod.Cash),
                Paid(PaymentMethod.Card),
                Paid(PaymentMethod.Credit),
                salesTotal - returnsTotal,
                shift.ExpectedCash,
                shift.ClosingCash,
                Difference(shift.ClosingCash, shift.ExpectedCash)));
        }

        // Peer shifts arrive already totalled, so only the cash difference is recomputed, giving
        // the same formula as head-office rows.
        var peerShifts = await db.BranchShifts
            .Where(s => s.ClosedAtUtc >= start && s.ClosedAtUtc < end)
            .ToListAsync(ct);
        rows.AddRange(peerShifts.Select(s => new BranchShiftRow(
            s.BranchId, s.Id, s.Number, s.TerminalCode, s.TerminalName, s.OpenedAtUtc, s.ClosedAtUtc,
            s.ClosedByName, s.SalesCount, s.ReturnsCount, s.SalesTotal, s.ReturnsTotal, s.DiscountTotal,
            s.CashTotal, s.CardTotal, s.CreditTotal, s.NetTotal, s.ExpectedCash, s.ClosingCash,
            Difference(s.ClosingCash, s.ExpectedCash))));
        // Head-office and peer rows are merged and sorted newest close first.
        return Ok(rows.OrderByDescending(r => r.ClosedAtUtc).ToList());
    }

    // Markaz qoldig'i o'z ombor jadvalidan, filial qoldig'i oxirgi snapshotdan;
    // filial mahsulot nomlari markaz katalogi bo'yicha (GlobalId) yangilanadi.
    [HttpGet("stock")]
    public async Task<ActionResult<IReadOnlyList<BranchStockRowDto>>> Stock(
        [FromQuery] string? branchId, [FromQuery] string? q, CancellationToken ct)
    {
        var self = sync.SelfBranch;
        if (self == null) return StatusCode(503, new { error = "not_head_office" });
        var text = q?.Trim();
        // The search term is wrapped in % for a case-insensitive substring match on name, while
        // SKU and barcode must match the trimmed text exactly.
        var term = string.IsNullOrEmpty(text) ? null : $"%{text}%";
        var exact = text;
        var rows = new List<BranchStockRowDto>();

        // A null branchId means all branches, so both the head-office block and the peer block
        // run.
        if (branchId == null || branchId == self.BranchId)
        {
            // This query is not executed alone; it becomes a subquery inside the balance query.
            var matching = db.Products.Where(p => term == null
                || EF.Functions.ILike(p.Name, term) || p.Sku == exact || p.Barcode == exact);
            var own = await db.StockBalances
                .Where(b => matching.Any(p => p.Id == b.ProductId))
                .Select(b => new
                {
                    b.Product.Id,
                    b.Product.Name,
                    b.Product.Sku,
                    b.Product.Barcode,
                    b.Product.Unit,
                    Warehouse = b.Warehouse.Name,
                    b.Quantity,
                    b.AverageCost,
                    b.Product.SalePrice,
                    GlobalId = (Guid?)b.Product.GlobalId
                })
                .ToListAsync(ct);
            // Value is left at 0 here and filled in for all rows at the end.
            rows.AddRange(own.Select(r => new BranchStockRowDto(self.BranchId, r.Id, r.Name, r.Sku, r.Barcode,
                r.Unit, r.Warehouse, r.Quantity, r.AverageCost, 0m, r.SalePrice, r.GlobalId)));
        }

        // Peer snapshot rows are read only when the head office itself is not the only requested
        // branch.
        if (branchId != self.BranchId)
        {
            var peerRows = await db.BranchStockRows
                .Where(r => (branchId == null || r.BranchId == branchId)
                    && (term == null || EF.Functions.ILike(r.ProductName, term)
                        || r.Sku == exact || r.Barcode == exact))
                .ToListAsync(ct);
            var globalIds = peerRows.Where(r => r.ProductGlobalId.HasValue)
                .Select(r => r.ProductGlobalId!.Value)
                .Distinct()
                .ToList();
            var catalog = await db.Products
                .Where(p => globalIds.Contains(p.GlobalId))
                .Select(p => new { p.GlobalId, p.Name, p.Sku, p.Barcode })
                .ToDictionaryAsync(x => x.GlobalId, ct);
            rows.AddRange(peerRows.Select(r =>
            {
                // A peer row is matched to the head-office catalog by GlobalId; without a match
                // the snapshot's own name, SKU and barcode are kept.
                var product = r.ProductGlobalId is Guid id && catalog.TryGetValue(id, out var found) ? found : null;
                return new BranchStockRowDto(
                    r.BranchId,
                    r.ProductId,
                    product?.Name ?? r.ProductName,
                    product == null ? r.Sku : product.Sku,
                    product == null ? r.Barcode : product.Barcode ?? r.Barcode,
                    r.Unit,
                    r.WarehouseName,
                    r.Quantity,
                    r.AverageCost,
                    0m,
                    r.SalePrice,
                    r.ProductGlobalId);
            }));
        }

        // Rows follow the branch list order; branches not in the list sort last.
        var order = (await BranchListAsync(ct)).Select((b, i) => (b.BranchId, i))
            .ToDictionary(x => x.Item1, x => x.Item2);
        return Ok(rows
            .Select(r => r with { Value = Money.Round2(r.Quantity * r.AverageCost) })
            .OrderBy(r => order.GetValueOrDefault(r.BranchId, int.MaxValue))
            .ThenBy(r => r.ProductName)
            .ThenBy(r => r.ProductGlobalId)
            .ThenBy(r => r.WarehouseName)
            .ToList());
    }
}
