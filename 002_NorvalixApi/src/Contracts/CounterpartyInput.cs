using System.ComponentModel.DataAnnotations;
using Norvalix.Core.Entities;

namespace Norvalix.Api.Contracts;

/// <summary>
/// Cari hesap oluşturma / güncelleme giriş modeli.
/// </summary>
public sealed record CounterpartyInput(
    [Required, StringLength(256, MinimumLength = 1)] string Name,
    CounterpartyKind Kind,
    [StringLength(64)] string? Phone,
    [StringLength(32)]  string? TaxId,
    [StringLength(256)] string? Address,
    [StringLength(1000)] string? Note,
    bool IsActive);
