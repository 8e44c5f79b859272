/*
 * Encrypts and decrypts a backup file as a series of separately authenticated chunks. EncryptAsync
 * writes a 40-byte header, then one record per chunk: a 4-byte big-endian length, the ciphertext
 * and a 16-byte tag. DecryptAsync reads the header back and derives the key again with the stored
 * iteration count. It then verifies each record in order, building Nonce and Aad from the same
 * index and last flag the writer used.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Marquee.Server.Backup;

/// <summary>
/// Client-side encryption for remote backups. The archive is split into 1 MiB
/// chunks, each encrypted with AES-256-GCM, so files of any size go through
/// without holding them in memory. The key is derived from the password with
/// PBKDF2-SHA256.
///
/// Each chunk uses a unique nonce (base XOR chunk index), and its associated data
/// includes the index and whether it's the last one, so chunks cannot be
/// reordered or dropped unnoticed.
/// </summary>
public static class BackupEncryption
{
    public const string SecretName = "backup-password";

    public const int MinPasswordLength = 8;

    private static readonly byte[] Magic = "NFXBAK01"u8.ToArray();

    /// <summary>
    /// Used only when encrypting. The count is written into the header, so decryption follows
    /// whatever the file says, within the range checked there.
    /// </summary>
    private const int Iterations = 600_000;

    private const int ChunkSize = 1024 * 1024;

    private const int TagSize = 16;

    /// <summary>
    /// Magic (8) + iteration count (4) + salt (16) + nonce base (12) = 40 bytes, at offsets 0, 8,
    /// 12 and 28.
    /// </summary>
    private const int HeaderSize = 8 + 4 + 16 + 12;

    public static bool IsEncrypted(string path)
    {
        using var stream = File.OpenRead(path);
        Span<byte> head = stackalloc byte[Magic.Length];
        return stream.ReadAtLeast(head, Magic.Length, throwOnEndOfStream: false) == Magic.Length
               && head.SequenceEqual(Magic);
    }

    public static async Task EncryptAsync(string source, string destination, string password, CancellationToken ct)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        var nonceBase = RandomNumberGenerator.GetBytes(12);
        using var aes = new AesGcm(DeriveKey(password, salt, Iterations), TagSize);

        await using var input = File.OpenRead(source);
        await using var output = File.Create(destination);

        var header = new byte[HeaderSize];
        Magic.CopyTo(header, 0);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(8), Iterations);
        salt.CopyTo(header, 12);
        nonceBase.CopyTo(header, 28);
        await output.WriteAsync(header, ct);

        // Lookahead reading: only the last chunk gets the flag in its AAD.
        var plain = new byte[ChunkSize];
        // The two buffers swap each round, so the next chunk is already read when deciding whether
        // the current one is last.
        var next = new byte[ChunkSize];
        var cipher = new byte[ChunkSize];
        var tag = new byte[TagSize];
        var length = new byte[4];
        var read = await input.ReadAtLeastAsync(plain, ChunkSize, throwOnEndOfStream: false, ct);
        long index = 0;
        while (true)
        {
            // A short read means end of input, so the lookahead is skipped. Example: 2.5 MiB gives
            // chunks of 1, 1 and 0.5 MiB with only the third flagged last. Exactly 1 MiB gives one
            // chunk flagged last. An empty file gives one zero-length chunk that still carries a
            // tag.
            var nextRead = read == ChunkSize
                ? await input.ReadAtLeastAsync(next, ChunkSize, throwOnEndOfStream: false, ct)
                : 0;
            var last = nextRead == 0;
            aes.Encrypt(
                Nonce(nonceBase, index),
                plain.AsSpan(0, read),
                cipher.AsSpan(0, read),
                tag,
                Aad(index, last));
            // GCM adds no padding, so the ciphertext is exactly as long as this length.
            BinaryPrimitives.WriteInt32BigEndian(length, read);
            await output.WriteAsync(length, ct);
            await output.WriteAsync(cipher.AsMemory(0, read), ct);
            await output.WriteAsync(tag, ct);
            if (last) break;
            (plain, next) = (next, plain);
            read = nextRead;
            index++;
        }
    }

    /// <summary>
    /// Decrypts into <paramref name="destination"/>. If anything goes wrong,
    /// the partial copy is removed.
    /// </summary>
    public static async Task DecryptAsync(string source, string destination, string password, CancellationToken ct)
    {
        await using var input = File.OpenRead(source);
        var header = new byte[HeaderSize];
        if (await input.ReadAtLeastAsync(header, HeaderSize, throwOnEndOfStream: false, ct) != HeaderSize
            || !header.AsSpan(0, 8).SequenceEqual(Magic))
            throw new InvalidDataException(Path.GetFileName(source) + " is not an encrypted NO-Flix backup.");
        var iterations = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(8));
        // Bounds the stored count so a corrupted header cannot cause an extreme or trivially short
        // key derivation.
        if (iterations < 100_000 || iterations > 10_000_000)
            throw new InvalidDataException(Path.GetFileName(source) + " has an invalid encryption header.");
        var salt = header[12..28];
        var nonceBase = header[28..HeaderSize];

        using var aes = new AesGcm(DeriveKey(password, salt, iterations), TagSize);

        var cipher = new byte[ChunkSize];
        var plain = new byte[ChunkSize];
        var tag = new byte[TagSize];
        var length = new byte[4];
        var completed = false;
        try
        {
            await using var output = File.Create(destination);
            long index = 0;
            while (true)
            {
                if (await input.ReadAtLeastAsync(length, 4, throwOnEndOfStream: false, ct) != 4)
                    throw new BackupPasswordException("damaged");
                var size = BinaryPrimitives.ReadInt32BigEndian(length);
                // Keeps the length within the buffers; any other value can only come from a
                // corrupt file.
                if (size < 0 || size > ChunkSize)
                    throw new BackupPasswordException("damaged");
                if (await input.ReadAtLeastAsync(cipher.AsMemory(0, size), size, throwOnEndOfStream: false, ct) != size)
                    throw new BackupPasswordException("damaged");
                if (await input.ReadAtLeastAsync(tag, TagSize, throwOnEndOfStream: false, ct) != TagSize)
                    throw new BackupPasswordException("damaged");
                // The last flag comes from reaching end of file. A truncated file therefore ends
                // on a chunk that was encrypted as not-last, and trailing bytes make the real last
                // chunk read as not-last. Both fail authentication.
                var last = input.Position == input.Length;
                try
                {
                    aes.Decrypt(
                        Nonce(nonceBase, index),
                        cipher.AsSpan(0, size),
                        tag,
                        plain.AsSpan(0, size),
                        Aad(index, last));
                }
                catch (AuthenticationTagMismatchException)
                {
                    // A tag failure on the first chunk is most likely a wrong key. Once chunk 0
                    // has verified, the key is known to be right, so later failures mean damage.
                    throw new BackupPasswordException(index == 0 ? "wrong_password" : "damaged");
                }
                await output.WriteAsync(plain.AsMemory(0, size), ct);
                if (last) break;
                index++;
            }
            completed = true;
        }
        finally
        {
            // Any exception, cancellation included, leaves completed false and removes the partial
            // plaintext. The output is already disposed here, because its using scope ends inside
            // the try.
            if (!completed && File.Exists(destination)) File.Delete(destination);
        }
    }

    /// <summary>Derives the 256-bit key with PBKDF2-SHA256, using the iteration count given.</summary>
    private static byte[] DeriveKey(string password, byte[] salt, int iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, iterations, HashAlgorithmName.SHA256, 32);

    /// <summary>
    /// Treats bytes 4 to 11 of the 12-byte base as a big-endian 64-bit value and XORs the index
    /// into it; bytes 0 to 3 stay fixed. Example: index 3 flips the two lowest bits of the final
    /// byte. Cloning leaves the base unchanged for the next chunk.
    /// </summary>
    private static byte[] Nonce(byte[] nonceBase, long index)
    {
        var nonce = (byte[])nonceBase.Clone();
        var counter = BinaryPrimitives.ReadInt64BigEndian(nonce.AsSpan(4)) ^ index;
        BinaryPrimitives.WriteInt64BigEndian(nonce.AsSpan(4), counter);
        return nonce;
    }

    /// <summary>
    /// Nine bytes: the index as a big-endian 64-bit value, then 1 for the last chunk or 0
    /// otherwise. Writer and reader must build it identically.
    /// </summary>
    private static byte[] Aad(long index, bool last)
    {
        var aad = new byte[9];
        BinaryPrimitives.WriteInt64BigEndian(aad, index);
        aad[8] = last ? (byte)1 : (byte)0;
        return aad;
    }
}

/// <summary>Marks password problems with a stable code.</summary>
public sealed class BackupPasswordException(string code) : Exception(code)
{
    /// <summary>
    /// This code raises wrong_password or damaged.
    /// </summary>
    public string Code { get; } = code;
}
