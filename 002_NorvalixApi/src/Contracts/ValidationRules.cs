/*
 * Holds constants shared by validation attributes: a user-name regular expression and the
 * Azerbaijani messages shown when checks fail.
 */
namespace Norvalix.Api.Contracts;

/// <summary>Ortaq doğrulama daşıyıcıları (validation attribute-larında string literal kimi istifadə olunur).</summary>
public static class ValidationRules
{
    /// <summary>
    /// Matches one or more Unicode letters, digits, dots, underscores or hyphens; it sets no length
    /// bound.
    /// </summary>
    public const string UserNamePattern = @"^[\p{L}\p{N}._-]+$";
    public const string UserNameMessage = "İstifadəçi adı 3–64 simvol olmalı, yalnız hərf, rəqəm, nöqtə, defis və alt xətt ola bilər.";
    public const string FullNameMessage = "Ad və soyad 2–128 simvol olmalıdır.";
    public const string PasswordMessage = "Parol ən azı 8 simvol olmalıdır.";
    public const string RecoveryCodeMessage = "Bərpa kodunu daxil edin.";
}
