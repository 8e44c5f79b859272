using System.Collections.Concurrent;

namespace Marquee.Server.Playback;

/// <summary>
/// In-memory registry of who is watching what right now. Entries are created by heartbeats from clients and
/// expire automatically a little after the last heartbeat — so a closed tab silently disappears without anyone
/// having to "stop" a stream.
/// </summary>
public sealed class NowPlaying
{
    /// <summary>
    /// One entry per (user, item), so two players on the same item count as one stream.
    /// </summary>
    private readonly ConcurrentDictionary<(Guid UserId, Guid ItemId), NowPlayingEntry> _entries = new();

    /// <summary>An operator's pending "stop this player" request (with its message), consumed on the next heartbeat.</summary>
    private readonly ConcurrentDictionary<(Guid UserId, Guid ItemId), (string Message, DateTime At)> _stops = new();

    /// <summary>Remembers a stop request so the targeted player, on its next heartbeat, is told to stop — and shows the message.</summary>
    public void RequestStop(Guid userId, Guid itemId, string message)
    {
        _stops[(userId, itemId)] = (message, DateTime.UtcNow);
        // Drops the entry now instead of waiting for the 90-second sweep.
        Remove(userId, itemId);
    }

    /// <summary>The pending stop request's message for this (user, item), or null. Consumed on read (and never older than 5 minutes).</summary>
    public bool TakeStop(Guid userId, Guid itemId, out string? message)
    {
        message = null;
        // The request is removed before its age is checked, so a stop older than 5 minutes is
        // discarded without being delivered.
        if (!_stops.TryRemove((userId, itemId), out var stop) || stop.At < DateTime.UtcNow.AddMinutes(-5)) return false;
        message = stop.Message;
        return true;
    }

    /// <summary>
    /// Later heartbeats keep the first StartedAtUtc, so the start time stays fixed across updates.
    /// A new entry uses its own start time, or else its update time.
    /// </summary>
    public void Update(NowPlayingEntry e) => _entries.AddOrUpdate((e.UserId, e.ItemId),
        _ => e with { StartedAtUtc = e.StartedAtUtc ?? e.UpdatedAtUtc },
        (_, old) => e with { StartedAtUtc = old.StartedAtUtc ?? e.UpdatedAtUtc });

    public void Remove(Guid userId, Guid itemId) => _entries.TryRemove((userId, itemId), out _);

    /// <summary>How many streams <paramref name="userId"/> has right now, not counting one on <paramref name="except"/> (the item being opened).</summary>
    public int StreamsOf(Guid userId, Guid except) => Current().Count(e => e.UserId == userId && e.ItemId != except);

    /// <summary>Everything currently playing, ordered by username. Sweeps stale entries as it goes.</summary>
    public IReadOnlyList<NowPlayingEntry> Current()
    {
        // An entry last updated 100 seconds ago is swept here, while one updated 60 seconds ago is
        // kept.
        var cutoff = DateTime.UtcNow.AddSeconds(-90);
        foreach (var stale in _entries.Where(kv => kv.Value.UpdatedAtUtc < cutoff).Select(kv => kv.Key).ToList())
            _entries.TryRemove(stale, out _);
        return _entries.Values.OrderBy(e => e.Username).ToList();
    }
}
