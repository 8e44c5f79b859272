/*
 * Checks the podcast feed parser on a hand-written RSS document and on bad input. It covers which
 * episodes the parser keeps, how it reads channel and item fields, and how the OPML reader filters
 * subscription links.
 */
using Marquee.Server.Listen;

namespace Marquee.Server.Tests.Listen;

public sealed class PodcastFeedParserTests
{
    /// <summary>
    /// The first item carries every field. The second repeats guid "a", and the third has no guid
    /// and an unreadable duration. The fourth has a video enclosure and the fifth an ftp enclosure.
    /// </summary>
    private const string Feed = """
        <?xml version="1.0"?>
        <rss xmlns:itunes="http://www.itunes.com/dtds/podcast-1.0.dtd"><channel>
          <title>Show</title><itunes:author>Ann</itunes:author><language>en-US</language>
          <itunes:category text="News"/><itunes:category text="news"/>
          <item><guid>a</guid><title>One</title><enclosure url="http://127.0.0.1/1.mp3" type="audio/mpeg" length="0"/>
            <itunes:duration>1:01:01</itunes:duration><pubDate>Mon, 02 Jan 2006 15:04:05 EST</pubDate>
            <description>&lt;p&gt;Hi&lt;/p&gt;&lt;p&gt;there&lt;/p&gt;</description></item>
          <item><guid>a</guid><title>One again</title><enclosure url="http://127.0.0.1/1b.mp3"/></item>
          <item><title>No guid</title><enclosure url="http://127.0.0.1/2.mp3"/><itunes:duration>~1H</itunes:duration></item>
          <item><guid>v</guid><enclosure url="http://127.0.0.1/v.mp4" type="video/mp4"/></item>
          <item><guid>f</guid><enclosure url="ftp://127.0.0.1/x.mp3"/></item>
        </channel></rss>
        """;

    [Fact]
    public void Parse_keeps_playable_audio_items_once_with_their_fields()
    {
        // The item without a guid is keyed by its enclosure URL, as the second expected guid
        // shows.
        var p = PodcastFeedParser.Parse(Feed);
        // "en-US" is cut down to its language part, "en".
        Assert.Equal(("Show", "Ann", "en"), (p.Title, p.Author, p.Language));
        // "News" and "news" differ only in case and collapse to one category, keeping the first
        // spelling.
        Assert.Equal(["News"], p.Categories);
        // Video and non-http enclosures are skipped; a repeated guid keeps its first copy.
        Assert.Equal(["a", "http://127.0.0.1/2.mp3"], p.Episodes.Select(e => e.Guid));
        var first = p.Episodes[0];
        Assert.Equal("One", first.Title);
        // 1:01:01 reads as hours, minutes and seconds: 3600 + 60 + 1 = 3661.
        Assert.Equal(3661, first.DurationSeconds);
        // The EST zone is five hours behind UTC, so 15:04:05 EST becomes 20:04:05 UTC.
        Assert.Equal(new DateTime(2006, 1, 2, 20, 4, 5, DateTimeKind.Utc), first.Published);
        // The escaped HTML paragraphs are turned into plain text, one line per paragraph.
        Assert.Equal("Hi\nthere", first.Notes);
        // An enclosure length of "0" gives no byte count.
        Assert.Null(first.EnclosureBytes);
        // "~1H" does not parse as a duration, so the duration is left null.
        Assert.Null(p.Episodes[1].DurationSeconds);
    }

    [Fact]
    public void Parse_and_ParseOpml_refuse_what_is_not_a_feed()
    {
        // A root that is not rss is rejected with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => PodcastFeedParser.Parse("<html><body/></html>"));
        // An rss document whose channel is empty is also rejected.
        Assert.Throws<InvalidDataException>(() => PodcastFeedParser.Parse("<rss><channel/></rss>"));
        // Text that is not XML fails in the XML reader itself.
        Assert.ThrowsAny<System.Xml.XmlException>(() => PodcastFeedParser.Parse("not xml"));
        // Outlines are read inside a nested folder outline. The second link differs from the first
        // only in case and is dropped. The file: link is dropped as well.
        var urls = PodcastFeedParser.ParseOpml("""
            <opml><body><outline text="folder">
              <outline xmlUrl="http://127.0.0.1/a.xml"/><outline xmlUrl="HTTP://127.0.0.1/A.xml"/>
              <outline xmlUrl="file:///etc/passwd"/></outline></body></opml>
            """);
        // Only the first spelling of the http link remains.
        Assert.Equal(["http://127.0.0.1/a.xml"], urls);
    }
}
