using System.Text.Json;
using System.Text.Json.Serialization;

namespace Marquee.Server.Infrastructure;

/// <summary>Listener and proxy settings, stored as JSON.</summary>
public sealed class ServerConfig
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>The port the server listens on.</summary>
    public int Port { get; set; } = 8080;

    /// <summary>Extra addresses: an IP, or an IP:port (<c>0.0.0.0:8080</c>, <c>[::1]:8080</c>) for a separate listener.</summary>
    public List<string> ListenAddresses { get; set; } = new();

    public bool EnableIpv6 { get; set; } = true;

    /// <summary>Proxies trusted to set <c>X-Forwarded-For</c>: IP (<c>192.168.1.1</c>) or CIDR (<c>10.0.0.0/8</c>), IPv4 and IPv6. Empty falls back to <see cref="DefaultTrustedNetworks"/>.</summary>
    public List<string> TrustedProxies { get; set; } = new();

    /// <summary>The usual loopback / RFC 1918 / ULA ranges, used when no proxies are configured.</summary>
    public static readonly string[] DefaultTrustedNetworks =
        { "127.0.0.0/8", "::1/128", "10.0.0.0/8", "172.16.0.0/12", "192.168.0.0/16", "fc00::/7" };

    public bool DetailedLog { get; set; } = false;

    public static ServerConfig Load(AppPaths paths)
    {
        if (!File.Exists(paths.ServerConfig))
        {
            var initial = new ServerConfig();
            initial.Save(paths);
            return initial;
        }
        // A file containing JSON null yields defaults instead of a null config.
        return JsonSerializer.Deserialize<ServerConfig>(File.ReadAllText(paths.ServerConfig), Json) ?? new ServerConfig();
    }

    public void Save(AppPaths paths)
    {
        var tmp = paths.ServerConfig + ".tmp";
        // Writes to a temp file and then replaces in one move, so the config file is never seen
        // half written.
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
        File.Move(tmp, paths.ServerConfig, overwrite: true);
    }

    /// <summary>Trusted networks, parsed; falls back to the defaults when none are configured.</summary>
    public IEnumerable<System.Net.IPNetwork> GetTrustedNetworks()
    {
        // An empty list means the defaults, so trust can't be narrowed to nothing by clearing it.
        var list = TrustedProxies.Count > 0 ? TrustedProxies : DefaultTrustedNetworks.ToList();
        foreach (var entry in list)
        {
            var text = entry.Trim();
            if (!text.Contains('/') && System.Net.IPAddress.TryParse(text, out var single))
                text = $"{single}/{(single.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? 32 : 128)}";
            // Entries that don't parse are skipped silently. The sequence is lazy and is parsed
            // again on every enumeration.
            if (System.Net.IPNetwork.TryParse(text, out var net)) yield return net;
        }
    }
}
