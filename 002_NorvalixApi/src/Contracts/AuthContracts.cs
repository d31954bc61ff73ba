using System.ComponentModel.DataAnnotations;
using System.Text;

namespace Norvalix.Api.Contracts;

public static class Languages
{
    /// <summary>
    /// Matching is case-sensitive, so entries must stay lowercase: Resolve lowercases its input
    /// before the lookup.
    /// </summary>
    public static readonly IReadOnlySet<string> Supported = new HashSet<string>(StringComparer.Ordinal)
    {
        "az", "ru", "tr", "en", "uz"
    };

    /// <summary>
    /// Returns the first candidate that names a supported language, so callers list candidates in
    /// order of preference. Null, blank and unknown entries are skipped, and with no match the
    /// result is "az".
    /// </summary>
    public static string Resolve(params string?[] candidates)
    {
        foreach (var raw in candidates)
        {
            var c = raw?.Trim().ToLowerInvariant();
            // Cuts a regional tag to its two-letter base, so "ru-RU" or "tr_TR" resolves to "ru"
            // or "tr". Only a separator at index 2 is accepted, so a three-letter code like "aze"
            // is never shortened and fails the lookup.
            if (c is { Length: > 2 } && (c[2] == '-' || c[2] == '_')) c = c[..2];
            if (c is not null && Supported.Contains(c)) return c;
        }
        return "az";
    }
}

public sealed record LoginRequest(
    [property: Required(ErrorMessage = "İstifadəçi adını daxil edin.")] string UserName,
    [property: Required(ErrorMessage = "Parolu daxil edin.")] string Password,
    [property: StringLength(16)] string? Language = null)
{
    /// <summary>
    /// Replaces the compiler-generated member printer, so ToString and logs always show "***"
    /// instead of the password. Fields added to this record must be appended here by hand, or they
    /// will not print.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("UserName = ").Append(UserName).Append(", Password = ***, Language = ").Append(Language);
        return true;
    }
}

public sealed record CreateAdminRequest(
    [property: Required(ErrorMessage = "Ad və soyad 2–128 simvol olmalıdır."), StringLength(128, MinimumLength = 2, ErrorMessage = "Ad və soyad 2–128 simvol olmalıdır.")] string FullName,
    [property: Required(ErrorMessage = "İstifadəçi adı 3–64 simvol olmalı, yalnız hərf, rəqəm, nöqtə, defis və alt xətt ola bilər."), StringLength(64, MinimumLength = 3, ErrorMessage = "İstifadəçi adı 3–64 simvol olmalı, yalnız hərf, rəqəm, nöqtə, defis və alt xətt ola bilər."), RegularExpression(@"^[\p{L}\p{N}._-]+$", ErrorMessage = "İstifadəçi adı 3–64 simvol olmalı, yalnız hərf, rəqəm, nöqtə, defis və alt xətt ola bilər.")] string UserName,
    [property: Required(ErrorMessage = "Parol ən azı 8 simvol olmalıdır."), StringLength(128, MinimumLength = 8, ErrorMessage = "Parol ən azı 8 simvol olmalıdır.")] string Password,
    string? Email = null,
    string? Phone = null,
    [property: StringLength(16)] string? Language = null);

public sealed record RegisterRequest(
    [property: Required(ErrorMessage = "Ad və soyad 2–128 simvol olmalıdır."), StringLength(128, MinimumLength = 2, ErrorMessage = "Ad və soyad 2–128 simvol olmalıdır.")] string FullName,
    [property: Required(ErrorMessage = "İstifadəçi adı 3–64 simvol olmalı, yalnız hərf, rəqəm, nöqtə, defis və alt xətt ola bilər."), StringLength(64, MinimumLength = 3, ErrorMessage = "İstifadəçi adı 3–64 simvol olmalı, yalnız hərf, rəqəm, nöqtə, defis və alt xətt ola bilər."), RegularExpression(@"^[\p{L}\p{N}._-]+$", ErrorMessage = "İstifadəçi adı 3–64 simvol olmalı, yalnız hərf, rəqəm, nöqtə, defis və alt xətt ola bilər.")] string UserName,
    [property: Required(ErrorMessage = "Parol ən azı 8 simvol olmalıdır."), StringLength(128, MinimumLength = 8, ErrorMessage = "Parol ən azı 8 simvol olmalıdır.")] string Password,
    string? Phone = null,
    string? Email = null);

public sealed record RegisterResponse(string Status);

/// <summary>
/// Only an upper bound is checked here. The message text still quotes the 3–64 length and character
/// rule, but neither the minimum nor the pattern is enforced on this request.
/// </summary>
public sealed record ForgotPasswordRequest(
    [property: Required(ErrorMessage = "İstifadəçi adını daxil edin."), StringLength(64, ErrorMessage = "İstifadəçi adı 3–64 simvol olmalı, yalnız hərf, rəqəm, nöqtə, defis və alt xətt ola bilər.")] string UserName);

public sealed record RecoverPasswordRequest(
    [property: Required(ErrorMessage = "İstifadəçi adını daxil edin."), StringLength(64, ErrorMessage = "İstifadəçi adı 3–64 simvol olmalı, yalnız hərf, rəqəm, nöqtə, defis və alt xətt ola bilər.")] string UserName,
    [property: Required(ErrorMessage = "Bərpa kodunu daxil edin."), StringLength(64, ErrorMessage = "Bərpa kodunu daxil edin.")] string RecoveryCode,
    [property: Required(ErrorMessage = "Parol ən azı 8 simvol olmalıdır."), StringLength(128, MinimumLength = 8, ErrorMessage = "Parol ən azı 8 simvol olmalıdır.")] string NewPassword);

public sealed record ChangePasswordRequest(
    [property: Required(ErrorMessage = "Hazırkı parolu daxil edin.")] string CurrentPassword,
    [property: Required(ErrorMessage = "Parol ən azı 8 simvol olmalıdır."), StringLength(128, MinimumLength = 8, ErrorMessage = "Parol ən azı 8 simvol olmalıdır.")] string NewPassword);
