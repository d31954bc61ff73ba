using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;

namespace Norvalix.Licensing.Backup;

/// <summary>
/// The .wolkbak format. Layout (integers little-endian):
/// "WPBAK1", int32 header length, the header as UTF-8 JSON, then chunks of
/// [flag byte: 1 = last chunk, 0 = more][int32 plaintext length][12-byte nonce][ciphertext][16-byte tag].
/// Each chunk is AES-GCM under the master key with AAD = SHA-256(header bytes) ‖ int64 chunk index ‖ flag,
/// so a changed header, reordered, dropped or cut-off chunks all fail. Nothing may follow the last chunk.
/// </summary>
public static class BackupFile
{
    static readonly byte[] Magic = "WPBAK1"u8.ToArray();
    const int MaxHeaderLength = 64 * 1024;
    const int NonceLength = 12;
    const int TagLength = 16;
    const int FrameLength = 1 + 4 + NonceLength;

    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
    };

    /// <summary>Encrypts <paramref name="plaintext"/> to <paramref name="output"/> in chunks of <paramref name="chunkSize"/> bytes.</summary>
    public static async Task<BackupHeader> WriteAsync(
        Stream plaintext, Stream output, byte[] masterKey, PasswordWrap? passwordWrap, KeyWrap vendorWrap,
        BackupMetadata metadata, DateTimeOffset createdAtUtc, int chunkSize, CancellationToken ct)
    {
        var header = new BackupHeader(
            BackupId: Guid.NewGuid().ToString("N"),
            CreatedAtUtc: createdAtUtc.ToUniversalTime(),
            KeyId: BackupCrypto.KeyId(masterKey),
            AppVersion: metadata.AppVersion,
            SchemaVersion: metadata.MigrationsApplied,
            CompanyName: metadata.CompanyName,
            LicenseMachineId: metadata.LicenseMachineId,
            ChunkSize: chunkSize,
            PasswordWrap: passwordWrap,
            VendorWrap: vendorWrap);
        var headerBytes = JsonSerializer.SerializeToUtf8Bytes(header, Json);

        var prefix = new byte[Magic.Length + 4];
        Magic.CopyTo(prefix, 0);
        BinaryPrimitives.WriteInt32LittleEndian(prefix.AsSpan(Magic.Length), headerBytes.Length);
        await output.WriteAsync(prefix, ct);
        await output.WriteAsync(headerBytes, ct);

        var headerHash = SHA256.HashData(headerBytes);
        using var aes = new AesGcm(masterKey, TagLength);
        var plain = new byte[chunkSize];
        var frame = new byte[FrameLength + chunkSize + TagLength];
        for (long index = 0; ; index++)
        {
            // A short read means the input has ended; that chunk (possibly empty) is the last one.
            var read = await plaintext.ReadAtLeastAsync(plain, chunkSize, throwOnEndOfStream: false, ct);
            var last = read < chunkSize;
            frame[0] = last ? (byte)1 : (byte)0;
            BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(1), read);
            RandomNumberGenerator.Fill(frame.AsSpan(5, NonceLength));
            aes.Encrypt(
                frame.AsSpan(5, NonceLength), plain.AsSpan(0, read),
                frame.AsSpan(FrameLength, read), frame.AsSpan(FrameLength + read, TagLength),
                ChunkAad(headerHash, index, frame[0]));
            await output.WriteAsync(frame.AsMemory(0, FrameLength + read + TagLength), ct);
            if (last)
                return header;
        }
    }

    /// <summary>Reads the header without the key; throws <see cref="BackupFormatException"/> for a file that is not a backup.</summary>
    public static async Task<BackupHeader> ReadHeaderAsync(Stream input, CancellationToken ct)
        => (await ReadHeaderCoreAsync(input, ct)).Header;

    /// <summary>Decrypts the whole file without writing it anywhere.</summary>
    /// <exception cref="BackupFormatException">The file is damaged or cut short.</exception>
    /// <exception cref="CryptographicException">The key is not this backup's key.</exception>
    public static Task VerifyAsync(Stream input, byte[] masterKey, CancellationToken ct)
        => DecryptCoreAsync(input, null, masterKey, ct);

    /// <summary>Decrypts the body into <paramref name="output"/> chunk by chunk; throws as <see cref="VerifyAsync"/>.</summary>
    public static Task DecryptAsync(Stream input, Stream output, byte[] masterKey, CancellationToken ct)
        => DecryptCoreAsync(input, output, masterKey, ct);

    static async Task DecryptCoreAsync(Stream input, Stream? output, byte[] masterKey, CancellationToken ct)
    {
        var (header, headerHash) = await ReadHeaderCoreAsync(input, ct);
        // A wrong key is told apart from damage: only a right key with a failing tag means damage.
        if (BackupCrypto.KeyId(masterKey) != header.KeyId)
            throw new CryptographicException("Açar bu nüsxənin açarı deyil.");

        using var aes = new AesGcm(masterKey, TagLength);
        var plain = new byte[header.ChunkSize];
        var frame = new byte[FrameLength + header.ChunkSize + TagLength];
        for (long index = 0; ; index++)
        {
            await ReadExactAsync(input, frame.AsMemory(0, FrameLength), ct);
            var length = BinaryPrimitives.ReadInt32LittleEndian(frame.AsSpan(1));
            if (frame[0] > 1 || length < 0 || length > header.ChunkSize)
                throw new BackupFormatException("Nüsxə faylı zədələnib.");

            await ReadExactAsync(input, frame.AsMemory(FrameLength, length + TagLength), ct);
            try
            {
                aes.Decrypt(
                    frame.AsSpan(5, NonceLength), frame.AsSpan(FrameLength, length),
                    frame.AsSpan(FrameLength + length, TagLength), plain.AsSpan(0, length),
                    ChunkAad(headerHash, index, frame[0]));
            }
            catch (AuthenticationTagMismatchException e)
            {
                throw new BackupFormatException("Nüsxə faylı zədələnib.", e);
            }

            if (output is not null)
                await output.WriteAsync(plain.AsMemory(0, length), ct);
            if (frame[0] == 1)
                break;
        }

        if (await input.ReadAsync(new byte[1], ct) != 0)
            throw new BackupFormatException("Nüsxə faylının sonunda artıq məlumat var.");
    }

    static async Task<(BackupHeader Header, byte[] Hash)> ReadHeaderCoreAsync(Stream input, CancellationToken ct)
    {
        var prefix = new byte[Magic.Length + 4];
        await ReadExactAsync(input, prefix, ct);
        var length = BinaryPrimitives.ReadInt32LittleEndian(prefix.AsSpan(Magic.Length));
        if (!prefix.AsSpan(0, Magic.Length).SequenceEqual(Magic) || length is <= 0 or > MaxHeaderLength)
            throw new BackupFormatException("Fayl ehtiyat nüsxəsi deyil.");

        var bytes = new byte[length];
        await ReadExactAsync(input, bytes, ct);
        try
        {
            var header = JsonSerializer.Deserialize<BackupHeader>(bytes, Json)
                ?? throw new BackupFormatException("Nüsxənin başlığı oxunmur.");
            return (header, SHA256.HashData(bytes));
        }
        catch (JsonException e)
        {
            throw new BackupFormatException("Nüsxənin başlığı oxunmur.", e);
        }
    }

    static async Task ReadExactAsync(Stream input, Memory<byte> buffer, CancellationToken ct)
    {
        try
        {
            await input.ReadExactlyAsync(buffer, ct);
        }
        catch (EndOfStreamException e)
        {
            throw new BackupFormatException("Nüsxə faylı yarımçıqdır.", e);
        }
    }

    static byte[] ChunkAad(byte[] headerHash, long index, byte flag)
    {
        var aad = new byte[headerHash.Length + 8 + 1];
        headerHash.CopyTo(aad, 0);
        BinaryPrimitives.WriteInt64LittleEndian(aad.AsSpan(headerHash.Length), index);
        aad[^1] = flag;
        return aad;
    }
}
