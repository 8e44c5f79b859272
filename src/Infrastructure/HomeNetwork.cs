using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Marquee.Server.Settings;

namespace Marquee.Server.Infrastructure;

/// <summary>
/// What the operator declares as this server's home network: IP ranges, and the URLs used to
/// reach the server inside it.
/// </summary>
public sealed class HomeNetworkSettings : ISettingsSection
{
    public static string Key => "home-network";

    /// <summary>CIDR ranges, or single addresses (a prefix is supplied).</summary>
    public List<string> InternalNetworks { get; set; } = [];

    /// <summary>Explicit internal URLs; when empty they are detected from the listen
    /// addresses.</summary>
    public List<string> InternalUrls { get; set; } = [];

    public bool DirectAtHome { get; set; } = true;
}

/// <summary>
/// What counts as home, and what is worth putting on the choices list about it. Reads only --
/// performs nothing, takes no action.
/// </summary>
public static class HomeNetwork
{
    /// <summary>
    /// RFC 1918, link-local, CGNAT (100.64/10), IPv6 ULA (fc00::/7), IPv6 link-local plus the
    /// deprecated site-local range (fec0::/10). This is what the SERVER calls internal -- it
    /// does not speak for any device.
    /// </summary>
    public static readonly string[] DefaultNetworks =
    [
        "10.0.0.0/8", "172.16.0.0/12", "192.168.0.0/16",
        "169.254.0.0/16",
        "100.64.0.0/10",
        "fc00::/7", "fe80::/10", "fec0::/10"
    ];

    /// <summary>
    /// Parsed once; Configure falls back to this same list whenever no valid custom range is given.
    /// </summary>
    private static readonly IReadOnlyList<IPNetwork> Defaults =
        [.. DefaultNetworks.Select(IPNetwork.Parse)];

    private static volatile IReadOnlyList<IPNetwork> _networks = Defaults;
    private static volatile bool _custom;

    public static IReadOnlyList<IPNetwork> Networks => _networks;

    /// <summary>True when the operator named their own ranges rather than taking the defaults.</summary>
    public static bool IsCustom => _custom;

    public static void Configure(HomeNetworkSettings settings)
    {
        // Invalid entries are ignored here; an empty or all-invalid list restores the defaults and
        // clears IsCustom.
        List<IPNetwork> parsed = Parse(settings.InternalNetworks, out _);
        _custom = parsed.Count > 0;
        _networks = parsed.Count > 0 ? parsed : Defaults;
    }

    public static List<IPNetwork> Parse(IEnumerable<string> entries, out List<string> invalid)
    {
        List<IPNetwork> parsed = [];
        invalid = [];
        foreach (string entry in entries)
        {
            string spec = entry.Split('#')[0].Trim();
            if (spec.Length == 0)
            {
                continue;
            }

            // A bare address is its own network: a /32 or /128.
            if (!spec.Contains('/') && IPAddress.TryParse(spec, out IPAddress? bare))
            {
                spec = $"{bare}/{(bare.AddressFamily == AddressFamily.InterNetwork ? 32 : 128)}";
            }

            if (IPNetwork.TryParse(spec, out IPNetwork network))
            {
                parsed.Add(network);
            }
            else
            {
                // The original entry, comment included, is what gets reported back.
                invalid.Add(entry.Trim());
            }
        }

        return parsed;
    }

