/*
 * Reads the user id from the JWT sub claim and the name from the name claim; the id is null when
 * sub is missing or not a GUID.
 */
using System.Security.Claims;
using Microsoft.IdentityModel.JsonWebTokens;

namespace Norvalix.Api.Auth;

public static class ClaimsPrincipalExtensions
{
    public static Guid? GetUserId(this ClaimsPrincipal principal)
    {
        var sub = principal.FindFirstValue(JwtRegisteredClaimNames.Sub);
        return Guid.TryParse(sub, out var id) ? id : null;
    }

    public static string? GetUserName(this ClaimsPrincipal principal) =>
        principal.FindFirstValue(JwtRegisteredClaimNames.Name);
}
