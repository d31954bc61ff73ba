/*
 * Immutable category record with its product count; Central and Locked default false.
 */
namespace Norvalix.Api.Contracts;

public sealed record CategoryDto(Guid Id, string Name, int ProductCount, bool Central = false, bool Locked = false);
