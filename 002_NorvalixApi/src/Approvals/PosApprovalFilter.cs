using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Norvalix.Api.Contracts;
using Norvalix.Api.Data;
using Norvalix.Api.Infrastructure;
using Norvalix.Core.Business;

namespace Norvalix.Api.Approvals;

/// <summary>
/// Guards the POS actions the server runs that PosControlSettings may put under approval: a return
/// (Returns on) and a sale whose discount is above the allowed percent. The approved request's id
/// comes in header <c>X-Approval-Id</c>; the grant is used by one sale or return id, so a retry
/// with the same id still passes.
/// </summary>
public sealed class PosApprovalFilter(PosControlStore control, ApprovalService approvals, NorvalixDbContext db) : IAsyncActionFilter
{
    public const string Header = "X-Approval-Id";

    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        var ct = context.HttpContext.RequestAborted;
        var (kind, actionId) = await RequiredAsync(context.ActionArguments.Values, ct);
        // A retry of a sale or return already stored only reads it back.
        if (kind is null || await db.Sales.AnyAsync(s => s.Id == actionId, ct))
        {
            await next();
            return;
        }

        if (!Guid.TryParse(context.HttpContext.Request.Headers[Header], out var approvalId)
            || !approvals.TryConsume(approvalId, kind.Value, actionId, out var first))
        {
            context.Result = ApiProblem.Create(StatusCodes.Status403Forbidden,
                "Bu əməliyyat üçün menecerin icazəsi lazımdır", code: "approval_required");
            return;
        }

        var executed = await next();
        if (!first) return;
        // A failed action gives the grant back, so the cashier can try again with it.
        if (executed.Exception is not null && !executed.ExceptionHandled
            || executed.Result is IStatusCodeActionResult { StatusCode: >= 400 })
            approvals.Release(approvalId, actionId);
        else
            await approvals.UsedAsync(approvalId, actionId, ct);
    }

    /// <summary>The approval this action needs (null for none) and the sale or return id.</summary>
    private async Task<(ApprovalKind?, Guid)> RequiredAsync(IEnumerable<object?> arguments, CancellationToken ct)
    {
        foreach (var argument in arguments)
        {
            if (argument is ReturnRequest ret)
                return ((await control.GetAsync(ct)).Returns ? ApprovalKind.Return : null, ret.Id);

            if (argument is SaleRequest sale)
            {
                var discount = sale.Lines.Sum(l => Money.Round2(l.Discount)) + Money.Round2(sale.Discount);
                var settings = await control.GetAsync(ct);
                if (discount <= 0 || !settings.DiscountEnabled) return (null, sale.Id);

                // Discounts are amounts; the percent is taken of the gross at the products' sale prices.
                var ids = sale.Lines.Select(l => l.ProductId).Distinct().ToList();
                var prices = await db.Products.AsNoTracking().Where(p => ids.Contains(p.Id))
                    .ToDictionaryAsync(p => p.Id, p => p.SalePrice, ct);
                var gross = sale.Lines.Sum(l => Money.Round2(Money.Round3(l.Quantity) * prices.GetValueOrDefault(l.ProductId)));
                var percent = gross > 0 ? discount / gross * 100 : 100;
                return (settings.DiscountNeedsApproval(percent) ? ApprovalKind.Discount : null, sale.Id);
            }
        }
        return (null, Guid.Empty);
    }
}
