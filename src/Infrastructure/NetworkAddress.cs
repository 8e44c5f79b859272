namespace Marquee.Server.Infrastructure;

using System;
using System.Net;
using System.Text.RegularExpressions;

/// <summary>Address checks that don't need the socket: whether a client is on this machine or the home network.</summary>
public static class NetworkAddress
{
    /// <summary>True for this machine (loopback) and for the home network around it.</summary>
    public static bool IsLocal(IPAddress ip)
    {
        // Dual-stack sockets report IPv4 clients as ::ffff:a.b.c.d. Mapping back lets the IPv4
        // loopback and HomeNetwork checks match.
        if (ip.IsIPv4MappedToIPv6)
        {
            ip = ip.MapToIPv4();
        }

        return IPAddress.IsLoopback(ip) || HomeNetwork.Contains(ip);
    }
}

/// <summary>Naming a user-agent string: a short readable name instead of the raw string.</summary>
public static class UserAgent
{
    // Browsers keep compatibility tokens at the END (Chrome's UA names Safari); the product tokens are tried in order
    // (Edge's UA names Chrome). The app's own UA must beat its embedded Chrome token.

    /// <summary>A short name for this agent ("Chrome 120 · Windows"), null when there is nothing to read.</summary>
    public static string? Describe(string ua)
    {
        if (string.IsNullOrWhiteSpace(ua))
        {
            return null;
        }

        // Android is tested before Linux because Android agents also name Linux. iPhone and iPad
        // come before Mac OS X because iOS agents contain "like Mac OS X".
        string? os = ua.Contains("Android", StringComparison.OrdinalIgnoreCase) ? "Android"
            : ua.Contains("iPhone", StringComparison.Ordinal) || ua.Contains("iPad", StringComparison.Ordinal) ? "iOS"
            : ua.Contains("Windows", StringComparison.Ordinal) ? "Windows"
            : ua.Contains("Mac OS X", StringComparison.Ordinal) ? "macOS"
            : ua.Contains("CrOS", StringComparison.Ordinal) ? "ChromeOS"
            : ua.Contains("Linux", StringComparison.Ordinal) ? "Linux" : null;

        string? app = null;
        foreach ((string pattern, string name) in Known)
        {
            // The match is case-sensitive, so a lowercase "chrome/" would not match.
            Match m = Regex.Match(ua, pattern);
            if (m.Success)
            {
                // A pattern without a capture group, such as Dalvik, gives the bare name.
                app = m.Groups.Count > 1 && m.Groups[1].Success ? $"{name} {m.Groups[1].Value}" : name;
                break;
            }
        }

        if (app is null)
        {
            // A split with count 2 keeps the first space-delimited token, e.g. "VLC/3.0.20
            // LibVLC/3.0.20" gives "VLC/3.0.20".
            app = ua.Split(' ', 2)[0]; // whatever product token leads it (an unknown browser, a player app)
        }

        string described = os is null ? app : $"{app} · {os}";
        // Longer results are cut to their first 100 characters.
        return described.Length <= 100 ? described : described[..100];
    }

    // Product patterns, in order; the first match names the app.
    private static readonly (string Pattern, string Name)[] Known =
    [
        ("NO-?Flix[^/]*/(\\d+(?:\\.\\d+)?)", "NO-Flix app"),      // the app's own
        (@"Edg(?:e|A|iOS)?/(\d+)", "Edge"),                       // before Chrome: Edge names both
        (@"OPR/(\d+)", "Opera"),                                  // before Chrome: Opera names both
        (@"SamsungBrowser/(\d+)", "Samsung Internet"),
        (@"Firefox/(\d+)", "Firefox"),
        (@"Chrome/(\d+)", "Chrome"),                              // names Safari too: keep below
        (@"Version/(\d+)[\d.]* (?:Mobile/\S+ )?Safari", "Safari"),
        (@"Dalvik/[\d.]+", "Android app"),                        // Android's HTTP stack with no browser token
    ];
}
