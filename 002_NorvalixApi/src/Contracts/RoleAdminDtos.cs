/*
 * An update must send a non-null permission list, though an empty list still passes; the DTO
 * returns a role's code, name, system flag and permissions.
 */
using System.ComponentModel.DataAnnotations;

namespace Norvalix.Api.Contracts;

public sealed record UpdateRoleRequest(
    [Required]
    IReadOnlyList<string> Permissions);

public sealed record RoleWithPermissionsDto(
    string Code,
    string Name,
    bool IsSystem,
    IReadOnlyList<string> Permissions);
