/*
 * Register turns every AnyOf entry into a named ASP.NET Core policy that requires an authenticated
 * user holding at least one of that entry's permission claims. Endpoints then refer to a policy by
 * its constant, and a name that Register never added fails when a request reaches that endpoint.
 */
using Microsoft.AspNetCore.Authorization;

namespace Norvalix.Api.Auth;

// Authorization policies for named endpoint categories, rather than one-off role-or-permission
// checks scattered through controllers. Each policy accepts any of a small set of permissions —
// defining a new policy is just another entry in AnyOf.
public static class Policies
{
    /// <summary>
    /// These strings are both the policy names that endpoints reference and the keys in AnyOf, so a
    /// constant without an AnyOf entry is never registered.
    /// </summary>
    public const string ProductsRead = "any:products.read";
    public const string CatalogLookup = "any:catalog.lookup";

    public const string CounterpartiesRead = "any:counterparties.read";
    public const string CounterpartiesWrite = "any:counterparties.write";

    public const string AccountsWrite = "any:accounts.write";
    public const string ExpenseCategoriesWrite = "any:expense-categories.write";

    public const string ShiftsRead = "any:shifts.read";

    public const string ProfitRead = "any:profit.read";
    public const string StockReportRead = "any:stock-report.read";

    public const string DebtsRead = "any:debts.read";

    public static void Register(AuthorizationOptions options)
    {
        // Each entry becomes one policy. For example, a user whose only permission claim is
        // reports.view passes ShiftsRead, ProfitRead, StockReportRead and DebtsRead, but not
        // ProductsRead.
        foreach (var (name, permissions) in AnyOf)
        {
            options.AddPolicy(name, policy => policy
                .RequireAuthenticatedUser()
                .RequireAssertion(ctx => permissions.Any(p => ctx.User.HasClaim(NorvalixClaims.Permission, p))));
        }
    }

    /// <summary>
    /// An empty array would make its policy deny every user, because Any over no items is false.
    /// </summary>
    private static readonly Dictionary<string, string[]> AnyOf = new()
    {
        [ProductsRead] = ["products.view", "warehouse.view"],
        [CatalogLookup] = ["pos.sell", "products.view", "warehouse.view"],
        [CounterpartiesRead] = ["pos.sell", "warehouse.view", "accounting.view"],
        [CounterpartiesWrite] = ["pos.sell", "warehouse.manage", "accounting.manage"],
        [AccountsWrite] = ["settings.manage", "accounting.manage"],
        [ExpenseCategoriesWrite] = ["settings.manage", "accounting.manage"],
        [ShiftsRead] = ["pos.sell", "reports.view"],
        [ProfitRead] = ["accounting.view", "reports.view"],
        [StockReportRead] = ["reports.view", "warehouse.view"],
        [DebtsRead] = ["reports.view", "accounting.view"],
    };
}
