using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Norvalix.Api.Maintenance;

/// <summary>
/// The resolved backup master key, as it lives on the machine. The wrapped copy in the database
/// is what restoring a backup on the same machine reads; this file gives scheduled, unattended
/// backups the same key without a password, which wrapping under a protector never could.
/// <para>
/// The file is sealed with Windows data protection for this machine: only this machine can open
/// it, which is the property the wrapped copy in the database needs but cannot have. On other
/// platforms it is the raw key, shielded by the folder's permissions alone.
/// </para>
/// </summary>
public static class BackupKeyFile
{
    private static readonly byte[] Magic = "WPKEY1"u8.ToArray();
    private static readonly byte[] Entropy = "daldabex-backup-master-key-v1"u8.ToArray();

    private const byte PlainMode = 0;
    private const byte DpapiMode = 1;

    /// <summary>The key at <paramref name="path"/>, or <c>null</c> when there is no such file.</summary>
    /// <exception cref="CryptographicException">
    /// The file exists but is not a key this machine can open: it was written elsewhere, the
    /// protection machinery is gone, or the file is not ours at all.
    /// </exception>
    public static byte[]? Read(string path)
        => Read(path, Entropy);

    public static byte[]? Read(string path, byte[] entropy)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        var blob = File.ReadAllBytes(path);
        // Six magic bytes, then one mode byte, then the payload; a file of seven bytes or fewer
        // has no payload and is rejected along with any file whose header differs.
        if (blob.Length <= Magic.Length + 1 || !blob.AsSpan(0, Magic.Length).SequenceEqual(Magic))
        {
            throw new CryptographicException("Açar faylının formatı tanınmır.");
        }

        var body = blob[(Magic.Length + 1)..];
        // A DPAPI-sealed file read on a platform other than Windows, or any unknown mode byte,
        // falls through to the same "cannot be opened here" error.
        var key = blob[Magic.Length] switch
        {
            PlainMode => body,
            DpapiMode when OperatingSystem.IsWindows() => Dpapi.Unprotect(body, entropy),
            _ => throw new CryptographicException("Açar faylı bu kompüterdə açıla bilmir."),
        };
        // Both branches must yield exactly 32 bytes, the length Write insists on, so a truncated
        // plain payload is caught here as damage.
        if (key.Length != 32)
        {
            throw new CryptographicException("Açar faylı zədələnib.");
        }

        return key;
    }

    /// <summary>
    /// Writes the key, replacing whatever was there. Protecting it is asked for, not assumed:
    /// the caller decides, and this only falls back to the raw key where there is nothing to
    /// protect it with.
    /// </summary>
    public static void Write(string path, byte[] masterKey, bool protect)
        => Write(path, masterKey, protect, Entropy);

    public static void Write(string path, byte[] masterKey, bool protect, byte[] entropy)
    {
        ArgumentOutOfRangeException.ThrowIfNotEqual(masterKey.Length, 32);

        // Asking for protection off Windows quietly writes the raw key with mode byte 0, so the
        // mode byte, not the caller's flag, records what was done.
        var useDpapi = protect && OperatingSystem.IsWindows();
        var payload = useDpapi ? Dpapi.Protect(masterKey, entropy) : masterKey;

        // Layout example: a 32-byte plain key gives 6 + 1 + 32 = 39 bytes.
        var blob = new byte[Magic.Length + 1 + payload.Length];
        Magic.CopyTo(blob, 0);
        blob[Magic.Length] = useDpapi ? DpapiMode : PlainMode;
        payload.CopyTo(blob, Magic.Length + 1);

        var directory = Path.GetDirectoryName(Path.GetFullPath(path));
        if (directory is not null)
        {
            Directory.CreateDirectory(directory);
        }

        // Writing beside the target and then moving over it means a reader sees either the old
        // file or the whole new one, never a half-written key.
        var temp = path + ".tmp";
        File.WriteAllBytes(temp, blob);
        File.Move(temp, path, overwrite: true);
    }

    private static class Dpapi
    {
        private const int UiForbidden = 0x1;
        /// <summary>
        /// Sealing with the machine flag is what makes the file open for any account on this
        /// machine but on no other; unprotecting needs no such flag.
        /// </summary>
        private const int LocalMachine = 0x4;

        [StructLayout(LayoutKind.Sequential)]
        private struct Blob
        {
            public int Length;
            public nint Data;

            public static Blob From(byte[] bytes)
            {
                // At least one byte is allocated so an empty array still gets a real pointer for
                // Free to release.
                var data = Marshal.AllocHGlobal(Math.Max(1, bytes.Length));
                Marshal.Copy(bytes, 0, data, bytes.Length);
                return new Blob { Length = bytes.Length, Data = data };
            }

            public readonly void Free()
            {
                if (Data != nint.Zero)
                {
                    Marshal.FreeHGlobal(Data);
                }
            }
        }

        [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CryptProtectData(
            ref Blob dataIn, string? description, ref Blob entropy,
            nint reserved, nint prompt, int flags, ref Blob dataOut);

        [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CryptUnprotectData(
            ref Blob dataIn, nint description, ref Blob entropy,
            nint reserved, nint prompt, int flags, ref Blob dataOut);

        [DllImport("kernel32.dll")]
        private static extern nint LocalFree(nint memory);

        public static byte[] Protect(byte[] data, byte[] entropy) => Run(data, entropy, protect: true);

        public static byte[] Unprotect(byte[] data, byte[] entropy) => Run(data, entropy, protect: false);

        private static byte[] Run(byte[] data, byte[] entropy, bool protect)
        {
            var input = Blob.From(data);
            var entropyBlob = Blob.From(entropy);
            // The output buffer is allocated by the native call and must go back through
            // LocalFree, not FreeHGlobal, which is why it is not freed by Blob.Free.
            Blob output = default;
            try
            {
                var ok = protect
                    ? CryptProtectData(ref input, "DaldaBex", ref entropyBlob, nint.Zero, nint.Zero, LocalMachine | UiForbidden, ref output)
                    : CryptUnprotectData(ref input, nint.Zero, ref entropyBlob, nint.Zero, nint.Zero, UiForbidden, ref output);
                if (!ok)
                {
                    // The last Win32 error is read before anything else can overwrite it, which
                    // SetLastError on the imports makes possible.
                    throw new CryptographicException("DPAPI xətası.",
                        new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
                }

                var result = new byte[output.Length];
                Marshal.Copy(output.Data, result, 0, output.Length);
                return result;
            }
            finally
            {
                input.Free();
                entropyBlob.Free();
                if (output.Data != nint.Zero)
                {
                    LocalFree(output.Data);
                }
            }
        }
    }
}
