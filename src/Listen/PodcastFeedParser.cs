using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Marquee.Server.Listen;

/// <summary>What was parsed out of one feed: the show itself plus its episodes (newest first, as the feed lists them).</summary>
public sealed record ParsedPodcast(
    string Title,
    string? Author,
    string? Description,
    string? Image,
    string? Website,
    string? Language,
    List<string> Categories,
    bool Explicit,
    List<ParsedEpisode> Episodes);

/// <summary>
/// Reads RSS/podcast feeds and OPML subscription lists.
///
/// Deliberately standalone: no HTTP and no JavaScript here, so the whole thing is unit-testable.
/// Every field a feed can omit is null rather than a placeholder — the client turns an absent
/// field into an honest "Unknown" in the UI instead of a fake value.
/// </summary>
public static partial class PodcastFeedParser
{
    private static readonly XNamespace Itunes = "http://www.itunes.com/dtds/podcast-1.0.dtd";
    private static readonly XNamespace Content = "http://purl.org/rss/1.0/modules/content/";
    private static readonly XNamespace Media = "http://search.yahoo.com/mrss/";

    public static ParsedPodcast Parse(string xml)
    {
        var doc = Load(xml);
        // A document without an RSS channel, or a channel without a title, is rejected rather than
        // parsed as an empty show.
        var channel = doc.Root?.Element("channel")
            ?? throw new InvalidDataException("not a podcast feed (no RSS channel)");

        var title = Text(channel.Element("title"))
            ?? throw new InvalidDataException("the feed has no title");

        // Most hosts give the show art twice, prefering iTunes' own element.
        var image = channel.Element(Itunes + "image")?.Attribute("href")?.Value
            ?? Text(channel.Element("image")?.Element("url"));

        // Duplicates are removed case-insensitively before the cap, so up to five distinct
        // categories are kept, each in its first spelling.
        var categories = channel.Elements(Itunes + "category")
            .Select(c => c.Attribute("text")?.Value)
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Select(c => c!.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(5)
            .ToList();

        var episodes = new List<ParsedEpisode>();
        foreach (var item in channel.Elements("item"))
        {
            // The media the listener plays. A podcast *feed* is audio; an item whose
            // enclosure is video isn't an episode we can give them.
            var enclosure = item.Element("enclosure");
            var url = enclosure?.Attribute("url")?.Value?.Trim() ?? item.Elements(Media + "content").FirstOrDefault()?.Attribute("url")?.Value?.Trim();
            // Items with no usable http(s) media URL are skipped silently rather than failing the
            // feed.
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out var audioUri) || audioUri.Scheme is not ("http" or "https"))
            {
                continue;
            }
            var type = enclosure?.Attribute("type")?.Value;
            if (type is not null && type.StartsWith("video/", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // An item without a guid is keyed by its media URL, so the dedup at the end always has
            // a key.
            var guid = Text(item.Element("guid")) ?? url;

            // This fallback means an episode title is never null, which is why the Clip result can
            // be dereferenced.
            var epTitle = Text(item.Element("title")) ?? Text(item.Element(Itunes + "title")) ?? "Episode";
            var notes = Text(item.Element(Content + "encoded"))
                ?? Text(item.Element("description"))
                ?? Text(item.Element(Itunes + "summary"));
            // A missing or unparseable length leaves bytes at 0, which is stored as null just like
            // an explicit 0.
            _ = long.TryParse(enclosure?.Attribute("length")?.Value, out var bytes);

            // The Guid is clipped before the dedup, so duplicates are compared by the first 500
            // characters.
            episodes.Add(new ParsedEpisode(
                Guid: guid.Length > 500 ? guid[..500] : guid,
                Title: Clip(epTitle, 400)!,
                Notes: Clip(PlainText(notes), 4000),
                Published: ParseDate(Text(item.Element("pubDate"))),
                Enclosure: url,
                EnclosureType: type,
                EnclosureBytes: bytes > 0 ? bytes : null,
                DurationSeconds: ParseDuration(Text(item.Element(Itunes + "duration"))),
                Artwork: item.Element(Itunes + "image")?.Attribute("href")?.Value,
                Season: int.TryParse(Text(item.Element(Itunes + "season")), out var s) ? s : null,
                Number: int.TryParse(Text(item.Element(Itunes + "episode")), out var n) ? n : null,
                Explicit: IsExplicit(Text(item.Element(Itunes + "explicit")))
            ));
        }

        // GroupBy keeps groups in order of first appearance, so feed order survives and the first
        // copy wins. A language like "en-US" is stored as "en".
        return new ParsedPodcast(
            Title: Clip(title, 400)!,
            Author: Clip(Text(channel.Element(Itunes + "author")) ?? Text(channel.Element("managingEditor")), 300),
            Description: Clip(PlainText(Text(channel.Element("description")) ?? Text(channel.Element(Itunes + "summary"))), 4000),
            Image: image,
            Website: Text(channel.Element("link")),
            Language: Text(channel.Element("language"))?.Split('-')[0].ToLowerInvariant(),
            Categories: categories,
            Explicit: IsExplicit(Text(channel.Element(Itunes + "explicit"))),
            // A feed that repeats an item (some hosts do) shouldn't do the same to us.
            Episodes: [.. episodes.GroupBy(e => e.Guid).Select(g => g.First())]);
    }

    /// <summary>The feed URLs from an OPML export, which is how every podcast client moves a library between apps.</summary>
    public static List<string> ParseOpml(string xml)
    {
        var doc = Load(xml);
        // Descendants also reaches outlines nested inside folders.
        return doc.Descendants("outline")
            .Select(o => o.Attribute("xmlUrl")?.Value?.Trim())
            .Where(u => !string.IsNullOrEmpty(u) && Uri.TryCreate(u, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https")
            .Select(u => u!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// itunes:duration comes in two shapes and both turn up in live feeds:
    /// "3661" (seconds) and "1:01:01" (hours:minutes:seconds). Null when it isn't
    /// either — we've met "1,024", "~1H" — so the UI shows Unknown instead of zero.
    /// </summary>
    public static double? ParseDuration(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var parts = value.Trim().Split(':');
        double total = 0;
        foreach (var part in parts)
        {
            // The invariant culture accepts "3661.5" but rejects "1,024", and any negative part
            // rejects the whole value.
            if (!double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) || n < 0)
            {
                return null;
            }
            // Each colon shifts what came before up by 60, so "1:01:01" is ((1×60)+1)×60+1 = 3661,
            // "1:30" is 90 and a bare "3661" stays 3661.
            total = total * 60 + n;
        }
        // "0" and "0:00" come out null, so the UI shows Unknown instead of zero.
        return total > 0 ? total : null;
    }

    /// <summary>
    /// pubDate is RFC 822 — and in the wild that means anything from a proper
    /// "Mon, 02 Jan 2006 15:04:05 GMT" to "2006-01-02", "26 Aug 2024 09:00 EST",
    /// or a three-letter zone DateTimeOffset can't parse. Rather than trust the
    /// platform's RFC 822 path, we repair what we know a podcast host emits: the
    /// obsolete zone names become offsets, and the optional weekday is dropped.
    /// </summary>
    public static DateTime? ParseDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var s = value.Trim();
        // The pattern is anchored to the end, so only a trailing zone name is swapped for an
        // offset, and names outside the list stay as they are.
        s = Zones().Replace(s, m => m.Value switch
        {
            "EST" => "-0500",
            "EDT" => "-0400",
            "CST" => "-0600",
            "CDT" => "-0500",
            "MST" => "-0700",
            "MDT" => "-0600",
            "PST" => "-0800",
            "PDT" => "-0700",
            "UTC" or "GMT" or "UT" or "Z" => "+0000",
            _ => m.Value,
        });

        // AssumeUniversal makes a zoneless value such as "2006-01-02" UTC midnight rather than
        // server-local time.
        if (DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture,
                DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeUniversal,
                out var parsed))
        {
            return parsed.UtcDateTime;
        }

        // The weekday is decoration; retrying without it rescues hosts that burn-in
        // a day of week the platform then refuses when they got it wrong.
        var comma = s.IndexOf(',');
        // The weekday is cut only when something precedes the comma, so " 02 Jan 2006 …" is what
        // gets retried.
        if (comma > 0 && DateTimeOffset.TryParse(s[(comma + 1)..], CultureInfo.InvariantCulture,
                DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeUniversal,
                out parsed))
        {
            return parsed.UtcDateTime;
        }

        // Last chance: a "+0545"-style zone gets its colon ("+05:45") and an
        // exact-format parse on the repaired string settles it.
        string[] formats = ["d MMM yyyy HH:mm:ss zzz", "d MMM yyyy HH:mm zzz", "ddd, d MMM yyyy HH:mm:ss zzz", "ddd, d MMM yyyy HH:mm zzz"];
        // The zzz formats want "+05:45", so "+0545" is rewritten first. The formats with ddd still
        // match when the weekday is present.
        var repaired = TimeZoneDigits().Replace(s, m => $"{m.Groups[1].Value}{m.Groups[2].Value}:{m.Groups[3].Value}");
        return DateTimeOffset.TryParseExact(repaired, formats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out parsed)
            ? parsed.UtcDateTime
            : null;
    }

    /// <summary>Feed HTML (show notes being HTML is the norm) down to text for the app's plain-text notes.</summary>
    public static string? PlainText(string? html)
    {
        if (string.IsNullOrWhiteSpace(html))
        {
            return null;
        }

        // Breaks must become newlines before Tags strips every tag, or paragraphs would run
        // together.
        var text = Breaks().Replace(html, "\n");
        text = Tags().Replace(text, "");
        // Decoding after tag stripping keeps an encoded "&lt;b&gt;" as visible text instead of
        // having it removed as a tag.
        text = WebUtility.HtmlDecode(text);
        // Carriage returns are dropped first so CRLF runs collapse too, and any run of blank lines
        // becomes a single blank line.
        text = BlankLines().Replace(text.Replace("\r", ""), "\n\n").Trim();
        return text.Length <= 0 ? null : text;
    }

    /// <summary>
    /// The BOM and leading whitespace are trimmed because an XML declaration preceded by anything
    /// makes the reader throw. Malformed XML still throws out of Parse and ParseOpml.
    /// </summary>
    private static XDocument Load(string xml)
    {
        // Mostly to defuse entity-expansion (billion laughs) in a feed an admin pointed
        // us at — and no, a podcast feed has no business with <!DOCTYPE>.
        using var reader = XmlReader.Create(new StringReader(xml.TrimStart('\uFEFF', ' ', '\r', '\n', '\t')),
            new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null });
        return XDocument.Load(reader);
    }

    /// <summary>itunes:explicit is "yes", "true" or "explicit" when set — spelled differently by different hosts.</summary>
    private static bool IsExplicit(string? v) =>
        v is not null && (v.Equals("yes", StringComparison.OrdinalIgnoreCase) || v.Equals("true", StringComparison.OrdinalIgnoreCase) || v.Equals("explicit", StringComparison.OrdinalIgnoreCase));

    /// <summary>Element text, or null for missing/blank — "" is worse than absent for Unknown to reason about.</summary>
    private static string? Text(XElement? e) => e is not null && !string.IsNullOrWhiteSpace(e.Value) ? e.Value.Trim() : null;

    private static string? Clip(string? s, int max) => s is null ? null : s.Length > max ? s[..max] : s;

    [GeneratedRegex(@"\b(EST|EDT|CST|CDT|MST|MDT|PST|PDT|UTC|UT|GMT|Z)$")]
    private static partial Regex Zones();

    [GeneratedRegex(@"([+-])(\d{2})(\d{2})$")]
    private static partial Regex TimeZoneDigits();

    [GeneratedRegex(@"<\s*(br|/p|/div|/li|/h\d)\s*/?\s*>", RegexOptions.IgnoreCase)]
    private static partial Regex Breaks();

    [GeneratedRegex(@"<[^>]+>")]
    private static partial Regex Tags();

    [GeneratedRegex(@"\n\s*\n(\s*\n)*")]
    private static partial Regex BlankLines();
}
