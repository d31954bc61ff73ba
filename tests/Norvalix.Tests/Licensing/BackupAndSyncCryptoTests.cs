/*
 * Writes a backup file into memory with a random master key, wrapped both under a password and to
 * a public key. It then checks that the header reads back without any key and that either wrap
 * yields a key that decrypts the body. It also checks that altered, truncated or wrongly keyed
 * files and other formats are refused. The other tests seal sync messages under an org key bound
 * to their routing, and wrap that org key to one device's public key.
 */
using System.Security.Cryptography;
using Norvalix.Licensing.Backup;
using Norvalix.Licensing.Online;
using Xunit;

namespace Norvalix.Tests.Licensing;

/// <summary>
/// The .wolkbak file as BackupService writes it and restore reads it; sync messages sealed under
/// the org key, and the org key wrapped to a device.
/// </summary>
public class BackupAndSyncCryptoTests
{
    /// <summary>
    /// A small chunk size lets a few kilobytes of input span several chunks.
    /// </summary>
    const int ChunkSize = 1024;
    /// <summary>
    /// The same label must be passed when wrapping and unwrapping, or the vendor wrap will not
    /// open.
    /// </summary>
    const string VendorLabel = "daldabex-backup-vendor-v1";

    // 2.5 chunks, so the body has full chunks and a short last one.
    static readonly byte[] Plain = RandomNumberGenerator.GetBytes(ChunkSize * 2 + ChunkSize / 2);

    /// <summary>
    /// Returns the file bytes together with everything a reader needs to open them: the master key,
    /// the vendor private key and the header as written.
    /// </summary>
    static async Task<(byte[] File, byte[] MasterKey, string VendorPrivatePem, BackupHeader Header)> WriteAsync()
    {
        var masterKey = BackupCrypto.NewMasterKey();
        var (vendorPrivate, vendorPublic) = BackupCrypto.NewTransferKeyPair();
        using var output = new MemoryStream();
        var header = await BackupFile.WriteAsync(
            new MemoryStream(Plain), output, masterKey,
            BackupCrypto.WrapWithPassword(masterKey, "nüsxə-parolu", 1000),
            BackupCrypto.WrapForPublicKey(masterKey, vendorPublic, VendorLabel),
            new BackupMetadata("1.2.3", "20250101_Init", "Mağaza", "MACHINE"),
            DateTimeOffset.UtcNow, ChunkSize, CancellationToken.None);
        // The MemoryStream is read out before the using disposes it.
        return (output.ToArray(), masterKey, vendorPrivate, header);
    }

    static async Task<byte[]> DecryptAsync(byte[] file, byte[] key)
    {
        using var output = new MemoryStream();
        await BackupFile.DecryptAsync(new MemoryStream(file), output, key, CancellationToken.None);
        return output.ToArray();
    }

    [Fact]
    public async Task Header_is_read_without_key_and_both_wraps_open_the_body()
    {
        var (file, _, vendorPrivate, written) = await WriteAsync();

        var header = await BackupFile.ReadHeaderAsync(new MemoryStream(file), CancellationToken.None);
        // The header read from the bytes alone must equal what WriteAsync reported.
        Assert.Equal(written, header);
        Assert.Equal("20250101_Init", header.SchemaVersion);

        var byVendor = BackupCrypto.UnwrapWithPrivateKey(header.VendorWrap, vendorPrivate, VendorLabel);
        Assert.Equal(Plain, await DecryptAsync(file, byVendor));

        // A wrong password returns false instead of throwing.
        Assert.False(BackupCrypto.TryUnwrapWithPassword(header.PasswordWrap!, "yanlış-parol", out _));
        Assert.True(BackupCrypto.TryUnwrapWithPassword(header.PasswordWrap!, "nüsxə-parolu", out var byPassword));
        Assert.Equal(Plain, await DecryptAsync(file, byPassword));
    }

    [Fact]
    public async Task Damaged_truncated_or_foreign_files_are_refused()
    {
        var (file, masterKey, _, _) = await WriteAsync();
        Task Verify(byte[] bytes, byte[] key) => BackupFile.VerifyAsync(new MemoryStream(bytes), key, CancellationToken.None);

        await Verify(file, masterKey);

        var flipped = (byte[])file.Clone();
        // Half a chunk from the end falls inside the data of the short last chunk, just before its
        // 16-byte tag.
        flipped[^(ChunkSize / 2)] ^= 0x01;
        await Assert.ThrowsAsync<BackupFormatException>(() => Verify(flipped, masterKey));

        // The whole last chunk (frame 17 + data + tag 16) is cut off: every remaining chunk is intact.
        var withoutLast = file[..^(17 + ChunkSize / 2 + 16)];
        // The cut falls exactly on a chunk boundary, so only a check that the file ends where it
        // should can catch it.
        await Assert.ThrowsAsync<BackupFormatException>(() => Verify(withoutLast, masterKey));

        // A wrong key surfaces as a CryptographicException, not as a format error.
        await Assert.ThrowsAsync<CryptographicException>(() => Verify(file, BackupCrypto.NewMasterKey()));
        // Bytes in some other format are refused when the header is read, before any key is
        // needed.
        await Assert.ThrowsAsync<BackupFormatException>(
            () => BackupFile.ReadHeaderAsync(new MemoryStream("PGDMP custom archive"u8.ToArray()), CancellationToken.None));
    }

    [Fact]
    public void Message_opens_only_with_its_key_and_routing()
    {
        var orgKey = SyncCrypto.NewOrgKey();
        var id = Guid.NewGuid();
        // The org, sender, recipient, id and message type passed here must match when the message
        // is opened.
        var (nonce, data) = SyncCrypto.Seal(orgKey, "salam"u8.ToArray(), "ORG1", "HQ", "B1", id, "stock");
        SyncIncomingMessage Message(string to) => new(1, id, "HQ", to, "stock", DateTimeOffset.UtcNow, nonce, data);

        // Opening with the lowercase org id still succeeds, so the org id is matched regardless of
        // case.
        Assert.Equal("salam"u8.ToArray(), SyncCrypto.Open(orgKey, Message("B1"), "org1"));
        // The same sealed bytes addressed to another branch fail, because the recipient is bound
        // into the seal.
        Assert.ThrowsAny<CryptographicException>(() => SyncCrypto.Open(orgKey, Message("B2"), "org1"));
        Assert.ThrowsAny<CryptographicException>(() => SyncCrypto.Open(SyncCrypto.NewOrgKey(), Message("B1"), "org1"));
    }

    [Fact]
    public void Org_key_unwraps_only_with_the_requesters_private_key()
    {
        var orgKey = SyncCrypto.NewOrgKey();
        var (devicePrivate, devicePublic) = BackupCrypto.NewTransferKeyPair();
        var (otherPrivate, _) = BackupCrypto.NewTransferKeyPair();

        var wrap = SyncCrypto.WrapOrgKey(orgKey, devicePublic);

        Assert.Equal(orgKey, SyncCrypto.UnwrapOrgKey(wrap, devicePrivate));
        // Another key pair's private key cannot open the wrap.
        Assert.ThrowsAny<CryptographicException>(() => SyncCrypto.UnwrapOrgKey(wrap, otherPrivate));
    }
}
