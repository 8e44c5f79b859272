using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace Marquee.Server.Infrastructure;

/// <summary>
/// Where a request comes from, judged by <b>where the connection terminates</b> and nothing
/// else. Two questions, answered mechanically: did the TCP connection arrive from a local
/// address? And did a proxy speak for it?
/// </summary>
/// <param name="Home">The connection's peer address is local.</param>
/// <param name="ViaProxy">The request carried a forwarded-for header, so the connection's own
/// peer is the proxy rather than the viewer.</param>
/// <param name="ProxyAddress">The viewer's address as the proxy reported it -- meaningful only
/// when <paramref name="ViaProxy"/> is set.</param>
public readonly record struct ConnectionRoute(bool Home, bool ViaProxy, string? ProxyAddress)
{
    /// <summary>
    /// The route as one word, so the console and the logs cannot drift: home-direct,
    /// home-proxy or away.
    /// </summary>
    public string Name
        => Home
            ? ViaProxy ? "home-proxy" : "home-direct"
            : "away";

    /// <summary>
    /// Home is judged from the socket peer alone; the forwarded header only sets ViaProxy and the
    /// reported address, so it cannot turn an away connection into a home one.
    /// </summary>
    public static ConnectionRoute Of(HttpContext http)
    {
        IPAddress? ip = http.Connection.RemoteIpAddress;

        // First entry, because a chain can already have appended its own address; a port
        // on it is dropped and an IPv4-mapped address is unmapped.
        string header = http.Request.Headers["X-Original-For"].ToString();
        // Any non-empty header counts as proxied, even one whose entry does not parse as an
        // address.
        bool viaProxy = !string.IsNullOrEmpty(header);
        string? proxy = null;
        if (viaProxy)
        {
            string entry = header.Split(',')[0].Trim();
            proxy = IPEndPoint.TryParse(entry, out IPEndPoint? endpoint)
                ? (endpoint.Address.IsIPv4MappedToIPv6
                    ? endpoint.Address.MapToIPv4() : endpoint.Address).ToString()
                : entry;
        }

        // A connection with no peer address is always away.
        return new ConnectionRoute(ip is not null && NetworkAddress.IsLocal(ip), viaProxy, proxy);
    }
}

/// <summary>
/// The last route each device was seen on, as the console shows it.
/// </summary>
public static class ConnectionRoutes
{
    /// <summary>A device's last route, as the console shows it.</summary>
    public sealed record Entry(string ClientAddress, string Route, string Host, DateTime SeenAtUtc);

    // One row per device, overwritten as it reconnects: what the console says is which
    // route each device is on, not a log of every connection any of them made.
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, Entry> Devices = new();

    /// <summary>
    /// Records the route a device's request arrived by.
    /// </summary>
    public static void Seen(Guid deviceId, HttpContext http)
    {
        ConnectionRoute route = ConnectionRoute.Of(http);
        IPAddress? peer = http.Connection.RemoteIpAddress;
        string address = peer is null ? "" : (peer.IsIPv4MappedToIPv6 ? peer.MapToIPv4() : peer).ToString();
        DateTime now = DateTime.UtcNow;

        // A route, address or host that hasn't changed within the last 30 seconds is left as it is.
        string host = http.Request.Host.ToString();
        // SeenAtUtc is not refreshed for an identical sighting, so it can lag the latest request
        // by up to 30 seconds; a Recent window shorter than that can leave out a device that is
        // still active.
        if (Devices.TryGetValue(deviceId, out Entry? existing)
            && existing.Route == route.Name && existing.Host == host
            && existing.ClientAddress == address && now - existing.SeenAtUtc < TimeSpan.FromSeconds(30))
        {
            return;
        }

        // A changed route, host or address overwrites at once, whatever the entry's age.
        Devices[deviceId] = new Entry(address, route.Name, host, now);
    }

    /// <summary>The devices whose route was recorded within <paramref name="window"/>, newest first.</summary>
    public static List<(Guid DeviceId, Entry Route)> Recent(TimeSpan window)
    {
        DateTime since = DateTime.UtcNow - window;
        return Devices
            .Where(d => d.Value.SeenAtUtc >= since)
            .OrderByDescending(d => d.Value.SeenAtUtc)
            .Select(d => (d.Key, d.Value))
            .ToList();
    }
}

/// <summary>
/// Response headers that say what the request was judged to be: Home or Away, and,
/// independently, the route it arrived by. A browser on the page just ignores them.
/// </summary>
public sealed class ConnectionRouteMiddleware(RequestDelegate next)
{
    public const string NetworkHeader = "X-NoFlix-Network";
    public const string RouteHeader = "X-NoFlix-Route";

    public Task InvokeAsync(HttpContext context)
    {
        // The API only: there is no point putting it on every page.
        if (context.Request.Path.StartsWithSegments("/api"))
        {
            ConnectionRoute route = ConnectionRoute.Of(context);
            // Home and ViaProxy are independent, so "home" together with "proxy" is a valid pair.
            context.Response.Headers[NetworkHeader] = route.Home ? "home" : "away";
            context.Response.Headers[RouteHeader] = route.ViaProxy ? "proxy" : "direct";
        }

        // Headers are set before the rest of the pipeline runs, so they are in place before the
        // response can start.
        return next(context);
    }
}
