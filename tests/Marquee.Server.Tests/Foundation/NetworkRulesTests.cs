/*
 * Exercises the rules that decide which addresses the server binds to, which proxy networks it
 * trusts and which clients count as on the home network. These are ListenPlan.Resolve,
 * ServerConfig.GetTrustedNetworks, and the static HomeNetwork configuration together with
 * NetworkAddress.IsLocal.
 */
using System.Net;
using Marquee.Server.Infrastructure;

namespace Marquee.Server.Tests.Foundation;

public sealed class NetworkRulesTests
{
    [Fact]
    public void Listen_plan_skips_bad_entries_and_falls_back_to_all_interfaces()
    {
        var lan = IPAddress.Parse("192.168.1.5");
        var config = new ServerConfig { EnableIpv6 = false, ListenAddresses = ["nonsense", "::1", "10.9.9.9", "192.168.1.5", "192.168.1.5"] };
        var plan = ListenPlan.Resolve(config, [lan], _ => true);
        Assert.False(plan.AllInterfaces);
        Assert.Equal([lan, IPAddress.Loopback], plan.Addresses);
        Assert.Equal(["not_ip", "ipv6_off", "not_local"], plan.Warnings.Select(w => w.Code));

        // With only loopback listed, nothing else remains to bind, so the plan listens on all
        // interfaces with a single fallback_all warning.
        var onlyLoopback = ListenPlan.Resolve(new ServerConfig { ListenAddresses = ["127.0.0.1"] }, [lan], _ => true);
        Assert.True(onlyLoopback.AllInterfaces);
        Assert.Equal("fallback_all", onlyLoopback.Warnings.Single().Code);
        Assert.Contains("listening on all interfaces", onlyLoopback.Warnings.Single().ToString());
    }

    [Fact]
    public void Trusted_proxies_take_single_addresses_and_fall_back_to_the_defaults()
    {
        // The padded single address is trimmed and becomes a /32. The CIDR range is kept as given,
        // and the invalid entry is dropped without failing.
        var custom = new ServerConfig { TrustedProxies = [" 203.0.113.9 ", "2001:db8::/32", "nonsense"] }.GetTrustedNetworks().ToList();
        Assert.Equal(["203.0.113.9/32", "2001:db8::/32"], custom.Select(n => n.ToString()));
        // With no proxies configured, one network comes back for each default entry, and one of
        // them covers 192.168.4.4.
        var defaults = new ServerConfig().GetTrustedNetworks().ToList();
        Assert.Equal(ServerConfig.DefaultTrustedNetworks.Length, defaults.Count);
        Assert.Contains(defaults, n => n.Contains(IPAddress.Parse("192.168.4.4")));
    }

    [Fact]
    public void Home_network_uses_custom_ranges_and_unmaps_ipv4()
    {
        // HomeNetwork holds static state, so the finally block restores default settings for other
        // tests.
        try
        {
            // The text after '#' in an entry is ignored, and the unparsable "bad" entry is
            // skipped.
            HomeNetwork.Configure(new HomeNetworkSettings { InternalNetworks = ["203.0.113.0/24 # office", "bad"] });
            Assert.True(HomeNetwork.IsCustom);
            // An IPv4-mapped IPv6 address is unmapped before matching, so it falls inside the IPv4
            // range.
            Assert.True(HomeNetwork.Contains(IPAddress.Parse("203.0.113.7").MapToIPv6()));
            // Custom ranges replace the defaults, so a private address outside them no longer
            // counts as home.
            Assert.False(HomeNetwork.Contains(IPAddress.Parse("192.168.1.1")));
            Assert.True(NetworkAddress.IsLocal(IPAddress.Loopback));
        }
        finally { HomeNetwork.Configure(new HomeNetworkSettings()); }
        // After the reset, the default ranges apply again.
        Assert.True(HomeNetwork.Contains(IPAddress.Parse("192.168.1.1")));
    }
}
