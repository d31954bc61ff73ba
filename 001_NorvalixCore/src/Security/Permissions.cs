namespace Norvalix.Core.Security;

/// <summary>
/// Permission codes. Each one is also the name of an authorization policy that needs a "perm"
/// claim with that value, so every code a policy or grant uses must be in All.
/// </summary>
public static class Permissions
{
    public const string PosSell = "pos.sell";
    public const string PosApprove = "pos.approve";
    public const string SettingsManage = "settings.manage";

    public static readonly IReadOnlyList<string> All =
    [
        PosSell,
        "pos.return",
        PosApprove,
        "products.view",
        "products.manage",
        "warehouse.view",
        "warehouse.manage",
        "accounting.view",
        "accounting.manage",
        "reports.view",
        SettingsManage,
        "users.manage",
    ];
}
