namespace Norvalix.Core.Security;

/// <summary>A role the seeder creates, with its starting permissions.</summary>
public sealed record RoleTemplate(string Code, string Name, IReadOnlyList<string> Permissions);

/// <summary>
/// Roles seeded on every install. Roles cannot be created through the API, only edited, so the
/// templates are the roles a shop has; "admin" always holds every permission.
/// </summary>
public static class SystemRoles
{
    public static readonly IReadOnlyList<RoleTemplate> Templates =
    [
        new("admin", "Administrator", Permissions.All),
        new("cashier", "Kassir", [Permissions.PosSell, "pos.return"]),
    ];
}