    /// <summary>True when the address is inside one of the configured networks; IPv4-mapped
    /// IPv6 addresses (how a dual-stack socket reports a v4 client) are unmapped first.</summary>
    public static bool Contains(IPAddress ip)
    {
        // Without unmapping, a v4 client on a dual-stack socket would pass the family check only
        // for IPv6 ranges and miss every v4 range.
        if (ip.IsIPv4MappedToIPv6)
        {
            ip = ip.MapToIPv4();
        }

        foreach (IPNetwork network in _networks)
        {
            if (network.BaseAddress.AddressFamily == ip.AddressFamily && network.Contains(ip))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>The private IPv4 networks this machine's adapters are attached to, normalised to
    /// their network address. Only addresses inside the default ranges count, link-local
    /// excluded.</summary>
    public static List<string> DetectNetworks()
    {
        List<string> found = [];
        try
        {
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up
                    || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }

                foreach (UnicastIPAddressInformation address in nic.GetIPProperties().UnicastAddresses)
                {
                    if (address.Address.AddressFamily != AddressFamily.InterNetwork
                        || IPAddress.IsLoopback(address.Address)
                        || address.PrefixLength is <= 0 or > 32)
                    {
                        continue;
                    }

                    var network = new IPNetwork(Mask(address.Address, address.PrefixLength),
                        address.PrefixLength);
                    // Membership is tested on the adapter's own address; CGNAT counts, 169.254
                    // does not.
                    if (Defaults.Any(d => d.BaseAddress.AddressFamily == AddressFamily.InterNetwork
                                          && d.Contains(address.Address))
                        && !address.Address.ToString().StartsWith("169.254.", StringComparison.Ordinal))
                    {
                        found.Add(network.ToString());
                    }
                }
            }
        }
        catch (NetworkInformationException)
        {
            // Couldn't read the adapters: start without suggestions.
        }

        // Two adapters on one subnet yield a single entry.
        return found.Distinct().ToList();
    }

    /// <summary>
    /// The URLs to offer for internal access. The listen set is known exactly in specific mode;
    /// in all-interfaces mode every IPv4 address on an adapter is a candidate. Only addresses
    /// inside the home networks count, 192.168 ones first, then 10.
    /// </summary>
    public static List<string> DetectUrls(ListenPlan plan, int port)
    {
        // In all-interfaces mode the plan names no concrete addresses, so adapter addresses stand
        // in; IPAddress.Parse throws on a non-literal Address.
        IEnumerable<IPAddress> addresses = plan.AllInterfaces
            ? ListenPlan.Detect().Where(a => !a.IsIpv6).Select(a => IPAddress.Parse(a.Address))
            : plan.Addresses.Where(a => a.AddressFamily == AddressFamily.InterNetwork
                                        && !IPAddress.IsLoopback(a));

        return addresses
            .Where(a => Contains(a) && !a.ToString().StartsWith("169.254.", StringComparison.Ordinal))
            .OrderBy(a => a.GetAddressBytes()[0] == 192 ? 0
                : a.GetAddressBytes()[0] == 10 ? 1 : 2)
            .Select(a => $"http://{a}:{port}")
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// The URLs actually offered for internal access: the operator's own choice when they
    /// made one, what this machine can be reached at otherwise.
    /// </summary>
    public static List<string> EffectiveUrls(HomeNetworkSettings settings, ListenPlan plan, int port)
        => settings.InternalUrls.Count > 0
            ? [.. settings.InternalUrls]
            : DetectUrls(plan, port);

    /// <summary>
    /// A configured internal URL reduced to scheme://host[:port], or <c>null</c> when it is
    /// not one: only absolute http(s) URLs without a path or a query qualify.
    /// </summary>
    public static string? NormalizeUrl(string value)
    {
        string trimmed = value.Trim().TrimEnd('/');
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out Uri? uri)
            || uri.Scheme is not ("http" or "https")
            || uri.AbsolutePath is not ("/" or "")
            || uri.Query.Length != 0)
        {
            return null;
        }

        return uri.Scheme + "://" + uri.Authority;
    }

    /// <summary>
    /// Zeroes every host bit of the address under its mask -- ALL of them, not only the whole
    /// bytes the prefix covers, so a /22's base comes out as x.x.16.0.
    /// </summary>
    private static IPAddress Mask(IPAddress ip, int prefix)
    {
        byte[] bytes = ip.GetAddressBytes();
        for (int i = 0; i < bytes.Length; i++)
        {
            // For /22, byte 2 keeps 22−16 = 6 bits, mask 0xFC, so 19 becomes 16; byte 3 keeps 0
            // bits, and the byte cast turns 0xFF<<8 into 0.
            int bits = Math.Clamp(prefix - (i * 8), 0, 8);
            bytes[i] &= (byte)(0xFF << (8 - bits));
        }

        return new IPAddress(bytes);
    }
}
