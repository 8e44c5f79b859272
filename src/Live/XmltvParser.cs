using System.Globalization;
using System.Xml;

namespace Marquee.Server.Live;

/// <summary>
/// Streaming reader for the XMLTV (<c>guide.xml</c>) schema. The file is gigantic for
/// providers with a long guide, so we use <see cref="XmlReader"/> and only ever buffer one
/// <c>&lt;programme&gt;</c> element at a time (via <see cref="XmlReader.ReadSubtree"/>).
/// We deliberately do not set an <c>XmlResolver</c>, so the parser is immune to XXE/DTD attacks and
/// never attempts network access (overriding any DTD a hostile guide might declare).
/// </summary>
public static class XmltvParser
{
    /// <param name="wanted">Return false to skip a programme without materialising its fields
    /// (used to discard airings we won't keep).</param>
    public static void Parse(Stream stream,
                             Action<XmltvChannel> onChannel,
                             Action<XmltvProgramme> onProgramme,
                             Func<DateTime, DateTime, bool> wanted)
    {
        XmlReaderSettings settings = new()
        {
            DtdProcessing = DtdProcessing.Ignore,
            XmlResolver = null,
            IgnoreWhitespace = true,
            IgnoreComments = true
        };

        using XmlReader reader = XmlReader.Create(stream, settings);
        while (reader.Read())
        {
            if (reader.NodeType != XmlNodeType.Element)
            {
                continue;
            }

            if (reader.Name == "channel")
            {
                var id = reader.GetAttribute("id");
                var names = new List<string>();
                if (!reader.IsEmptyElement)
                {
                    // Disposing the subtree leaves the outer reader on the channel's end tag, so
                    // the next outer Read continues after this element.
                    using var sub = reader.ReadSubtree();
                    // Moves onto the channel element itself. ReadElementContentAsString already
                    // advances past each display-name, so Read is only called in the other branch;
                    // an extra Read would skip a sibling.
                    sub.Read();
                    while (!sub.EOF)
                    {
                        if (sub.NodeType == XmlNodeType.Element && sub.Name == "display-name")
                        {
                            names.Add(sub.ReadElementContentAsString().Trim());
                        }
                        else
                        {
                            sub.Read();
                        }
                    }
                }
                // A channel without an id is skipped, but its subtree has already been consumed.
                if (!string.IsNullOrEmpty(id))
                {
                    onChannel(new XmltvChannel(id!, names));
                }
            }
            else if (reader.Name == "programme")
            {
                var channelId = reader.GetAttribute("channel");
                var start = ParseTime(reader.GetAttribute("start"));
                var stop = ParseTime(reader.GetAttribute("stop"));

                // Without a channel or a parsable start the programme is dropped. An empty element
                // could never supply a title.
                if (channelId is null || start is null || reader.IsEmptyElement)
                {
                    continue;
                }

                string? title = null, subtitle = null, description = null, category = null;
                using (var sub = reader.ReadSubtree())
                {
                    sub.Read();
                    while (!sub.EOF)
                    {
                        if (sub.NodeType != XmlNodeType.Element
                            || sub.Name is not ("title" or "sub-title" or "desc" or "category"))
                        {
                            sub.Read();
                            continue;
                        }

                        string el = sub.Name;
                        string value = sub.ReadElementContentAsString().Trim();
                        switch (el)
                        {
                            // The first occurrence of each field wins, so later titles or
                            // descriptions are ignored.
                            case "title" when title is null: title = value; break;
                            case "sub-title" when subtitle is null: subtitle = value; break;
                            case "desc" when description is null: description = value; break;
                            // The first category is the one stored.
                            case "category" when category is null: category = value; break;
                        }
                    }
                }

                // A programme with a missing stop is assumed to last 30 minutes.
                DateTime end = stop ?? start.Value.AddMinutes(30);
                // Zero-length or reversed airings are rejected before the caller's filter is
                // consulted.
                if (string.IsNullOrEmpty(title) || end <= start || !wanted(start.Value, end))
                {
                    continue;
                }

                onProgramme(new XmltvProgramme(
                    channelId,
                    start.Value,
                    end,
                    M3uParser.Truncate(title, 400)!,
                    subtitle is null ? null : M3uParser.Truncate(subtitle, 400),
                    description,
                    category is null ? null : M3uParser.Truncate(category, 100)));
            }
        }
    }

    /// <summary>Parses an XMLTV timestamp: <c>YYYYMMDDHHmmss [+HHMM|-HHMM]</c>, returned as a UTC <see cref="DateTime"/>.</summary>
    public static DateTime? ParseTime(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        string[] parts = value.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Digits beyond seconds are dropped, and a shorter stamp is padded with zeros.
        string stamp = parts[0].Length >= 14 ? parts[0][..14] : parts[0].PadRight(14, '0');
        if (!DateTime.TryParseExact(stamp, "yyyyMMddHHmmss", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out DateTime local))
        {
            return null;
        }

        // A missing or malformed offset is treated as UTC.
        TimeSpan offset = TimeSpan.Zero;
        if (parts.Length > 1 && parts[1].Length == 5 && (parts[1][0] is '+' or '-')
            && int.TryParse(parts[1].AsSpan(1, 2), out int hours)
            && int.TryParse(parts[1].AsSpan(3, 2), out int minutes))
        {
            // The sign applies to the whole offset, so "-0130" means minus 1 hour 30 minutes.
            offset = new TimeSpan(hours, minutes, 0) * (parts[1][0] == '-' ? -1 : 1);
        }

        // Subtracting the offset gives UTC: 20:00 with "+0100" becomes 19:00.
        return DateTime.SpecifyKind(local - offset, DateTimeKind.Utc);
    }

    /// <summary>Normalizes a channel display name for fuzzy matching against playlist names:
    /// lower-cases and keeps only letters and digits (so "UK: BBC One HD" → "ukbbconehd"), and
    /// drops a trailing quality suffix (fhd, uhd, hd, sd, 4k). Never reduces the name to empty.</summary>
    public static string NormalizeName(string name)
    {
        string comparable = new(name.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
        // Order matters: "fhd" and "uhd" are tried before "hd", so "cnnfhd" becomes "cnn" rather
        // than "cnnf". Only one suffix is removed.
        foreach (string suffix in new[] { "fhd", "uhd", "hd", "sd", "4k" })
        {
            // Keeps at least two characters in front of the suffix, so "uhd" or "xhd" alone stays
            // as it is, while "bbconehd" becomes "bbcone".
            if (comparable.Length > suffix.Length + 1 && comparable.EndsWith(suffix, StringComparison.Ordinal))
            {
                comparable = comparable[..^suffix.Length];
                break;
            }
        }
        return comparable;
    }
}
