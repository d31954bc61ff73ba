using System.ComponentModel.DataAnnotations;

namespace Norvalix.Api.Contracts;

/// <summary>Operación sobre la búsqueda de backups.</summary>
public sealed record RestorePathRequest(
    [Required][StringLength(600)] string Path,
    [StringLength(16)] string? Language = null);
