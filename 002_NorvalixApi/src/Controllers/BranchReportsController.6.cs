using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Norvalix.Api.Business;
using Norvalix.Api.Contracts;
using Norvalix.Api.Infrastructure;
using Norvalix.Core.Entities;

namespace Norvalix.Api.Controllers;

public sealed partial class BranchReportsController : ControllerBase
{
    /// <summary>
    /// Şubelerin dönem boyunca tamamlanmış (kapatılmış) vardiyaları.
    /// Merkez'in kendi şubeleri + uzaktan gelen `BranchShifts` kayıtları birleşik.
    /// </summary>
    [HttpGet("shifts")]
    public async Task<Norvalix.Api.Contracts.BranchShiftsReport> ShiftsAsync(
        [FromQuery] string? branchId, [FromQuery] System.DateTimeOffset? from, [FromQuery] System.DateTimeOffset? to, CancellationToken ct)
    {
        var headOffice = RequireHeadOffice();
        var period = Period.Resolve(from, to, _clock);

        // Merkez'in kendi şubeleri (doğrudan `Shift` kayıtları).
        var localRows = new List<BranchShiftRow>();
        if (branchId is null || branchId == headOffice.BranchId)
        {
            // Local shifts are not filtered by branch, so every shift in this database counts as
            // the head office's own.
            var localShifts = await _db.Shifts.AsNoTracking()
                .Include(s => s.Terminal)
                .Where(s => s.ClosedAtUtc != null && s.ClosedAtUtc >= period.StartUtc && s.ClosedAtUtc < period.EndUtc)
                .ToListAsync(ct);

            // Sales and payments are loaded in two queries for all shift ids at once, then grouped
            // in memory per shift, instead of one query per shift.
            var shiftIds = localShifts.Select(s => s.Id).ToList();
            var localSales = await _db.Sales.AsNoTracking()
                .Where(s => shiftIds.Contains(s.ShiftId))
                .Select(s => new { s.ShiftId, s.Type, s.Total, s.DiscountTotal })
                .ToListAsync(ct);
            var localPayments = await _db.SalePayments.AsNoTracking()
                .Join(_db.Sales.Where(s => shiftIds.Contains(s.ShiftId)), p => p.SaleId, s => s.Id, (p, s) => new { s.ShiftId, s.Type, p.Method, p.Amount })
                .ToListAsync(ct);

            foreach (var shift in localShifts)
            {
                var own = localSales.Where(s => s.ShiftId == shift.Id).ToList();
                var ownPayments = localPayments.Where(p => p.ShiftId == shift.Id).ToList();
                // Refunds are stored with positive totals and subtracted here, so net = sales -
                // returns; e.g. sales 500 and returns 80 give a net of 420.
                var sales = own.Where(s => s.Type == SaleType.Sale).Sum(s => s.Total);
                var returns = own.Where(s => s.Type == SaleType.Return).Sum(s => s.Total);

                // ClosedAtUtc is non-null here because the query kept only closed shifts.
                localRows.Add(new BranchShiftRow(
                    headOffice.BranchId, shift.Id, shift.Number,
                    shift.Terminal?.Code, shift.Terminal?.Name, shift.OpenedAtUtc, shift.ClosedAtUtc!.Value, shift.ClosedByName,
                    own.Count(s => s.Type == SaleType.Sale), own.Count(s => s.Type == SaleType.Return),
                    sales, returns, own.Where(s => s.Type == SaleType.Sale).Sum(s => s.DiscountTotal),
                    Sum(PaymentMethod.Cash), Sum(PaymentMethod.Card), Sum(PaymentMethod.Credit),
                    sales - returns, shift.ExpectedCash, shift.ClosingCash, Difference(shift.ClosingCash, shift.ExpectedCash)));

                // Payment totals include payments of refund sales too, since the method filter
                // ignores sale type, so they can differ from net total.
                decimal Sum(PaymentMethod method) => ownPayments.Where(p => p.Method == method).Sum(p => p.Amount);
            }
        }

        var rows = new List<BranchShiftRow>(localRows);

        // A null branchId takes both local and remote rows; the head office id takes only local
        // rows; any other id takes only that branch's synced rows.
        if (branchId is null || branchId != headOffice.BranchId)
        {
            // Uzaktan gelen vardiya sonuçları — şube verisinden kesin değerler olarak gelir.
            var remoteBase = _db.BranchShifts.AsNoTracking()
                .Where(s => s.ClosedAtUtc >= period.StartUtc && s.ClosedAtUtc < period.EndUtc);

            if (branchId is not null)
                remoteBase = remoteBase.Where(s => s.BranchId == branchId);

            var remoteRows = await remoteBase.ToListAsync(ct);
            // Synced shifts carry their totals as stored by the branch and are not recomputed from
            // sales; only the cash difference is derived here.
            rows.AddRange(remoteRows.Select(s => new BranchShiftRow(
                s.BranchId, s.Id, s.Number, s.TerminalCode, s.TerminalName,
                s.OpenedAtUtc, s.ClosedAtUtc, s.ClosedByName,
                s.SalesCount, s.ReturnsCount, s.SalesTotal, s.ReturnsTotal, s.DiscountTotal,
                s.CashTotal, s.CardTotal, s.CreditTotal, s.NetTotal,
                s.ExpectedCash, s.ClosingCash, Difference(s.ClosingCash, s.ExpectedCash))));
        }

        // Local and remote rows are merged and sorted newest closed first.
        return new Norvalix.Api.Contracts.BranchShiftsReport(
            period.From, period.To,
            rows.OrderByDescending(r => r.ClosedAtUtc).ToList(),
            await BranchInfoAsync(ct));
    }
}
