/*
 * Serves image files from disk as HTTP file results, keeping the bytes of small files in a
 * size-bounded MemoryCache keyed by path so repeat requests skip the disk read. ServeAsync decides
 * between streaming from disk and using the cache, and checks a cached entry against the file's
 * current write time. Resize and Clear publish a new MemoryCache before disposing the old one,
 * while hit and miss counters persist across Resize and are reported by Stats.
 */
namespace Marquee.Server.Infrastructure;

using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Net.Http.Headers;

/// <summary>In‑memory cache for small poster/avatar files. Disabled by default
/// (limit 0 → pass‑through). Files larger than a quarter of the limit are not
/// cached; when the limit is reached 25% is compacted away, and items that idle
/// for a day expire. Changing the limit starts a fresh cache.</summary>
public sealed class ArtworkCache : IDisposable
{
    /// <summary>
    /// Absolute cap of 8 MiB (8388608 bytes), applied even when a quarter of the limit would be
    /// larger.
    /// </summary>
    public const int MaxEntryBytes = 8 * 1024 * 1024;

    /// <summary>
    /// Starts as a 1-byte cache; ServeAsync never touches it while limit is 0.
    /// </summary>
    private MemoryCache cache = New(1);
    private long limit;
    private long hits;
    private long misses;

    public void Resize(long bytes)
    {
        // Asking for the current size keeps the existing entries.
        if (bytes == limit) return;
        var old = cache;
        cache = New(Math.Max(1, bytes));
        limit = bytes;
        old.Dispose();
    }

    public void Clear()
    {
        var old = cache;
        cache = New(Math.Max(1, limit));
        old.Dispose();
        // Reset with Interlocked to match the atomic increments in ServeAsync.
        Interlocked.Exchange(ref hits, 0);
        Interlocked.Exchange(ref misses, 0);
    }

    public async Task<IResult> ServeAsync(string path, string contentType, CancellationToken ct)
    {
        var info = new FileInfo(path);
        if (!info.Exists) return Results.NotFound();
        // Example: a limit of 4 MiB allows entries up to 1 MiB, so a 2 MiB poster is streamed
        // straight from disk.
        if (limit <= 0 || info.Length > MaxEntryBytes || info.Length > limit / 4)
            return Results.File(path, contentType, lastModified: info.LastWriteTimeUtc);

        // Local copy so the lookup and the Set below use the same instance even if Resize or Clear
        // swaps the field meanwhile.
        var current = cache;
        // A file rewritten on disk has a new LastWriteTimeUtc, misses here, and is reread and
        // stored over the old entry.
        if (current.TryGetValue(path, out Entry? entry) && entry is not null && entry.Modified == info.LastWriteTimeUtc)
            Interlocked.Increment(ref hits);
        else
        {
            Interlocked.Increment(ref misses);
            var bytes = await File.ReadAllBytesAsync(path, ct);
            entry = new Entry(bytes, info.LastWriteTimeUtc);
            // Size is counted in bytes, so the cache's SizeLimit is a byte budget.
            current.Set(path, entry, new MemoryCacheEntryOptions
            {
                Size = bytes.Length,
                SlidingExpiration = TimeSpan.FromDays(1),
            });
        }
        // The ETag joins the write time's ticks and the length in hex, e.g. a 1024-byte file ends
        // in "-400".
        return Results.File(entry.Bytes, contentType,
            lastModified: entry.Modified,
            entityTag: new EntityTagHeaderValue(($"\"{entry.Modified.Ticks:x}-{entry.Bytes.Length:x}\"")));
    }

    public object Stats()
    {
        // Figures come from the current instance only, so size and entry count restart after
        // Resize or Clear.
        var s = cache.GetCurrentStatistics();
        return new
        {
            limit,
            size = s?.CurrentEstimatedSize ?? 0,
            entries = s?.CurrentEntryCount ?? 0,
            hits = Interlocked.Read(ref hits),
            misses = Interlocked.Read(ref misses),
        };
    }

    public void Dispose() => cache.Dispose();

    private static MemoryCache New(long size) => new(new MemoryCacheOptions
    {
        SizeLimit = size,
        CompactionPercentage = 0.25,
        TrackStatistics = true,
    });

    /// <summary>
    /// Bytes paired with the write time they were read at.
    /// </summary>
    private sealed record Entry(byte[] Bytes, DateTime Modified);
}
