/*
 * Builds a Music library from ffmpeg-generated tracks, then checks how the scan files them under
 * artists and albums and how the music endpoints list, search, stream and record plays.
 * MusicLibrary is a class fixture. It writes four one-second tracks for two artists across three
 * albums, one of them a WMA, puts a cover image beside one album and embeds art in another album's
 * track, then creates the library and waits for its scan. Tests read the database through Db,
 * which opens a fresh scope on each call, and call the API with the admin client; Q scopes list
 * queries to this library.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Marquee.Server.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using static Marquee.Server.Tests.Jobs.Listen.ListenJobHelpers;

namespace Marquee.Server.Tests.Jobs.Listen;

/// <summary>A Music library of ffmpeg-made tagged files, created and scanned through the admin API.</summary>
public sealed class MusicLibrary : IAsyncLifetime
{
    public AppFactory App { get; } = new();
    public HttpClient Admin { get; private set; } = null!;
    public Guid LibraryId { get; private set; }
    public string Folder => Path.Combine(App.DataFolder, "music-src");

    public async Task InitializeAsync()
    {
        Admin = await App.AdminAsync();
        // Each track carries artist, album artist, album, title, track, genre and date tags, and
        // the scan builds the hierarchy from these tags.
        Audio(Path.Combine(Folder, "Alpha", "First Light", "01.mp3"), 1,
            ("artist", "Alpha"), ("album_artist", "Alpha"), ("album", "First Light"), ("title", "Dawn"), ("track", "1"), ("genre", "Rock"), ("date", "2019"));
        Audio(Path.Combine(Folder, "Alpha", "First Light", "02.mp3"), 1,
            ("artist", "Alpha"), ("album_artist", "Alpha"), ("album", "First Light"), ("title", "Noon"), ("track", "2"), ("genre", "Rock"), ("date", "2019"));
        // The only WMA file, encoded as wmav2, is the track the stream test expects to be
        // transcoded.
        Audio(Path.Combine(Folder, "Alpha", "Second Wind", "01.wma"), 1,
            ("artist", "Alpha"), ("album_artist", "Alpha"), ("album", "Second Wind"), ("title", "Gust"), ("track", "1"), ("genre", "Jazz"), ("date", "2022"));
        Audio(Path.Combine(Folder, "Beta", "Blue Notes", "01.mp3"), 1,
            ("artist", "Beta"), ("album_artist", "Beta"), ("album", "Blue Notes"), ("title", "Indigo"), ("track", "1"), ("genre", "Jazz"), ("date", "2021"));
        // A cover image beside one album's songs; art embedded in the other album's song.
        Ffmpeg("-f", "lavfi", "-i", "color=red:s=64x64", "-frames:v", "1", Path.Combine(Folder, "Alpha", "First Light", "cover.jpg"));
        // The red cover.jpg sits beside First Light's songs, while Blue Notes gets its art
        // embedded in the track instead.
        var song = Path.Combine(Folder, "Beta", "Blue Notes", "01.mp3");
        var art = Path.Combine(App.DataFolder, "art.jpg");
        Ffmpeg("-f", "lavfi", "-i", "color=blue:s=64x64", "-frames:v", "1", art);
        // Copies the audio, adds the image as an attached picture and writes ID3v2.3 tags into a
        // temporary file, because ffmpeg cannot write over its own input. The move then replaces
        // the original.
        Ffmpeg("-i", song, "-i", art, "-map", "0:a", "-map", "1:v", "-c:a", "copy",
            "-c:v", "mjpeg", "-disposition:v", "attached_pic", "-id3v2_version", "3", song + ".tmp.mp3");
        File.Move(song + ".tmp.mp3", song, true);
        // The library is created only after all files and art exist, since creating it queues the
        // scan that LibraryAsync waits for.
        LibraryId = await LibraryAsync(App, Admin, "Music", (int)LibraryKind.Music, Folder);
    }

    /// <summary>
    /// Opens a new DI scope per call. The delegate must finish its query inside, because the
    /// context is disposed when it returns.
    /// </summary>
    public T Db<T>(Func<MarqueeDb, T> read)
    {
        using var scope = App.Services.CreateScope();
        return read(scope.ServiceProvider.GetRequiredService<MarqueeDb>());
    }

    public Task DisposeAsync() { App.Dispose(); return Task.CompletedTask; }
}

[Collection("app")]
public sealed class MusicJobTests(MusicLibrary lib) : IClassFixture<MusicLibrary>
{
    private HttpClient Admin => lib.Admin;
    /// <summary>
    /// A query string that limits list endpoints to this fixture's library.
    /// </summary>
    private string Q => $"libraryId={lib.LibraryId}";

    private Task<JsonElement> Get(string url) => GetJsonAsync(Admin, url);

    /// <summary>
    /// Throws unless exactly one item of that type has that title.
    /// </summary>
    private MediaItem Item(ItemType type, string title) =>
        lib.Db(db => db.Items.AsNoTracking().Single(i => i.Type == type && i.Title == title));

    [Fact]
    public void Scan_files_the_tracks_under_albums_under_artists_from_their_tags()
    {
        var alpha = Item(ItemType.Artist, "Alpha");
        var first = Item(ItemType.MusicAlbum, "First Light");
        var noon = Item(ItemType.Track, "Noon");
        // The track's parent is the album and the album's parent is the artist, while the track's
        // ShowId points straight to the artist.
        Assert.Equal(alpha.Id, first.ParentId);
        Assert.Equal(first.Id, noon.ParentId);
        Assert.Equal(alpha.Id, noon.ShowId);
        // EpisodeNumber holds the track tag, and Year holds the date tag.
        Assert.Equal(2, noon.EpisodeNumber);
        Assert.Equal(2019, first.Year);
        Assert.Contains("Rock", first.Genres);
        Assert.Equal(2, lib.Db(db => db.Items.Count(i => i.Type == ItemType.Artist && i.LibraryId == lib.LibraryId)));
        Assert.Equal(4, lib.Db(db => db.Items.Count(i => i.Type == ItemType.Track && i.LibraryId == lib.LibraryId)));

        // Covers: from the image beside the songs, from the art embedded in a song; tracks and artists take them up.
        var artwork = lib.App.Services.GetRequiredService<Marquee.Server.Media.LocalArtwork>();
        var blue = Item(ItemType.MusicAlbum, "Blue Notes");
        // Both albums get a poster and a thumbnail file: one from the cover beside its songs, the
        // other from embedded art. The track takes its album's poster.
        Assert.NotNull(first.Poster);
        Assert.NotNull(blue.Poster);
        Assert.True(File.Exists(artwork.ThumbPath(first.Id)));
        Assert.True(File.Exists(artwork.ThumbPath(blue.Id)));
        Assert.Equal(first.Poster, noon.Poster);
        // Beta's only album has art, so the artist gets a poster too. Second Wind has neither a
        // cover file nor embedded art, so it has no poster.
        Assert.NotNull(Item(ItemType.Artist, "Beta").Poster);
        Assert.Null(Item(ItemType.MusicAlbum, "Second Wind").Poster);
    }

    [Fact]
    public async Task Albums_sort_filter_by_genre_and_page()
    {
        var byTitle = await Get($"/api/music/albums?{Q}&sort=title");
        Assert.Equal(3, byTitle.GetProperty("total").GetInt32());
        Assert.Equal(["Blue Notes", "First Light", "Second Wind"], Titles(byTitle.GetProperty("items")));
        // By year the order is 2022, 2021, 2019, so skipping one and taking one leaves Blue Notes.
        // The total still counts all three albums.
        var byYear = await Get($"/api/music/albums?{Q}&sort=year&skip=1&take=1");
        Assert.Equal(3, byYear.GetProperty("total").GetInt32());
        Assert.Equal(["Blue Notes"], Titles(byYear.GetProperty("items")));
        var jazz = await Get($"/api/music/albums?{Q}&genre=Jazz&sort=title");
        // The genre filter keeps the two Jazz albums, sorted by title.
        Assert.Equal(["Blue Notes", "Second Wind"], Titles(jazz.GetProperty("items")));
        Assert.Equal(HttpStatusCode.NotFound, (await Admin.GetAsync($"/api/music/albums?libraryId={Guid.NewGuid()}")).StatusCode);

        var byArtist = await Get($"/api/music/albums/by-artist?{Q}");
        Assert.Equal(2, byArtist.GetProperty("total").GetInt32());
        var groups = byArtist.GetProperty("items").EnumerateArray().ToList();
        Assert.Equal(["Alpha", "Beta"], groups.Select(g => g.GetProperty("name").GetString()));
        // Grouped by artist: Alpha with two albums and Beta with one.
        Assert.Equal([2, 1], groups.Select(g => g.GetProperty("albums").GetInt32()));
    }

    [Fact]
    public async Task Album_page_lists_its_tracks_in_order_with_the_artist_and_more_albums()
    {
        var first = Item(ItemType.MusicAlbum, "First Light");
        var page = await Get($"/api/music/albums/{first.Id}");
        Assert.Equal("First Light", page.GetProperty("album").GetProperty("title").GetString());
        Assert.Equal("Alpha", page.GetProperty("artist").GetProperty("name").GetString());
        // Tracks come in track order, and the runtime of the two 1 s tracks exceeds 1.5.
        Assert.Equal(["Dawn", "Noon"], Titles(page.GetProperty("tracks")));
        Assert.True(page.GetProperty("runtime").GetDouble() > 1.5);
        // more holds the artist's other album.
        Assert.Equal(["Second Wind"], Titles(page.GetProperty("more")));
        // A track id is not an album, so the album page gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await Admin.GetAsync($"/api/music/albums/{Item(ItemType.Track, "Dawn").Id}")).StatusCode);
    }

    [Fact]
    public async Task Artists_list_and_artist_page_with_top_tracks_and_tracks()
    {
        var list = await Get($"/api/music/artists?{Q}");
        Assert.Equal(2, list.GetProperty("total").GetInt32());
        Assert.Equal(["Alpha", "Beta"], Titles(list.GetProperty("artists"), "name"));
        Assert.Equal(2, list.GetProperty("artists")[0].GetProperty("albums").GetInt32());

        var alpha = Item(ItemType.Artist, "Alpha");
        var page = await Get($"/api/music/artists/{alpha.Id}");
        // An artist's albums are newest first: Second Wind (2022) before First Light (2019).
        Assert.Equal(["Second Wind", "First Light"], Titles(page.GetProperty("albums")));
        // Three tracks across both albums, and all three are returned as top tracks.
        Assert.Equal(3, page.GetProperty("trackCount").GetInt32());
        Assert.Equal(3, page.GetProperty("topTracks").GetArrayLength());

        var tracks = await Get($"/api/music/artists/{alpha.Id}/tracks");
        // Tracks follow the album order above, then track number within each album.
        Assert.Equal(["Gust", "Dawn", "Noon"], Titles(tracks));
        Assert.Equal(HttpStatusCode.NotFound, (await Admin.GetAsync($"/api/music/artists/{Guid.NewGuid()}")).StatusCode);
    }

    [Fact]
    public async Task Tracks_genres_mix_and_search()
    {
        var alpha = Item(ItemType.Artist, "Alpha");
        Assert.Equal(4, (await Get($"/api/music/tracks?{Q}")).GetArrayLength());
        // The artist and genre filters combine, leaving only the WMA track.
        var alphaJazz = await Get($"/api/music/tracks?{Q}&artistId={alpha.Id}&genre=Jazz");
        Assert.Equal(["Gust"], Titles(alphaJazz));
        var gust = alphaJazz[0];
        Assert.Equal("Second Wind", gust.GetProperty("album").GetString());
        // The WMA track is not marked for direct playback; the stream test checks that it is
        // transcoded.
        Assert.False(gust.GetProperty("direct").GetBoolean());

        var genres = await Get($"/api/music/genres/by-album-group?{Q}");
        // Genres are listed in alphabetical order.
        Assert.Equal(["Jazz", "Rock"], genres[0].GetProperty("genres").EnumerateArray().Select(g => g.GetString()));

        var mix = await Get($"/api/music/mix?{Q}&artistId={alpha.Id}");
        // The order of a mix is not checked, so titles are sorted before comparing. The artist mix
        // holds all three of its tracks, and the Jazz mix holds one track from each Jazz album.
        Assert.Equal(["Dawn", "Gust", "Noon"], Titles(mix).Order());
        Assert.Equal(new[] { "Blue Notes", "Second Wind" }, Titles(await Get($"/api/music/mix?{Q}&genre=Jazz"), "album").Order());

        // Partial words match: 'blu' finds the album, 'noo' the track and 'alph' the artist, while
        // the single letter 'a' returns no tracks.
        var found = await Get("/api/music/search?q=blu");
        Assert.Equal(["Blue Notes"], Titles(found.GetProperty("albums")));
        var songs = await Get("/api/music/search?q=noo");
        Assert.Equal(["Noon"], Titles(songs.GetProperty("tracks")));
        Assert.Equal(["Alpha"], Titles((await Get("/api/music/search?q=alph")).GetProperty("artists"), "name"));
        Assert.Equal(0, (await Get("/api/music/search?q=a")).GetProperty("tracks").GetArrayLength());
    }

    [Fact]
    public async Task Stream_sends_an_mp3_as_is_with_ranges_and_transcodes_a_wma()
    {
        var dawn = Item(ItemType.Track, "Dawn");
        var size = new FileInfo(Path.Combine(lib.Folder, "Alpha", "First Light", "01.mp3")).Length;
        var whole = await Admin.GetAsync($"/api/music/tracks/{dawn.Id}/stream");
        Assert.Equal(HttpStatusCode.OK, whole.StatusCode);
        Assert.Equal("audio/mpeg", whole.Content.Headers.ContentType?.MediaType);
        Assert.Equal(size, (await whole.Content.ReadAsByteArrayAsync()).Length);
        var req = new HttpRequestMessage(HttpMethod.Get, $"/api/music/tracks/{dawn.Id}/stream");
        // Bytes 0 to 9 inclusive, so a 206 with 10 bytes.
        req.Headers.Range = new RangeHeaderValue(0, 9);
        var part = await Admin.SendAsync(req);
        Assert.Equal(HttpStatusCode.PartialContent, part.StatusCode);
        Assert.Equal(10, (await part.Content.ReadAsByteArrayAsync()).Length);

        var gust = Item(ItemType.Track, "Gust");
        // The WMA is served transcoded, as audio/mpeg.
        var mp3 = await Admin.GetAsync($"/api/music/tracks/{gust.Id}/stream");
        Assert.Equal(HttpStatusCode.OK, mp3.StatusCode);
        Assert.Equal("audio/mpeg", mp3.Content.Headers.ContentType?.MediaType);
        var bytes = await mp3.Content.ReadAsByteArrayAsync();
        Assert.True(bytes.Length > 1000, $"{bytes.Length} bytes");
        // Accepts either an ID3 tag header or an MPEG frame sync byte at the start of the body.
        Assert.True(bytes[0] == (byte)'I' && bytes[1] == (byte)'D' || bytes[0] == 0xFF, "not an mp3 stream");
        // original=true sends the WMA file unchanged, checked by comparing sizes.
        var original = await Admin.GetAsync($"/api/music/tracks/{gust.Id}/stream?original=true");
        Assert.Equal(new FileInfo(Path.Combine(lib.Folder, "Alpha", "Second Wind", "01.wma")).Length,
            (await original.Content.ReadAsByteArrayAsync()).Length);
        Assert.Equal(HttpStatusCode.NotFound, (await Admin.GetAsync($"/api/music/tracks/{Guid.NewGuid()}/stream")).StatusCode);
    }

    [Fact]
    public async Task A_reported_play_is_stored_and_shows_on_the_library_home()
    {
        var indigo = Item(ItemType.Track, "Indigo");
        // Reports 500 s for a track of about 1 s.
        var res = await Admin.PostAsJsonAsync($"/api/music/tracks/{indigo.Id}/played", new { seconds = 500.0, completed = true, device = "Phone" });
        Assert.Equal(HttpStatusCode.NoContent, res.StatusCode);
        var play = lib.Db(db => db.Plays.AsNoTracking().Single(p => p.ItemId == indigo.Id));
        Assert.Equal(ItemType.Track, play.ItemType);
        Assert.True(play.Completed);
        Assert.Equal("Phone", play.Device);
        Assert.Equal("Beta", play.ShowTitle);
        // With a track of about 1 s, the cap gives about 6 s, which the upper bound of 7 allows
        // for.
        Assert.InRange(play.WatchedSeconds, 0.5, 7); // capped at the track's length + 5
        // Plays are only recorded against tracks, so an album id gives 404.
        Assert.Equal(HttpStatusCode.NotFound,
            (await Admin.PostAsJsonAsync($"/api/music/tracks/{Item(ItemType.MusicAlbum, "Blue Notes").Id}/played", new { seconds = 1.0, completed = false })).StatusCode);

        var home = await Get($"/api/music/{lib.LibraryId}");
        // The totals count the three albums, two artists and four tracks, and the album of the
        // played track is the only one under recently played.
        Assert.Equal(3, home.GetProperty("total").GetInt32());
        Assert.Equal(2, home.GetProperty("artistTotal").GetInt32());
        Assert.Equal(4, home.GetProperty("trackTotal").GetInt32());
        Assert.Equal(3, home.GetProperty("recentlyAdded").GetArrayLength());
        Assert.Equal(["Blue Notes"], Titles(home.GetProperty("recentlyPlayed")));
        Assert.Equal(["Jazz", "Rock"], home.GetProperty("genres").EnumerateArray().Select(g => g.GetString()));
        // A client that is not signed in gets 401 for the library home.
        Assert.Equal(HttpStatusCode.Unauthorized, (await lib.App.Client().GetAsync($"/api/music/{lib.LibraryId}")).StatusCode);
    }
}
