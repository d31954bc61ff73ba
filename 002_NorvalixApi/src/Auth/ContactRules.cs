/*
 * Checks and normalizes users' email and phone and decides what profile step a user still owes.
 * Validate turns raw input into normalized values or a single error code. Requirement returns
 * "contact" while details are missing and "verifyEmail" for admins with an unverified address.
 * ContactUpdater runs Validate, checks that the email is not used by another user, writes the
 * values onto the User and maps error codes to problem results. It does not save; the caller
 * persists the user.
 */
using System.Net.Mail;
using System.Text;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Norvalix.Api.Data;
using Norvalix.Api.Infrastructure;
using Norvalix.Core.Entities;

namespace Norvalix.Api.Auth;

public static class ContactRules
{
    public const int MaxEmailLength = 254;
    public const string EmailRequired = "email_required";
    public const string EmailInvalid = "email_invalid";
    public const string EmailTaken = "email_taken";
    public const string PhoneRequired = "phone_required";
    public const string PhoneInvalid = "phone_invalid";
    public const string RequirementContact = "contact";
    public const string RequirementVerifyEmail = "verifyEmail";

    /// <summary>
    /// Examples: "050 123 45 67" becomes "+994501234567". "+994 (50) 123-45-67" and
    /// "00994501234567" give the same result.
    /// </summary>
    public static string? NormalizePhone(string? input)
    {
        var s = input?.Trim();
        if (string.IsNullOrEmpty(s) || s.Length > 32) return null;

        var digits = new StringBuilder();
        var sawPlus = false;
        foreach (var c in s)
        {
            // A plus is accepted only once and only before any digit; a later plus reaches the
            // default case and rejects the input.
            if (c == '+' && digits.Length == 0 && !sawPlus)
            {
                sawPlus = true;
                continue;
            }
            if (char.IsAsciiDigit(c))
            {
                digits.Append(c);
                continue;
            }

            switch (c)
            {
                case ' ': case '-': case '.': case '(': case ')':
                case '\u00A0':
                    continue;
                default:
                    return null;
            }
        }

        var d = digits.ToString();
        if (!sawPlus)
        {
            // Without a plus only three forms pass. A "00" prefix is stripped. A 10-digit number
            // with a leading zero gets 994 in place of the zero. Otherwise the number must already
            // be 12 digits starting with 994.
            if (d.StartsWith("00", StringComparison.Ordinal))
                d = d[2..];
            else if (d.Length == 10 && d[0] == '0') d = "994" + d[1..];
            else if (d.Length != 12 || !d.StartsWith("994", StringComparison.Ordinal)) return null;
        }

        // Drops a trunk zero written after the country code, so "+9940501234567" becomes
        // "+994501234567".
        if (d.Length == 13 && d.StartsWith("9940", StringComparison.Ordinal))
            d = "994" + d[4..];
        // The result must be 8 to 15 digits without a leading zero, and 994 numbers must be
        // exactly 12 digits.
        if (d.Length is < 8 or > 15 || d[0] == '0') return null;
        if (d.StartsWith("994", StringComparison.Ordinal) && d.Length != 12) return null;
        return "+" + d;
    }

    /// <summary>
    /// Returns the trimmed input unchanged, case included. Any input that MailAddress reads
    /// differently from the raw text is rejected.
    /// </summary>
    public static string? NormalizeEmail(string? input)
    {
        var s = input?.Trim();
        if (string.IsNullOrEmpty(s) || s.Length > MaxEmailLength || s.Any(IsForbidden)) return null;

        if (!MailAddress.TryCreate(s, out var mail) || !string.Equals(mail.Address, s, StringComparison.Ordinal)) return null;

        var host = mail.Host;
        var localPartLength = mail.User.Length;
        // The local part must be 1 to 64 characters. The host needs a dot, must not start or end
        // with a dot, must not start with a hyphen and must not contain "..".
        if (localPartLength <= 0 || localPartLength > 64 ||
            host.Length <= 2 || !host.Contains('.') ||
            host.StartsWith('.') || host.EndsWith('.') ||
            host.StartsWith('-') || host.Contains("..", StringComparison.Ordinal)) return null;
        return s;
    }

    public static string MaskEmail(string email)
    {
        var i = email.LastIndexOf('@');
        if (i <= 0) return "***";
        var mailbox = char.IsHighSurrogate(email[0]) && i > 1 ? email[..2] : email[..1];
        return mailbox + "***" + email[i..];
    }

