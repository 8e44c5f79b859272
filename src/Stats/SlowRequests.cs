namespace Marquee.Server.Stats;

/// <summary>
/// A ring buffer of requests that took too long.
/// </summary>
/// <remarks>
/// Only slow ones. Recording every request would be unbounded and carry a little more
/// about the people using the server than is needed; and a clean log nobody looks at
/// tells nothing, while a list of the slow ones says where to start. The threshold is
/// fixed rather than a setting — a setting nobody sets is one more thing to explain —
/// and the buffer holds the most recent, so the list is about now.
/// </remarks>
public sealed class SlowRequests
{
    /// <summary>A request is slow past this many milliseconds.</summary>
    public const int ThresholdMs = 500;

    /// <summary>
    /// The buffer is bounded at 200 entries. The 201st Add drops the oldest.
    /// </summary>
    const int Capacity = 200;
    readonly Queue<SlowRequest> _items = new();
    /// <summary>
    /// Add runs from concurrent requests while the endpoints read and clear, so every access takes
    /// this lock.
    /// </summary>
    readonly Lock _lock = new();

    public void Add(SlowRequest request)
    {
        lock (_lock)
        {
            _items.Enqueue(request);
            while (_items.Count > Capacity) _items.Dequeue();
        }
    }

    public List<SlowRequest> Recent()
    {
        // Recent returns a newest-first copy made under the lock, so later Adds do not change a
        // list already returned.
        lock (_lock) return [.. _items.Reverse()];
    }

    public void Clear()
    {
        lock (_lock) _items.Clear();
    }

    /// <summary>Only the application API is measured — streams, Jellyfin, Live TV and web sockets are not requests in the same sense.</summary>
    public static bool Measured(PathString path) =>
        path.StartsWithSegments("/api")
        && !path.StartsWithSegments("/api/files")
        && !path.StartsWithSegments("/api/playback/sessions")
        && !path.StartsWithSegments("/api/live");

    /// <summary>JSON and plain text are what the API answers with; anything else is something being served.</summary>
    public static bool Counts(string? contentType) =>
        contentType is null
        || contentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase)
        || contentType.StartsWith("text/plain", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Ms is the elapsed time in whole milliseconds, truncated.
/// </summary>
public sealed record SlowRequest(
    DateTime AtUtc, string Method, string Path, string? Route, int Status, int Ms);
