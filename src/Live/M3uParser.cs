using System.Text.RegularExpressions;

namespace Marquee.Server.Live;

/// <summary>One channel from an M3U/IPTV playlist.</summary>
public sealed record M3uEntry(string Name, string Url, string? TvgId, string? TvgName, string? Logo, string? Group, int? Number);

/// <summary>
/// Parses the playlist format IPTV providers hand out. Each entry is an #EXTINF line (duration, attributes,
/// then a display name) followed by the stream URL on the next line.
/// </summary>
public static partial class M3uParser
{
    // The kinds of stream an IPTV playlist actually carries. Anything else is dropped rather than
    // turned into a link the player cannot open.
    private static readonly string[] AllowedSchemes = ["http", "https", "rtmp", "rtsp", "rtp", "udp"];

    /// <summary>
    /// Matches only quoted key="value" pairs. Unquoted values and values containing quotes are not
    /// picked up.
    /// </summary>
    [GeneratedRegex("([A-Za-z0-9_-]+)=\"([^\"]*)\"")]
    private static partial Regex Attribute();

    public static List<M3uEntry> Parse(TextReader reader)
    {
        var list = new List<M3uEntry>();
        string? pendingInfo = null;
        string? pendingGroup = null;

        while (reader.ReadLine() is { } line)
        {
            string trimmed = line.Trim();
            if (trimmed.Length == 0) continue;

            // A new #EXTINF replaces one that never got a URL and clears the group, so #EXTGRP
            // counts only when it comes after its #EXTINF.
            if (trimmed.StartsWith("#EXTINF", StringComparison.OrdinalIgnoreCase))
            {
                pendingInfo = trimmed;
                pendingGroup = null;
                continue;
            }
            if (trimmed.StartsWith("#EXTGRP:", StringComparison.OrdinalIgnoreCase))
            {
                // 8 is the length of "#EXTGRP:".
                pendingGroup = trimmed[8..].Trim();
                continue;
            }
            if (trimmed.StartsWith('#')) continue;              // other directives (EXTM3U, EXTVLCOPT...)

            // Only hand out absolute links with a scheme the player can open.
            if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) || !AllowedSchemes.Contains(uri.Scheme))
            {
                // The rejected URL takes its #EXTINF with it, so those details never attach to the
                // next URL.
                pendingInfo = null;
                continue;
            }

            var attrs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string title = "";
            if (pendingInfo is { } info)
            {
                foreach (Match m in Attribute().Matches(info)) attrs[m.Groups[1].Value] = m.Groups[2].Value.Trim();
                // The last unquoted comma is used because attribute values may contain commas. A
                // title with a comma keeps only the part after it.
                int comma = LastCommaOutsideQuotes(info);
                title = comma >= 0 ? info[(comma + 1)..].Trim() : "";
            }
            // Fallback order is the #EXTINF title, then tvg-name, then the URL host. A bare URL is
            // named by its host.
            if (title.Length == 0) title = Pick(attrs, "tvg-name") ?? uri.Host;

            // tvg-chno wins over channel-number. A missing or non-integer value gives null.
            int? number = int.TryParse(Pick(attrs, "tvg-chno") ?? Pick(attrs, "channel-number"),
                System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int n) ? n : null;

            list.Add(new M3uEntry(
                Truncate(title, 200),
                trimmed,
                Pick(attrs, "tvg-id"),
                Pick(attrs, "tvg-name"),
                Pick(attrs, "tvg-logo"),
                Pick(attrs, "group-title") ?? pendingGroup,
                number));
            // The group is kept, so a later URL with no #EXTINF still takes the last #EXTGRP.
            pendingInfo = null;
        }
        return list;
    }

    /// <summary>
    /// Empty attribute values count as absent.
    /// </summary>
    static string? Pick(Dictionary<string, string> a, string key) => a.TryGetValue(key, out var v) && v.Length > 0 ? v : null;

    /// <summary>
    /// Returns -1 when there is no such comma. An unclosed quote hides every comma after it.
    /// </summary>
    static int LastCommaOutsideQuotes(string s)
    {
        bool quoted = false;
        int i = -1;
        for (int k = 0; k < s.Length; k++)
        {
            if (s[k] == '"') quoted = !quoted;
            else if (s[k] == ',' && !quoted) i = k;
        }
        return i;
    }

    internal static string Truncate(string s, int max) => s.Length <= max ? s : s[..max];
}
