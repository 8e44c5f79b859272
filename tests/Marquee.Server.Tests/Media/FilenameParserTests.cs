using Marquee.Server.Media;

namespace Marquee.Server.Tests.Media;

public sealed class FilenameParserTests
{
    [Fact]
    public void MovieNamesGiveTitleYearAndIds()
    {
        Assert.Equal(new MovieName("Heat", 1995, 949, null), FilenameParser.ParseMovie("/m/Heat (1995) [tmdbid-949].mkv"));
        // Release junk is cut off; the last year wins, a leading year stays in the title.
        Assert.Equal(new MovieName("The Matrix", 1999, null, null), FilenameParser.ParseMovie("/m/The.Matrix.1999.1080p.BluRay.x264.mkv"));
        Assert.Equal(new MovieName("2012", 2009, null, null), FilenameParser.ParseMovie("/m/2012.2009.720p.mkv"));
        // A generic file name takes the folder's title, year and ids.
        Assert.Equal(new MovieName("Alien", 1979, null, "tt0078748"), FilenameParser.ParseMovie("/m/Alien (1979) tt0078748/movie.mkv"));
        Assert.Equal(new MovieName("Brazil", 1985, null, null), FilenameParser.ParseMovie("/m/Brazil (1985)/VTS_01_1.vob"));
    }

    [Fact]
    public void EpisodeNamesGiveSeasonEpisodeAndRange()
    {
        var e = FilenameParser.ParseEpisode("/tv/Show Name (2019)/Season 01/Show.Name.S01E02-E03.1080p.mkv", "/tv/Show Name (2019)");
        Assert.Equal(new EpisodeName("Show Name", 2019, 1, 2, 3, null), e);
        Assert.Equal(2, FilenameParser.ParseEpisode("/tv/Show/Season 1/Show 1x02.mkv", "/tv/Show")?.Episode);
        // A bare number counts only inside a season or Specials folder.
        Assert.Equal((0, 5), FilenameParser.ParseEpisode("/tv/Show/Specials/05 - Pilot.mkv", "/tv/Show") is { } s ? (s.Season, s.Episode) : default);
        Assert.Null(FilenameParser.ParseEpisode("/tv/Show/Extras/05 - Pilot.mkv", "/tv/Show"));
        // A resolution is not a season and episode.
        Assert.Null(FilenameParser.ParseEpisode("/tv/Show/clip 1920x1080.mkv", "/tv/Show"));
        // A bit depth or an interlaced resolution after the code is not a second episode.
        Assert.Null(FilenameParser.ParseEpisode("/tv/Show/Season 1/Show.S01E01.10bit.mkv", "/tv/Show")?.EpisodeEnd);
        Assert.Null(FilenameParser.ParseEpisode("/tv/Show/Season 1/Show.S01E01.1080i.mkv", "/tv/Show")?.EpisodeEnd);
    }
}
