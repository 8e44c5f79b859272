using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Marquee.Server.Infrastructure;

/// <summary>What the server will listen on for a given configuration.</summary>
public sealed record ListenPlan(
    bool AllInterfaces,
    bool Ipv6,
    IReadOnlyList<IPAddress> Addresses,
    IReadOnlyList<ListenWarning> Warnings)
{
    /// <summary>Decide what to listen on. <paramref name="canBind"/> says whether an address is actually
    /// usable here; it exists so the rules can be exercised without opening sockets.</summary>
    public static ListenPlan Resolve(ServerConfig config, IReadOnlyCollection<IPAddress> local,
        Func<IPAddress, bool> canBind)
    {
        var warnings = new List<ListenWarning>();
        // IPv6 needs both the setting and OS support. When it is off, IPv6 entries are skipped
        // with "ipv6_off" and no [::] bind is offered.
        var ipv6 = config.EnableIpv6 && Socket.OSSupportsIPv6;

        // An empty list means every interface, with no warnings.
        if (config.ListenAddresses.Count == 0)
            return new ListenPlan(true, ipv6, [], warnings);

        var chosen = new List<IPAddress>();
        foreach (var raw in config.ListenAddresses)
        {
            // Entries are trimmed before parsing. An unparseable entry is reported with its raw
            // text, untrimmed.
            if (!IPAddress.TryParse(raw.Trim(), out var address)) { warnings.Add(new("not_ip", raw)); continue; }
            if (address.AddressFamily == AddressFamily.InterNetworkV6 && !ipv6) { warnings.Add(new("ipv6_off", address.ToString())); continue; }
            // Loopback is accepted even though it need not appear in the local list.
            if (!IPAddress.IsLoopback(address) && !local.Contains(address)) { warnings.Add(new("not_local", address.ToString())); continue; }
            if (!canBind(address)) { warnings.Add(new("cannot_bind", address.ToString())); continue; }
            // Repeated entries are kept once, in first-seen order.
            if (!chosen.Contains(address)) chosen.Add(address);
        }

        // Refusing to start is worse than a slightly broader bind: fall back to everything we can
        // actually reach rather than bringing the service down over one stale entry.
        if (!chosen.Any(address => !IPAddress.IsLoopback(address)))
        {
            // This also covers a list that names only loopback: such a list ends up on every
            // interface, not loopback alone.
            warnings.Add(new("fallback_all", null));
            return new ListenPlan(true, ipv6, [], warnings);
        }

        // IPv6 loopback is added only when IPv6 is on. Either loopback is skipped if it cannot be
        // bound.
        var add = ipv6
            ? new[] { IPAddress.Loopback, IPAddress.IPv6Loopback }
            : new[] { IPAddress.Loopback };

        // Loopback comes along regardless. The desktop browser and the coexistence page both go through
        // 127.0.0.1, and nothing else on this machine can reach a bind to a single LAN card.
        foreach (var address in add)
            if (!chosen.Contains(address) && canBind(address)) chosen.Add(address);

        return new ListenPlan(false, ipv6, chosen, warnings);
    }

    /// <summary>Every up, non-loopback address on this machine, with a human label.</summary>
    public static List<LocalAddress> Detect()
    {
        var found = new List<LocalAddress>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType is NetworkInterfaceType.Loopback) continue;
                foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                {
                    var ip = unicast.Address;
                    if (IPAddress.IsLoopback(ip) || ip.IsIPv6LinkLocal || ip.IsIPv6Multicast) continue;
                    if (ip.AddressFamily is not (AddressFamily.InterNetwork or AddressFamily.InterNetworkV6)) continue;
                    found.Add(new(nic.Name, ip.ToString(), ip.AddressFamily == AddressFamily.InterNetworkV6));
                }
            }
        }
        catch (NetworkInformationException) { }

        // An address seen on two adapters is kept once, under the first adapter enumerated. IPv4
        // sorts first because false orders before true.
        return found.DistinctBy(a => a.Address).OrderBy(a => a.IsIpv6).ThenBy(a => a.Adapter).ToList();
    }

    /// <summary>Whether <paramref name="ip"/> can be bound right now (another program may hold the port,
    /// or the card may have just left).</summary>
    public static bool CanBind(IPAddress ip, int port)
    {
        try
        {
            // The probe socket is closed on return, so the port is free again. The answer can
            // change before the real bind.
            using var socket = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            socket.Bind(new IPEndPoint(ip, port));
            return true;
        }
        catch (SocketException) { return false; }
    }

    /// <summary>What the operator should be shown once the server is listening.</summary>
    public IEnumerable<string> Describe(int port)
    {
        if (AllInterfaces)
        {
            // Wildcard forms are shown because no single address applies.
            yield return $"0.0.0.0:{port}";
            if (Ipv6) yield return $"[::]:{port}";
            yield break;
        }
        foreach (var address in Addresses)
            yield return new IPEndPoint(address, port).ToString();
    }
}
