/*
 * Builds an Audiobooks library from ffmpeg-generated files, then checks how the scan groups them
 * into books and how the listen endpoints list, describe, stream and track progress for them.
 * AudiobookLibrary is a class fixture. It creates the app, writes a two-part book and a
 * single-file chaptered book under the app's data folder, then creates the library through the
 * admin API and waits for the first scan, so every test reads the same scanned data. Tests read
 * the database through Db, which opens a fresh scope on each call, and call the API through the
 * fixture's admin client.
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

/// <summary>An Audiobooks library: a two-part book (2 s + 60 s) and a one-file m4b with two chapters by the same author,
/// created and scanned through the admin API.</summary>
public sealed class AudiobookLibrary : IAsyncLifetime
{
    /// <summary>
    /// Each fixture owns its own app, disposed in DisposeAsync.
    /// </summary>
    public AppFactory App { get; } = new();
    public HttpClient Admin { get; private set; } = null!;
    public Guid LibraryId { get; private set; }
    public string Folder => Path.Combine(App.DataFolder, "books-src");

    public async Task InitializeAsync()
    {
        Admin = await App.AdminAsync();
        (string, string)[] tags = [("album", "The Long Walk"), ("artist", "Ann Author"), ("composer", "Ned Reader"), ("genre", "Fiction"), ("date", "2001")];
        // Both parts carry the same shared tags and differ only in title and track, so the scan
        // sees one book split in two. Track numbers 1 and 2 set the order, and the 2 s and 60 s
        // lengths give the book about 62 s.
        Audio(Path.Combine(Folder, "Ann Author", "The Long Walk", "01.mp3"), 2, [.. tags, ("title", "Part One"), ("track", "1")]);
        Audio(Path.Combine(Folder, "Ann Author", "The Long Walk", "02.mp3"), 60, [.. tags, ("title", "Part Two"), ("track", "2")]);
        Chaptered(Path.Combine(Folder, "Ann Author", "Short Tales", "Short Tales.m4b"));
        // Runs last, after every file exists, because creating the library queues its first scan
        // and LibraryAsync waits for that scan.
        LibraryId = await LibraryAsync(App, Admin, "Books", (int)LibraryKind.Audiobooks, Folder);
    }

    /// <summary>A 4-second m4b tagged "Short Tales" by Ann Author, with chapters "Alpha" (0-2 s) and "Beta" (2-4 s).</summary>
    private static void Chaptered(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The ffmpeg metadata file sits beside the output and is deleted once encoding is done.
        var meta = path + ".txt";
        File.WriteAllText(meta, ";FFMETADATA1\nalbum=Short Tales\nartist=Ann Author\ndate=2005\n" +
            "[CHAPTER]\nTIMEBASE=1/1000\nSTART=0\nEND=2000\ntitle=Alpha\n[CHAPTER]\nTIMEBASE=1/1000\nSTART=2000\nEND=4000\ntitle=Beta\n");
        // Input 0 is a 4 s sine tone and input 1 the metadata file. Only the metadata file's tags
        // and chapters are mapped onto the mp4 output.
        Ffmpeg("-f", "lavfi", "-i", "sine=d=4", "-i", meta, "-map", "0:a", "-map_metadata", "1", "-map_chapters", "1",
            "-c:a", "aac", "-f", "mp4", path);
        File.Delete(meta);
    }

    /// <summary>
    /// Opens a new DI scope per call, so each read gets its own database context, disposed when the
    /// delegate returns. The delegate must run its query inside rather than return a deferred
    /// IQueryable.
    /// </summary>
    public T Db<T>(Func<MarqueeDb, T> read)
    {
        using var scope = App.Services.CreateScope();
        return read(scope.ServiceProvider.GetRequiredService<MarqueeDb>());
    }

    public Task DisposeAsync() { App.Dispose(); return Task.CompletedTask; }
}

/// <summary>
/// Shares the app collection with the other app tests and reuses one scanned library across every
/// test here.
/// </summary>
[Collection("app")]
public sealed class AudiobookJobTests(AudiobookLibrary lib) : IClassFixture<AudiobookLibrary>
{
    private HttpClient Admin => lib.Admin;

    private Task<JsonElement> Get(string url) => GetJsonAsync(Admin, url);

    /// <summary>
    /// Throws unless exactly one audiobook has that title.
    /// </summary>
    private MediaItem Book(string title) =>
        lib.Db(db => db.Items.AsNoTracking().Single(i => i.Type == ItemType.Audiobook && i.Title == title));

    [Fact]
    public void Scan_groups_a_folder_into_one_book_with_its_parts_in_order()
    {
        var walk = Book("The Long Walk");
        Assert.Equal("Ann Author", walk.Artist);
        // The composer tag ends up in the Studio field.
        Assert.Equal("Ned Reader", walk.Studio);
        // Parts are the book's BookPart children, ordered by EpisodeNumber, and that order follows
        // the track tags.
        var parts = lib.Db(db => db.Items.AsNoTracking().Where(i => i.ParentId == walk.Id && i.Type == ItemType.BookPart)
            .OrderBy(i => i.EpisodeNumber).Select(i => i.Title).ToList());
        Assert.Equal(["Part One", "Part Two"], parts);
        Assert.Equal(2, lib.Db(db => db.Items.Count(i => i.LibraryId == lib.LibraryId && i.Type == ItemType.Audiobook)));
        var tales = Book("Short Tales");
        // The single m4b becomes one part whose file row holds the chapter titles as JSON. A null
        // ChaptersJson reads as empty, so the assert fails instead of throwing.
        Assert.Contains("Beta", lib.Db(db => db.Files.AsNoTracking()
            .Single(f => db.Items.Any(p => p.Id == f.ItemId && p.ParentId == tales.Id)).ChaptersJson) ?? "");
    }

    [Fact]
    public async Task Shelf_sorts_filters_and_pages_the_books()
    {
        var byTitle = await Get($"/api/listen/{lib.LibraryId}/books?sort=title");
        Assert.Equal(2, byTitle.GetProperty("total").GetInt32());
        // "The" is left out of the sort title.
        Assert.Equal(["The Long Walk", "Short Tales"], Titles(byTitle.GetProperty("items")));
        // Duration sums the parts: 2 s plus 60 s is about 62 s, with half a second allowed either
        // way.
        var walk = byTitle.GetProperty("items")[0];
        Assert.Equal("Ann Author", walk.GetProperty("author").GetString());
        Assert.InRange(walk.GetProperty("duration").GetDouble(), 61.5, 62.5);
        // Sorted by year, 2005 comes before 2001, so take=1 keeps only the newer book.
        var page = await Get($"/api/listen/{lib.LibraryId}/books?sort=year&take=1");
        Assert.Equal(["Short Tales"], Titles(page.GetProperty("items")));
        // Only the two-part book carries a genre tag.
        Assert.Equal(["The Long Walk"], Titles((await Get($"/api/listen/{lib.LibraryId}/books?genre=Fiction")).GetProperty("items")));
        Assert.Equal(0, (await Get($"/api/listen/{lib.LibraryId}/books?author=Nobody")).GetProperty("total").GetInt32());
        // An unknown library id gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await Admin.GetAsync($"/api/listen/{Guid.NewGuid()}/books")).StatusCode);
    }

    [Fact]
    public async Task Book_detail_has_parts_with_offsets_chapters_and_more_by_the_author()
    {
        var walk = await Get($"/api/listen/books/{Book("The Long Walk").Id}");
        var parts = walk.GetProperty("parts").EnumerateArray().ToList();
        Assert.Equal(["Part One", "Part Two"], parts.Select(p => p.GetProperty("title").GetString()));
        // Offsets are running start times: the first part starts at 0 and the second after the
        // first part's roughly 2 s.
        Assert.Equal(0, parts[0].GetProperty("offset").GetDouble());
        Assert.InRange(parts[1].GetProperty("offset").GetDouble(), 1.9, 2.2);
        // The mp3 part is marked for direct playback.
        Assert.True(parts[0].GetProperty("direct").GetBoolean());
        // With no embedded chapters, each part is listed as a chapter under its own title.
        Assert.Equal(["Part One", "Part Two"], Titles(walk.GetProperty("chapters")));
        // The other book by the same author is offered under more.
        Assert.Equal(["Short Tales"], Titles(walk.GetProperty("more")));

        var tales = await Get($"/api/listen/books/{Book("Short Tales").Id}");
        var chapters = tales.GetProperty("chapters").EnumerateArray().ToList();
        Assert.Equal(["Alpha", "Beta"], chapters.Select(c => c.GetProperty("title").GetString()));
        // Beta starts at 2000 ms in the metadata and is read back in seconds.
        Assert.InRange(chapters[1].GetProperty("start").GetDouble(), 1.9, 2.1);
        Assert.Equal(HttpStatusCode.NotFound, (await Admin.GetAsync($"/api/listen/books/{Guid.NewGuid()}")).StatusCode);
    }

    [Fact]
    public async Task A_part_streams_as_is_with_ranges()
    {
        var walk = Book("The Long Walk");
        var part = lib.Db(db => db.Items.AsNoTracking().Single(i => i.ParentId == walk.Id && i.Title == "Part Two"));
        // The size on disk, which the full response must match exactly.
        var size = new FileInfo(Path.Combine(lib.Folder, "Ann Author", "The Long Walk", "02.mp3")).Length;
        var whole = await Admin.GetAsync($"/api/listen/stream/{part.Id}");
        Assert.Equal(HttpStatusCode.OK, whole.StatusCode);
        Assert.Equal("audio/mpeg", whole.Content.Headers.ContentType?.MediaType);
        Assert.Equal(size, (await whole.Content.ReadAsByteArrayAsync()).Length);
        var req = new HttpRequestMessage(HttpMethod.Get, $"/api/listen/stream/{part.Id}");
        // Bytes 100 to 199 inclusive, so a 206 with exactly 100 bytes.
        req.Headers.Range = new RangeHeaderValue(100, 199);
        var slice = await Admin.SendAsync(req);
        Assert.Equal(HttpStatusCode.PartialContent, slice.StatusCode);
        Assert.Equal(100, (await slice.Content.ReadAsByteArrayAsync()).Length);
        // The book itself has no file to stream, so its id gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await Admin.GetAsync($"/api/listen/stream/{walk.Id}")).StatusCode);
    }

    [Fact]
    public async Task Progress_is_saved_shown_on_the_overview_and_finishing_resets_it()
    {
        var walk = Book("The Long Walk");
        // Both position and listened are 3 s, which falls inside the first part.
        var res = await Admin.PutAsJsonAsync($"/api/listen/{walk.Id}/progress", new { position = 3.0, listened = 3.0, device = "Phone" });
        Assert.Equal(HttpStatusCode.NoContent, res.StatusCode);
        var row = lib.Db(db => db.Progress.AsNoTracking().Single(p => p.ItemId == walk.Id));
        Assert.Equal(3.0, row.PositionSeconds);
        Assert.False(row.Watched);
        Assert.Equal("Phone", row.Device);
        // The same call also records a play row, whose ShowTitle holds the author.
        var play = lib.Db(db => db.Plays.AsNoTracking().Single(p => p.ItemId == walk.Id));
        Assert.Equal(3.0, play.WatchedSeconds);
        Assert.Equal("Ann Author", play.ShowTitle);

        var home = await Get($"/api/listen/{lib.LibraryId}/overview");
        Assert.Equal("Audiobooks", home.GetProperty("kind").GetString());
        Assert.Equal(2, home.GetProperty("total").GetInt32());
        Assert.Equal(["The Long Walk"], Titles(home.GetProperty("inProgress")));
        Assert.Equal(3.0, home.GetProperty("inProgress")[0].GetProperty("position").GetDouble());
        // The first artist entry counts both books by the one author.
        Assert.Equal(2, home.GetProperty("artists")[0].GetProperty("books").GetInt32());

        // Marking the book finished sets Watched, resets the position to 0, stores the full
        // duration of about 62 s and removes the book from in progress.
        Assert.Equal(HttpStatusCode.NoContent, (await Admin.PostAsJsonAsync($"/api/listen/{walk.Id}/finished", new { finished = true })).StatusCode);
        row = lib.Db(db => db.Progress.AsNoTracking().Single(p => p.ItemId == walk.Id));
        Assert.True(row.Watched);
        Assert.Equal(0, row.PositionSeconds);
        Assert.InRange(row.DurationSeconds, 61.5, 62.5);
        Assert.Equal(0, (await Get($"/api/listen/{lib.LibraryId}/overview")).GetProperty("inProgress").GetArrayLength());
        var part = lib.Db(db => db.Items.AsNoTracking().First(i => i.ParentId == walk.Id));
        // Progress is accepted for a book but not for one of its parts, which gets 404.
        Assert.Equal(HttpStatusCode.NotFound, (await Admin.PutAsJsonAsync($"/api/listen/{part.Id}/progress", new { position = 1.0 })).StatusCode);
    }
}
