/*
 * Defines the payloads for creating an approval and for approving by password, and how optional
 * approval details are sanitized. Normalize returns a new record with text trimmed and
 * length-capped, and numbers range-checked and rounded.
 */
using System.ComponentModel.DataAnnotations;

namespace Norvalix.Api.Approvals;

/// <summary>
/// The ONE place the approval payload's shape is decided. Hostile client input is a DoS
/// vector — Normalize caps every field's size and drops out-of-range numbers.
/// </summary>
public sealed record CreateApprovalRequest(
    [Required] ApprovalKind? Kind,
    Guid? TerminalId,
    ApprovalDetails? Details);

public sealed record ApprovalDetails(
    string? ProductName = null,
    decimal? Quantity = null,
    decimal? NewQuantity = null,
    decimal? Amount = null,
    int? Lines = null,
    string? SaleNumber = null,
    decimal? Percent = null,
    decimal? Total = null)
{
    public static readonly ApprovalDetails None = new(ProductName: null);

    private const decimal Max = 1_000_000_000m;

    public ApprovalDetails Normalize()
    {
        string? Text(string? s, int max)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            var t = s.Trim();
            return t.Length > max ? t[..max] : t;
        }

        // Out-of-range values become null rather than an error: -1 or 1,000,000,001 yields null,
        // and 2.345 at 2 decimals yields 2.35.
        decimal? Number(decimal? v, int decimals) =>
            v is null || v < 0 || v > Max ? null : Math.Round(v.Value, decimals, MidpointRounding.AwayFromZero);

        return new ApprovalDetails(
            ProductName: Text(ProductName, 256),
            Quantity: Number(Quantity, 3),
            NewQuantity: Number(NewQuantity, 3),
            Amount: Number(Amount, 2),
            Lines: Lines is >= 0 and <= 100_000 ? Lines : null,
            SaleNumber: Text(SaleNumber, 32)?.ToUpperInvariant(),
            Percent: Percent is >= 0 and <= 100 ? Math.Round(Percent!.Value, 2) : null,
            Total: Number(Total, 2));
    }
}

public sealed record ApprovePasswordRequest(
    [Required, StringLength(64)] string UserName,
    [Required, StringLength(128)] string Password);
