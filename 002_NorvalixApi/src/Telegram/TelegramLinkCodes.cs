using System.Security.Cryptography;
using System.Collections.Concurrent;

namespace Norvalix.Api.Telegram;

/// <summary>Bağlantı kodu — jurnalda qalmır, qısa ömürlüdür və yalnız bir dəfə işləyir.</summary>
public sealed class TelegramLinkCodes(TimeProvider time)
{
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);

    /// <summary>Qarışan simvollar (I, O, 0, 1) çıxarılıb — telefondan köçürəndə səhv düşməsin.</summary>
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>
    /// The comparer is case-insensitive, so a code typed in lowercase still matches.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _codes = new(StringComparer.OrdinalIgnoreCase);

    public (string Code, DateTimeOffset ExpiresAtUtc) Create()
    {
        var now = time.GetUtcNow();

        // Vaxtı keçmişləri süpürülür — əks halda lüğət sonsuz böyüyür.
        foreach (var (key, expires) in _codes)
            if (expires <= now)
                _codes.TryRemove(key, out _);

        // There are 32 symbols and 8 characters, giving 32^8 ≈ 1.1×10^12 possible codes. A
        // collision would overwrite the earlier expiry.
        var code = RandomNumberGenerator.GetString(Alphabet, 8);
        var expiresAt = now + Lifetime;
        _codes[code] = expiresAt;
        return (code, expiresAt);
    }

    /// <summary>Yalnız <c>ConcurrentDictionary.TryRemove</c> — atomikdir; eyni kod iki telefonda eyni anda sınanarsa yalnız ilki qəbul olunur.</summary>
    public bool TryConsume(string code) =>
        _codes.TryRemove(code.Trim(), out var expiresAt) && time.GetUtcNow() < expiresAt;

    /// <summary>Bütün aktiv kodları silir.</summary>
    public void Clear() => _codes.Clear();
}
