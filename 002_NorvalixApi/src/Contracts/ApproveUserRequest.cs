/*
 * Approval request: Required rejects a null role list and MinLength(1) rejects an empty one, while
 * Email and Phone may be left out.
 */
namespace Norvalix.Api.Contracts;

using System.ComponentModel.DataAnnotations;

public sealed record ApproveUserRequest(
    [Required(ErrorMessage = "Ən azı bir rol seçin.")]
    [MinLength(1, ErrorMessage = "Ən azı bir rol seçin.")]
    IReadOnlyList<string> RoleCodes,
    string? Email = null,
    string? Phone = null);
