/*
 * Enumerates four business kinds; Market is zero, the enum's default value.
 */
namespace Norvalix.Api.Contracts;

/// <summary>Biznesin növü.</summary>
public enum BusinessType
{
    Market,
    Pharmacy,
    Clothing,
    Other,
}
