/*
 * Wraps one nullable decimal price in an immutable record with value equality.
 */
namespace Norvalix.Api.Contracts;

public sealed record BranchPriceInput(decimal? Price);
