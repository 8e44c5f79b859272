using System.Text;
using Marquee.Server.Live;

namespace Marquee.Server.Tests.Live;

public sealed class ParserTests
{
    [Fact]
    public void M3u_reads_attributes_titles_groups_and_drops_unplayable_links()
    {
        const string playlist = """
            #EXTM3U
            #EXTINF:-1 tvg-id="news.uk" tvg-name="News" tvg-logo="http://logo/n.png" group-title="UK, News" tvg-chno="7" channel-number="9",News HD
            http://streams.example/news
            #EXTINF:-1 tvg-name="Fallback",
            #EXTGRP:Sport
            https://streams.example/sport
            http://extra.example/plain
            #EXTINF:-1,Rejected
            ftp://streams.example/bad
            udp://239.0.0.1:1234
            #EXTINF:-1 tvg-id="" channel-number="x",Film
            rtsp://cam.example/film
            """;
        var list = M3uParser.Parse(new StringReader(playlist));

        Assert.Equal(5, list.Count);
        // The comma inside the quoted group does not split the title; tvg-chno wins over channel-number.
        Assert.Equal(new M3uEntry("News HD", "http://streams.example/news", "news.uk", "News", "http://logo/n.png", "UK, News", 7), list[0]);
        // An empty title falls back to tvg-name, and #EXTGRP after #EXTINF gives the group.
        Assert.Equal(("Fallback", "Sport"), (list[1].Name, list[1].Group));
        // A bare link is named by its host and keeps the last #EXTGRP.
        Assert.Equal(("extra.example", "Sport"), (list[2].Name, list[2].Group));
        // The rejected ftp link takes its #EXTINF with it, so the next bare link is not "Rejected".
        Assert.Equal(("239.0.0.1", (string?)null), (list[3].Name, list[3].Group));
        // Empty attributes count as absent, and a non-number gives no number.
        Assert.Equal(("Film", (string?)null, (int?)null), (list[4].Name, list[4].TvgId, list[4].Number));
    }

    [Fact]
    public void Xmltv_reads_channels_and_programmes_with_offsets_defaults_and_the_filter()
    {
        const string xml = """
            <?xml version="1.0" encoding="UTF-8"?>
            <tv>
              <channel id="news.uk"><display-name>News</display-name><display-name>News HD</display-name></channel>
              <channel><display-name>No id</display-name></channel>
              <programme channel="news.uk" start="20261214200000 +0100" stop="20261214210000 +0100">
                <title>Evening</title><title>Second title</title><sub-title>Part 1</sub-title>
                <desc>About it</desc><category>News</category><category>Current affairs</category>
              </programme>
              <programme channel="news.uk" start="20261214220000 -0130"><title>No stop</title></programme>
              <programme channel="news.uk" start="20261214230000" stop="20261214230000"><title>Zero</title></programme>
              <programme channel="news.uk" start="20261215010000"><title>Filtered out</title></programme>
              <programme channel="news.uk" start="20261215020000"></programme>
            </tv>
            """;
        var channels = new List<XmltvChannel>();
        var programmes = new List<XmltvProgramme>();
        var limit = new DateTime(2026, 12, 15, 0, 0, 0, DateTimeKind.Utc);
        XmltvParser.Parse(new MemoryStream(Encoding.UTF8.GetBytes(xml)), channels.Add, programmes.Add, (start, _) => start < limit);

        var channel = Assert.Single(channels);
        Assert.Equal("news.uk", channel.Id);
        Assert.Equal(["News", "News HD"], channel.Names);

        Assert.Equal(2, programmes.Count);
        var first = programmes[0];
        // +0100 is taken off to give UTC; the first title and the first category are kept.
        Assert.Equal(new DateTime(2026, 12, 14, 19, 0, 0, DateTimeKind.Utc), first.StartUtc);
        Assert.Equal(DateTimeKind.Utc, first.StartUtc.Kind);
        Assert.Equal(("Evening", "Part 1", "About it", "News"), (first.Title, first.SubTitle, first.Description, first.Category));
        // -0130 adds an hour and a half, and a missing stop lasts 30 minutes.
        Assert.Equal(new DateTime(2026, 12, 14, 23, 30, 0, DateTimeKind.Utc), programmes[1].StartUtc);
        Assert.Equal(TimeSpan.FromMinutes(30), programmes[1].EndUtc - programmes[1].StartUtc);

        Assert.Null(XmltvParser.ParseTime("2026-12-14"));
        Assert.Equal(new DateTime(2026, 12, 14, 20, 0, 0), XmltvParser.ParseTime("202612142 bad"));
    }

    [Fact]
    public void Channel_names_normalise_for_matching()
    {
        Assert.Equal("ukbbcone", XmltvParser.NormalizeName("UK: BBC One HD"));
        Assert.Equal("cnn", XmltvParser.NormalizeName("CNN FHD"));
        Assert.Equal("uhd", XmltvParser.NormalizeName("UHD"));
        Assert.Equal("bbcone4k", XmltvParser.NormalizeName("BBC One 4K HD"));
    }
}
