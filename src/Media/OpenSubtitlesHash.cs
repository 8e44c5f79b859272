namespace Marquee.Server.Media;

/// <summary>
/// The file-hash scheme OpenSubtitles keys its catalogue by: file length plus the sum of the first and last 64 KiB,
/// read as a little-endian 64-bit checksum. It survives renames and rehomed files, which is the point — subtitle lookup
/// by name alone would mis-match every release group's differently-spelled copy of the same film.
/// </summary>
public static class OpenSubtitlesHash
{
    public static string Compute(Stream stream)
    {
        var length = stream.Length;
        // Both 64 KiB windows must fit: 131072 = 2 × 65536. Smaller files throw rather than hash
        // overlapping data.
        if (length < 131072)
        {
            throw new InvalidDataException("File too small for OpenSubtitles hash.");
        }

        // The sum is meant to wrap modulo 2^64. unchecked keeps a checked build from throwing on
        // overflow.
        unchecked
        {
            var hash = (ulong)length;
            var buffer = new byte[65536];

            stream.Position = 0;
            stream.ReadExactly(buffer);
            hash = Sum(hash, buffer);

            stream.Position = length - 65536;
            stream.ReadExactly(buffer);
            hash = Sum(hash, buffer);

            // "x16" gives exactly 16 lowercase hex digits, zero-padded.
            return hash.ToString("x16");
        }
    }

    internal static ulong Sum(ulong h, byte[] b)
    {
        // Steps in 8-byte words, so the buffer length must be a multiple of 8, as 65536 is.
        for (var i = 0; i < b.Length; i += 8)
        {
            h += BitConverter.ToUInt64(b, i);
        }
        return h;
    }
}
