using System.Security.Cryptography;
using System.Text;
using Norvalix.Licensing.Backup;

namespace Norvalix.Licensing.Online;

/// <summary>
/// Senkronizasyon kripto yardımcıları: orgKey üretimi, cihaza zarflanması ve
/// mesajların yönlendirme bilgisine (AAD) bağlı olarak şifrelenip çözülmesi.
/// </summary>
public static class SyncCrypto
{
    /// <summary>
    /// Every message AAD starts with this label, so changing it makes all messages sealed under the
    /// old label fail to open.
    /// </summary>
    const string AadPrefix = "daldabex-sync-v1";

    /// <summary>Yeni bir 256-bit orgKey (kriptografik tam rastgele).</summary>
    public static byte[] NewOrgKey() => RandomNumberGenerator.GetBytes(SyncProtocol.OrgKeyLength);

    /// <summary>OrgKeyId özeti: 16 hex karakter (8 bayt).</summary>
    public static string OrgKeyId(byte[] orgKey)
    {
        ValidateKey(orgKey);
        // The domain-separation prefix is hashed together with the key, so this id differs from a
        // plain hash of the key; its bytes must stay fixed or stored ids stop matching.
        Span<byte> prefix = stackalloc byte[19] // "daldabex-org-key-id:"
        {
            (byte)'w',(byte)'o',(byte)'l',(byte)'k',(byte)'p',(byte)'o',(byte)'s',(byte)'-',
            (byte)'o',(byte)'r',(byte)'g',(byte)'-',(byte)'k',(byte)'e',(byte)'y',(byte)'-',
            (byte)'i',(byte)'d',(byte)':'
        };
        Span<byte> buf = new byte[prefix.Length + orgKey.Length];
        prefix.CopyTo(buf);
        orgKey.AsSpan().CopyTo(buf[prefix.Length..]);
        // Only the first 8 of the 32 hash bytes are kept, giving 16 uppercase hex characters; it
        // identifies the key without revealing it.
        return Convert.ToHexString(SHA256.HashData(buf), 0, 8);
    }

    // ------------------------------------------------------------------
    // Onay zarflama
    // ------------------------------------------------------------------

    /// <summary>orgKey'i talep eden cihazın <paramref name="requesterPublicKeyPem"/>
    /// public key'ine zarflar (yalnızca o cihaz açabilir).</summary>
    public static KeyWrap WrapOrgKey(byte[] orgKey, string requesterPublicKeyPem)
    {
        ValidateKey(orgKey);
        // The same context label must be passed to UnwrapOrgKey, or unwrapping fails.
        return BackupCrypto.WrapForPublicKey(orgKey, requesterPublicKeyPem, SyncProtocol.OrgKeyContext);
    }

    /// <summary>Cihazda orgKey'i açar.</summary>
    public static byte[] UnwrapOrgKey(KeyWrap wrap, string requesterPrivateKeyPem)
        => BackupCrypto.UnwrapWithPrivateKey(wrap, requesterPrivateKeyPem, SyncProtocol.OrgKeyContext);

    // ------------------------------------------------------------------
    // Public parmak izi (UI'de karşılaştırma için)
    // ------------------------------------------------------------------

    /// <summary>"XXXX-XXXX-XXXX-XXXX" biçiminde 16 hex parmak izi (SHA-256'nın ilk 8 baytı).</summary>
    public static string PublicKeyFingerprint(string publicKeyPem)
    {
        using var pub = ECDiffieHellman.Create();
        // Re-exporting as SubjectPublicKeyInfo DER means PEM whitespace or line breaks do not
        // change the fingerprint.
        pub.ImportFromPem(publicKeyPem);
        byte[] der = pub.ExportSubjectPublicKeyInfo();
        var hex = Convert.ToHexString(SHA256.HashData(der), 0, 8);
        // The 16 hex characters are split into four groups of four, e.g. "A1B2C3D4E5F60718"
        // becomes "A1B2-C3D4-E5F6-0718".
        return $"{hex[..4]}-{hex[4..8]}-{hex[8..12]}-{hex[12..16]}";
    }

    // ------------------------------------------------------------------
    // AAD (Additional Authenticated Data)
    // ------------------------------------------------------------------

    /// <summary>AAD = prefix, orgId, from, to, id ve type alanlarının satır sonu ('\n')
    /// ile birleştirilmiş hali (UTF8). Ciphertext başka bir mesaj bağlamında
    /// kullanılırsa çözme başarısız olur.</summary>
    public static byte[] AssociatedData(string orgId, string from, string to, Guid id, string type)
    {
        // orgId harf büyüklüğünden bağımsız olsun diye küçük harfe çevrilir.
        return Encoding.UTF8.GetBytes(string.Join(
            '\n', AadPrefix, orgId.ToLowerInvariant(), from, to, id.ToString("D"), type));
    }

    // ------------------------------------------------------------------
    // Mesaj zarflama
    // ------------------------------------------------------------------

    /// <summary>Bir mesajı orgKey ile şifreler.</summary>
    public static (byte[] Nonce, byte[] Data) Seal(
        byte[] orgKey, byte[] plaintext, string orgId, string from, string to, Guid id, string type)
    {
        // Rejects a null key or one that is not 32 bytes before encrypting.
        ValidateKey(orgKey);
        return BackupCrypto.Seal(orgKey, plaintext, AssociatedData(orgId, from, to, id, type));
    }

    /// <summary>Bir mesajı <paramref name="message"/> AAD'si ile çözer.</summary>
    public static byte[] Open(byte[] orgKey, SyncIncomingMessage message, string orgId)
    {
        ValidateKey(orgKey);
        // The AAD is rebuilt from the received routing fields, so it must match what Seal used,
        // with orgId compared case-insensitively.
        return BackupCrypto.Open(
            orgKey, message.Nonce, message.Data,
            AssociatedData(orgId, message.From, message.To, message.Id, message.Type));
    }

    static void ValidateKey(byte[] orgKey)
    {
        // A null key is reported as an ArgumentException, the same as a wrong length.
        if (orgKey is null || orgKey.Length != SyncProtocol.OrgKeyLength)
            throw new ArgumentException("OrgKey 32 bayt olmalıdır.", nameof(orgKey));
    }
}
