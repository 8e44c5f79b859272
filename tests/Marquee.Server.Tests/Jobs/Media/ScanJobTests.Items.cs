/*
 * Tests the jobs that work on the scan's results. An unmatched movie is matched by a metadata id
 * and refreshed, a person page keeps library credits apart from the filmography, and subtitles are
 * searched, downloaded and removed. Two background services are driven directly: the segment
 * detector and the folder watcher. Their private members RunOnceAsync, _watchers and _dirty are
 * reached by reflection so the tests need not wait on the services' timers, so renaming those
 * members breaks these tests at run time, not at compile time.
 */
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using Marquee.Server.Data;
using Marquee.Server.Media;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Marquee.Server.Tests.Jobs.Media;

/// <summary>Jobs that work on what the scan found: matching, people, subtitles, segments, the watcher.</summary>
public sealed partial class ScanJobTests
{
    [Fact]
    public async Task UnmatchedTitleIsSearchedMatchedAndRefreshed()
    {
        var unmatched = await f.Admin.GetFromJsonAsync<JsonElement>($"/api/admin/libraries/{f.Movies}/unmatched");
        // Single both finds the title and asserts that it is listed once among the library's
        // unmatched items.
        var id = unmatched.EnumerateArray().Single(u => u.GetProperty("title").GetString() == "Nothing Like It").GetProperty("id").GetGuid();

        var search = await f.Admin.GetFromJsonAsync<JsonElement>("/api/admin/metadata/search?type=Movie&q=Inception&year=2010");
        // The check is on the raw response text, so it passes wherever 27205 appears in the search
        // results.
        Assert.Contains("27205", search.GetRawText());

        var match = await f.Admin.PostAsJsonAsync($"/api/admin/items/{id}/match", new { tmdbId = 27205 });
        Assert.Equal(HttpStatusCode.NoContent, match.StatusCode);
        var item = await f.DbAsync(db => db.Items.AsNoTracking().FirstAsync(i => i.Id == id));
        // After the match, the title comes from the matched metadata, "Inception", and no longer
        // from the file's own name.
        Assert.Equal((MetadataState.Matched, 27205, "Inception"), (item.MetadataState, item.TmdbId, item.Title));
        // A matched item drops out of the unmatched list.
        Assert.DoesNotContain(id.ToString(), (await f.Admin.GetStringAsync($"/api/admin/libraries/{f.Movies}/unmatched")));

        Assert.Equal(HttpStatusCode.NoContent, (await f.Admin.PostAsync($"/api/admin/items/{id}/refresh", null)).StatusCode);
        // Refresh answers 404 for an id that is not in the database.
        Assert.Equal(HttpStatusCode.NotFound, (await f.Admin.PostAsync($"/api/admin/items/{Guid.NewGuid()}/refresh", null)).StatusCode);

        var status = await f.Admin.GetFromJsonAsync<JsonElement>("/api/admin/metadata/status");
        Assert.True(status.GetProperty("keyConfigured").GetBoolean());
        // The matched count is a lower bound, so it holds whatever other tests in the shared
        // fixture have matched.
        Assert.True(status.GetProperty("matched").GetInt32() >= 4);
        Assert.NotEqual(JsonValueKind.Null, status.GetProperty("apiOkAtUtc").ValueKind);
    }

    [Fact]
    public async Task PersonPageListsLibraryTitlesApartFromFilmography()
    {
        var keanu = await f.Admin.GetFromJsonAsync<JsonElement>("/api/people/6384");
        Assert.Equal("Keanu Reeves", keanu.GetProperty("name").GetString());
        var onServer = keanu.GetProperty("credits").EnumerateArray().Select(c => c.GetProperty("character").GetString()).ToList();
        Assert.Contains("Neo", onServer);
        // 603 is the id the scan test asserts for The Matrix; a title that is on the server shows
        // under "credits" with its character and is left out of "filmography".
        Assert.DoesNotContain(keanu.GetProperty("filmography").EnumerateArray(), c => c.GetProperty("tmdbId").GetInt32() == 603);

        var byName = await f.Admin.GetAsync("/api/people?name=Keanu%20Reeves");
        Assert.Equal(HttpStatusCode.OK, byName.StatusCode);
        // An unknown person id answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await f.Admin.GetAsync("/api/people/424242")).StatusCode);
    }

