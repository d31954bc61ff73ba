/*
 * Incoming category payload whose required Name must be 1 to 128 characters.
 */
using System.ComponentModel.DataAnnotations;

namespace Norvalix.Api.Contracts;

public sealed record CategoryInput([Required, StringLength(128, MinimumLength = 1)] string Name);
