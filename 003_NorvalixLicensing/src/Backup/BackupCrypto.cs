using System.Security.Cryptography;
using System.Text;

namespace Norvalix.Licensing.Backup;

/// <summary>
/// Key handling for backups and sync: AES-GCM sealing (nonce 12, tag 16), key wraps to an EC P-256
/// public key (ephemeral ECDH + HKDF-SHA256 with a context label) and wraps by password (PBKDF2-SHA256).
/// </summary>
public static class BackupCrypto
{
    const int KeyLength = 32;
    const int NonceLength = 12;
    const int TagLength = 16;
    const int SaltLength = 16;

    /// <summary>A new random 256-bit master key.</summary>
    public static byte[] NewMasterKey() => RandomNumberGenerator.GetBytes(KeyLength);

    /// <summary>16 uppercase hex characters of SHA-256("norvalix-backup-key-id:" ‖ key).</summary>
    public static string KeyId(byte[] key)
    {
        byte[] buf = [.. "norvalix-backup-key-id:"u8, .. key];
        return Convert.ToHexString(SHA256.HashData(buf), 0, 8);
    }

    /// <summary>The backup password rule: 8 to 128 characters, as for account passwords.</summary>
    public static bool IsAcceptablePassword(string password)
        => password is { Length: >= 8 and <= 128 };

    /// <summary>Wraps <paramref name="key"/> under a key derived from the password.</summary>
    public static PasswordWrap WrapWithPassword(byte[] key, string password, int iterations)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltLength);
        var kek = PasswordKey(password, salt, iterations);
        var (nonce, data) = Seal(kek, key, []);
        CryptographicOperations.ZeroMemory(kek);
        return new PasswordWrap(
            Convert.ToBase64String(salt), iterations, Convert.ToBase64String(nonce), Convert.ToBase64String(data));
    }

    /// <summary>Opens a password wrap; false for a wrong password.</summary>
    public static bool TryUnwrapWithPassword(PasswordWrap wrap, string password, out byte[] key)
    {
        var kek = PasswordKey(password, Convert.FromBase64String(wrap.Salt), wrap.Iterations);
        try
        {
            key = Open(kek, Convert.FromBase64String(wrap.Nonce), Convert.FromBase64String(wrap.Data), []);
            return true;
        }
        catch (CryptographicException)
        {
            key = [];
            return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(kek);
        }
    }

    /// <summary>
    /// Wraps <paramref name="key"/> so only the holder of the private half of
    /// <paramref name="publicKeyPem"/> (P-256) can open it; <paramref name="label"/> must match on unwrap.
    /// </summary>
    public static KeyWrap WrapForPublicKey(byte[] key, string publicKeyPem, string label)
    {
        using var recipient = ECDiffieHellman.Create();
        recipient.ImportFromPem(publicKeyPem);
        using var ephemeral = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var ephemeralPublic = ephemeral.ExportSubjectPublicKeyInfo();
        var kek = WrapKey(ephemeral.DeriveRawSecretAgreement(recipient.PublicKey), ephemeralPublic, label);
        var (nonce, data) = Seal(kek, key, []);
        CryptographicOperations.ZeroMemory(kek);
        return new KeyWrap(
            Convert.ToBase64String(ephemeralPublic), Convert.ToBase64String(nonce), Convert.ToBase64String(data));
    }

    /// <summary>Opens a public-key wrap; throws <see cref="CryptographicException"/> for a wrong key or label.</summary>
    public static byte[] UnwrapWithPrivateKey(KeyWrap wrap, string privateKeyPem, string label)
    {
        using var own = ECDiffieHellman.Create();
        own.ImportFromPem(privateKeyPem);
        var ephemeralPublic = Convert.FromBase64String(wrap.EphemeralPublicKey);
        using var ephemeral = ECDiffieHellman.Create();
        ephemeral.ImportSubjectPublicKeyInfo(ephemeralPublic, out _);
        var kek = WrapKey(own.DeriveRawSecretAgreement(ephemeral.PublicKey), ephemeralPublic, label);
        try
        {
            return Open(kek, Convert.FromBase64String(wrap.Nonce), Convert.FromBase64String(wrap.Data), []);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(kek);
        }
    }

    /// <summary>A new P-256 key pair as PEM (PKCS#8 private, SubjectPublicKeyInfo public).</summary>
    public static (string PrivateKeyPem, string PublicKeyPem) NewTransferKeyPair()
    {
        using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        return (ecdh.ExportPkcs8PrivateKeyPem(), ecdh.ExportSubjectPublicKeyInfoPem());
    }

    /// <summary>AES-GCM with a random nonce; Data is the ciphertext followed by the 16-byte tag.</summary>
    public static (byte[] Nonce, byte[] Data) Seal(byte[] key, byte[] plaintext, byte[] aad)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceLength);
        var data = new byte[plaintext.Length + TagLength];
        using var aes = new AesGcm(key, TagLength);
        aes.Encrypt(nonce, plaintext, data.AsSpan(0, plaintext.Length), data.AsSpan(plaintext.Length), aad);
        return (nonce, data);
    }

    /// <summary>Opens what <see cref="Seal"/> made; throws <see cref="CryptographicException"/> on any mismatch.</summary>
    public static byte[] Open(byte[] key, byte[] nonce, byte[] data, byte[] aad)
    {
        if (data.Length < TagLength)
            throw new CryptographicException("Şifrəli məlumat natamamdır.");

        var plaintext = new byte[data.Length - TagLength];
        using var aes = new AesGcm(key, TagLength);
        aes.Decrypt(nonce, data.AsSpan(0, plaintext.Length), data.AsSpan(plaintext.Length), plaintext, aad);
        return plaintext;
    }

    static byte[] PasswordKey(string password, byte[] salt, int iterations)
        => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, iterations, HashAlgorithmName.SHA256, KeyLength);

    // The ephemeral public key is the HKDF salt, so each wrap gets its own key even for one secret.
    static byte[] WrapKey(byte[] secret, byte[] ephemeralPublic, string label)
    {
        var kek = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, KeyLength, ephemeralPublic, Encoding.UTF8.GetBytes(label));
        CryptographicOperations.ZeroMemory(secret);
        return kek;
    }
}