    [Fact]
    public async Task SubtitlesAreSearchedDownloadedAndRemoved()
    {
        var matrix = await f.ItemAsync(f.Movies, "The Matrix");
        var file = await f.DbAsync(db => db.Files.AsNoTracking().FirstAsync(x => x.ItemId == matrix.Id));
        var hits = await f.Admin.GetFromJsonAsync<JsonElement>($"/api/files/{file.Id}/subtitles/search?language=nl");
        // A search for Dutch ("nl") must include the result whose fileId is 7002, the id the
        // download below asks for.
        Assert.Contains(hits.EnumerateArray(), h => h.GetProperty("fileId").GetInt32() == 7002);
        // A language code that is not well formed, here "!!", is refused before any search.
        Assert.Equal(HttpStatusCode.BadRequest, (await f.Admin.GetAsync($"/api/files/{file.Id}/subtitles/search?language=!!")).StatusCode);

        var res = await f.Admin.PostAsJsonAsync($"/api/files/{file.Id}/subtitles/download", new { fileId = 7002, language = "nl", hearingImpaired = true, release = "The.Matrix.1999.DVDRip" });
        // The response body is the failure message, so a rejected download shows the server's
        // reason.
        Assert.True(res.IsSuccessStatusCode, await res.Content.ReadAsStringAsync());
        var key = (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("key").GetString()!;
        // The download is recorded in the file row's SubtitlesJson, read back with the same
        // LibraryScanner.Deserialize the scanner uses.
        var stored = LibraryScanner.Deserialize((await f.DbAsync(db => db.Files.AsNoTracking().FirstAsync(x => x.Id == file.Id))).SubtitlesJson);
        var added = Assert.Single(stored, x => x.Key == key);
        // Source is "opensubtitles" and the hearing-impaired flag from the request is kept on the
        // stored entry.
        Assert.Equal(("nl", "opensubtitles", true), (added.Language, added.Source, added.HearingImpaired));
        // The subtitle is written to disk at ExternalPath, and its text must contain the
        // downloaded Dutch line.
        Assert.Contains("De Matrix heeft je", File.ReadAllText(added.ExternalPath!));

        Assert.Equal(HttpStatusCode.NoContent, (await f.Admin.DeleteAsync($"/api/files/{file.Id}/subtitles/{key}")).StatusCode);
        stored = LibraryScanner.Deserialize((await f.DbAsync(db => db.Files.AsNoTracking().FirstAsync(x => x.Id == file.Id))).SubtitlesJson);
        Assert.DoesNotContain(stored, x => x.Key == key);
        // Delete removes both the stored entry and the file on disk.
        Assert.False(File.Exists(added.ExternalPath));
    }

    [Fact]
    public async Task SegmentDetectorFindsTheSharedIntroAndCredits()
    {
        var behaviour = await f.Admin.GetFromJsonAsync<JsonElement>("/api/admin/playback/behaviour");
        Assert.True(behaviour.GetProperty("detectSegments").GetBoolean());
        // The whole settings object is round-tripped through a dictionary, so every field except
        // the one edited is sent back unchanged.
        var edited = JsonSerializer.Deserialize<Dictionary<string, object>>(behaviour.GetRawText())!;
        edited["stillWatchingAfterEpisodes"] = 21;
        // 21 episodes is over the allowed limit and is refused; 5 is accepted and read back.
        Assert.Equal(HttpStatusCode.BadRequest, (await f.Admin.PutAsJsonAsync("/api/admin/playback/behaviour", edited)).StatusCode);
        edited["stillWatchingAfterEpisodes"] = 5;
        Assert.Equal(HttpStatusCode.NoContent, (await f.Admin.PutAsJsonAsync("/api/admin/playback/behaviour", edited)).StatusCode);
        Assert.Equal(5, (await f.Admin.GetFromJsonAsync<JsonElement>("/api/admin/playback/behaviour")).GetProperty("stillWatchingAfterEpisodes").GetInt32());
        // Reanalyse answers 202 Accepted; the detection itself is run by the passes below.
        Assert.Equal(HttpStatusCode.Accepted, (await f.Admin.PostAsync("/api/admin/segments/reanalyse", null)).StatusCode);

        // The hosted service waits 30 s before its first pass; run its passes directly.
        var detector = f.App.Services.GetRequiredService<SegmentDetector>();
        // Each pass returns a Task<TimeSpan>; the returned delay is ignored because the test loops
        // instead of sleeping.
        var pass = typeof(SegmentDetector).GetMethod("RunOnceAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
        for (var i = 0; i < 3; i++)
            await (Task<TimeSpan>)pass.Invoke(detector, [CancellationToken.None])!;

        var show = await f.ItemAsync(f.Shows, "Breaking Bad");
        var segments = await f.DbAsync(db => db.Segments.AsNoTracking()
            .Where(s => db.Files.Any(x => x.Id == s.FileId && db.Items.Any(i => i.Id == x.ItemId && i.ShowId == show.Id))).ToListAsync());
        // One intro per episode, two in all, matching the two episodes the show test finds.
        Assert.Equal(2, segments.Count(s => s.Kind == SegmentKind.Intro));
        // The intro must start near 0 s and end between 15 s and 22 s; the failure message prints
        // the span found.
        Assert.All(segments.Where(s => s.Kind == SegmentKind.Intro), s => Assert.True(s.StartSeconds < 2 && s.EndSeconds is > 15 and < 22, $"{s.StartSeconds}-{s.EndSeconds}"));
        Assert.Equal(2, segments.Count(s => s.Kind == SegmentKind.Credits));
        // Credits must start between 108 s and 113 s and run past 129 s.
        Assert.All(segments.Where(s => s.Kind == SegmentKind.Credits), s => Assert.True(s.StartSeconds is > 108 and < 113 && s.EndSeconds > 129, $"{s.StartSeconds}-{s.EndSeconds}"));
    }

    [Fact]
    public async Task LibraryWatcherPicksUpANewFile()
    {
        // The watcher sets up its folders within 5 s of a library being added.
        var watcher = f.App.Services.GetRequiredService<LibraryWatcher>();
        // Waits up to 200 × 50 ms, 10 s, for the watcher to hold an entry for the movies folder.
        var watched = (System.Collections.IDictionary)typeof(LibraryWatcher).GetField("_watchers", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(watcher)!;
        for (var i = 0; i < 200 && !watched.Contains(f.MoviesFolder); i++) await Task.Delay(50);
        // Taken before the copy so the idle wait below only accepts a scan that ran after the new
        // file appeared.
        var before = DateTime.UtcNow;
        var folder = Path.Combine(f.MoviesFolder, "The Matrix Revolutions (2003)");
        Directory.CreateDirectory(folder);
        // Copies the first .mkv from The Matrix folder under a new name, so the scan finds one new
        // title.
        File.Copy(Directory.GetFiles(Path.Combine(f.MoviesFolder, "The Matrix (1999)"), "*.mkv")[0], Path.Combine(folder, "The Matrix Revolutions (2003).mkv"));

        // The change is noted at once; the scan follows after 30 quiet seconds, shortened here.
        var dirty = (System.Collections.Concurrent.ConcurrentDictionary<Guid, DateTime>)typeof(LibraryWatcher)
            .GetField("_dirty", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(watcher)!;
        // Polls up to 100 × 50 ms, 5 s, for the movies library id to be marked dirty.
        for (var i = 0; i < 100 && !dirty.ContainsKey(f.Movies); i++) await Task.Delay(50);
        Assert.True(dirty.ContainsKey(f.Movies));
        await Task.Delay(1000);
        // Backdating the last change to DateTime.MinValue makes the quiet period look long over,
        // so the scan is due at once.
        dirty[f.Movies] = DateTime.MinValue;

        var status = await f.WaitIdleAsync(f.Movies, before);
        // Only the copied file is new, so the last scan adds exactly one item.
        Assert.Equal(1, status.Last!.Added);
        Assert.NotNull(await f.ItemAsync(f.Movies, "The Matrix Revolutions"));
    }
}
