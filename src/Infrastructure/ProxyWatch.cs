/*
 * Counts requests per remote IP that carry an X-Forwarded-For header, in a process-wide dictionary
 * capped at 20 addresses. The middleware records before passing control on, and Recent lists
 * entries active in the last 30 days by request count.
 */
using System.Collections.Concurrent;
using System.Net;

namespace Marquee.Server.Infrastructure;

/// <summary>
/// Records which remote addresses send <c>X-Forwarded-For</c> (i.e. a clue to
/// proxy egress IPs).
/// </summary>
public static class ProxyWatch
{
    private const int MaxEntries = 20;
    private static readonly ConcurrentDictionary<string, Seen> seen = new();

    public sealed record Seen(string Ip, long Requests, DateTime LastSeenUtc);

    public static Task Middleware(HttpContext http, Func<Task> next)
    {
        if (http.Request.Headers.ContainsKey("X-Forwarded-For") && http.Connection.RemoteIpAddress is { } ip)
            Record(ip, DateTime.UtcNow);
        return next();
    }

    internal static void Record(IPAddress ip, DateTime now)
    {
        var key = (ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip).ToString();
        // Once 20 addresses are stored, new ones are ignored while known ones keep counting;
        // entries leave only through Clear.
        if (!seen.ContainsKey(key) && seen.Count >= MaxEntries) return;
        // Seen is immutable, so an update replaces it with an incremented copy.
        seen.AddOrUpdate(key, _ => new Seen(key, 1, now), (_, s) => s with { Requests = s.Requests + 1, LastSeenUtc = now });
    }

    /// <summary>Sources seen in the last 30 days, most active first.</summary>
    public static IReadOnlyList<Seen> Recent()
    {
        List<Seen> list = new();
        list.AddRange(seen.Values
            .Where(s => s.LastSeenUtc > DateTime.UtcNow.AddDays(-30))
            .OrderByDescending(s => s.Requests));
        return list;
    }

    internal static void Clear() => seen.Clear();
}
