/*
 * This request record's only member, an optional language, is capped at 16 characters.
 */
using System.ComponentModel.DataAnnotations;

namespace Norvalix.Api.Contracts;

public sealed record StartEmailVerificationRequest(
    [StringLength(16)] string? Language = null);
