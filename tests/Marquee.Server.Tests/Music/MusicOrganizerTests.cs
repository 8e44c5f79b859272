/*
 * Runs the music organizer over pending track files in a test library and checks the artist, album
 * and track items it builds. Tags gives the tag JSON a file carries, and a null tag string leaves
 * the organizer with only the path. Results are read with AsNoTracking, so they come from the
 * database and not from objects the context already holds.
 */
using Marquee.Server.Data;
using Marquee.Server.Music;
using Marquee.Server.Tests.Listen;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;

namespace Marquee.Server.Tests.Music;

public sealed class MusicOrganizerTests
{
    /// <summary>
    /// The raw string has two dollar signs, so single braces stay literal JSON and double braces
    /// interpolate; the year is always 1999 and neither cover nor compilation is set.
    /// </summary>
    private static string Tags(string title, string artist, string album, int track) =>
        $$"""{"title":"{{title}}","artist":"{{artist}}","album":"{{album}}","track":{{track}},"year":1999,"genres":["Pop"],"hasCover":false,"compilation":false}""";

    [Fact]
    public async Task Organize_builds_artist_album_track_tree_from_tags_and_paths()
    {
        using var f = new ListenFixture();
        var lib = await f.LibraryAsync(LibraryKind.Music);
        // Two artists on one tagged album without an album artist: a compilation.
        var a = f.PendingFile(lib, ItemType.Track, "Mix/01.mp3", Tags("Song A", "Abba", "Hits", 1), 61);
        var b = f.PendingFile(lib, ItemType.Track, "Mix/02.mp3", Tags("Song B", "Queen", "Hits", 2), 60);
        // No tags: everything comes from the path, disc folder and year included.
        var c = f.PendingFile(lib, ItemType.Track, "Nina/2001 - Blue/CD 2/03 - Rain.flac", null, 10);
        await f.Db.SaveChangesAsync();

        // The progress callback ignores its reports, and no cancellation is requested.
        await new MusicOrganizer(f.Db, f.Artwork(), NullLogger<MusicOrganizer>.Instance)
            .OrganizeAsync(lib, (_, _) => { }, default);

        var items = await f.Db.Items.AsNoTracking().ToDictionaryAsync(i => i.Id);
        // The compilation artist is found by the organizer's own name constant.
        var various = items.Values.Single(i => i.Type == ItemType.Artist && i.Title == MusicOrganizer.VariousArtists);
        var hits = items.Values.Single(i => i.Type == ItemType.MusicAlbum && i.Title == "Hits");
        Assert.Equal(various.Id, hits.ParentId);
        // Track a sits in Hits under Various Artists and keeps Abba as its artist, disc 1, track
        // 1, and its 61 gives a RuntimeMinutes of 2.
        Assert.Equal((hits.Id, various.Id, "Abba", 1, 1, 2), (items[a.Id].ParentId!.Value, items[a.Id].ShowId!.Value,
            items[a.Id].Artist!, items[a.Id].SeasonNumber!.Value, items[a.Id].EpisodeNumber!.Value, items[a.Id].RuntimeMinutes!.Value));
        Assert.Equal(hits.Id, items[b.Id].ParentId);

        var rain = items[c.Id];
        // Walking up from the track: its parent is the album, and the album's parent is the
        // artist.
        var blue = items[rain.ParentId!.Value];
        var nina = items[blue.ParentId!.Value];
        // From the path alone, 03 is the track, CD 2 the disc and the 2001 prefix of the album
        // folder the year, which the track takes too.
        Assert.Equal(("Rain", 2, 3, 2001), (rain.Title, rain.SeasonNumber!.Value, rain.EpisodeNumber!.Value, rain.Year!.Value));
        Assert.Equal((ItemType.MusicAlbum, "Blue", 2001, Path.Combine(f.Root, "Nina", "2001 - Blue")),
            (blue.Type, blue.Title, blue.Year!.Value, blue.FolderPath!));
        Assert.Equal((ItemType.Artist, "Nina"), (nina.Type, nina.Title));
        Assert.All(new[] { a, b, c }, t => Assert.Equal(MetadataState.Locked, items[t.Id].MetadataState));
    }
}