    /// <summary>
    /// Returns the first error, email before phone, or null. Whitespace-only input counts as absent
    /// and leaves its out value null. On a phone error, email may already be set.
    /// </summary>
    public static string? Validate(string? emailInput, string? phoneInput, bool emailRequired, bool phoneRequired,
        out string? email, out string? phone)
    {
        email = null;
        phone = null;
        if (!string.IsNullOrWhiteSpace(emailInput))
        {
            email = NormalizeEmail(emailInput);
            if (email is null) return EmailInvalid;
        }
        else if (emailRequired) return EmailRequired;

        if (!string.IsNullOrWhiteSpace(phoneInput))
        {
            phone = NormalizePhone(phoneInput);
            if (phone is null) return PhoneInvalid;
        }
        else if (phoneRequired) return PhoneRequired;

        return null;
    }

    /// <summary>
    /// A role whose Role is not loaded counts as not admin.
    /// </summary>
    public static bool IsAdmin(User user)
    {
        return user.Roles.Any(r => r.Role?.Code == "admin");
    }

    /// <summary>
    /// Every user needs a phone; only admins also need an email.
    /// </summary>
    public static bool MissingContact(User user, bool isAdmin) =>
        user.Phone is null || (isAdmin && user.Email is null);

    /// <summary>
    /// Missing contact details take precedence; email verification is only demanded of admins whose
    /// details are complete.
    /// </summary>
    public static string? Requirement(User user, bool isAdmin)
    {
        if (MissingContact(user, isAdmin))
            return RequirementContact;

        return isAdmin && user.EmailVerifiedAtUtc is null ? RequirementVerifyEmail : null;
    }

    private static bool IsForbidden(char c) => char.IsWhiteSpace(c) || char.IsControl(c)
                                                                    || c is '"' or '(' or ')' or ',' or ':' or ';'
                                                                    or '<' or '>' or '[' or '\\' or ']';
}

public sealed class ContactUpdater(NorvalixDbContext db)
{
    /// <summary>
    /// Returns null on success after changing the user. Email is enforced only for admins when
    /// enforceRequired is set; phone whenever it is set. Blank input clears the stored value.
    /// </summary>
    public async Task<ObjectResult?> ApplyAsync(User user, string? emailInput, string? phoneInput,
        bool isAdmin, bool enforceRequired, CancellationToken ct)
    {
        var problem = ContactRules.Validate(emailInput, phoneInput,
            enforceRequired && isAdmin, enforceRequired, out var email, out var phone);
        if (problem is not null)
            return Problem(problem);

        var normalized = User.NormalizeEmail(email);
        var changed = normalized is not null && normalized != user.NormalizedEmail;
        // The uniqueness query runs only when the normalized email is present and differs from the
        // stored one, and it excludes this user.
        if (changed && await db.Users.AnyAsync(u => u.Id != user.Id && u.NormalizedEmail == normalized!, ct))
            return Problem(ContactRules.EmailTaken);

        // Any change of the normalized value resets verification, so a new address has to be
        // verified again.
        if (normalized != user.NormalizedEmail)
            user.EmailVerifiedAtUtc = null;
        user.Email = email;
        user.NormalizedEmail = normalized;
        user.Phone = phone;
        return null;
    }

    /// <summary>
    /// email_taken gives 409 and the other codes give 400. Any unrecognized code falls back to
    /// phone_invalid.
    /// </summary>
    public static ObjectResult Problem(string code) => code switch
    {
        ContactRules.EmailRequired => Field(400, "E-poçtu daxil edin", code, fieldName: "email"),
        ContactRules.EmailInvalid => Field(400, "E-poçt ünvanı düzgün deyil", code, fieldName: "email"),
        ContactRules.EmailTaken => Field(409, "Bu e-poçt başqa istifadəçiyə aiddir", code, fieldName: "email"),
        ContactRules.PhoneRequired => Field(400, "Telefonu daxil edin", code, fieldName: "phone"),
        _ => Field(400, "Telefon nömrəsi düzgün deyil", ContactRules.PhoneInvalid, fieldName: "phone")
    };

    /// <summary>
    /// The "field" extension tells the client which input the error belongs to.
    /// </summary>
    private static ObjectResult Field(int status, string title, string code, string fieldName) =>
        ApiProblem.Create(status, title, null, code, new Dictionary<string, object> { ["field"] = fieldName });
}
