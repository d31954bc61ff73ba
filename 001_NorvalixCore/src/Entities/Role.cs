/*
 * A role holds its permission codes as RolePermission rows, each pairing a RoleId with one code
 * that Permissions.All must contain.
 */
namespace Norvalix.Core.Entities;

public class Role
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsSystem { get; set; }
    public List<RolePermission> Permissions { get; set; } = [];
}

public class RolePermission
{
    public Guid RoleId { get; set; }
    public string Permission { get; set; } = "";
}
