using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Marquee.Server.Data;
using Marquee.Server.Media;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Marquee.Server.Tests.Jobs.Media;

/// <summary>Library administration on /api/admin, run against empty folders and the stand-ins.</summary>
[Collection("app")]
public sealed class LibraryAdminJobTests(AppFactory app) : IClassFixture<AppFactory>, IDisposable
{
    private readonly AppFactory app = app;
    /// <summary>
    /// Each test gets its own temporary root, so folders and libraries from one test never collide
    /// with another's.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("marquee-admin-").FullName;

    /// <summary>
    /// An IOException while deleting is ignored so a file still held open does not fail an
    /// otherwise passing test.
    /// </summary>
    public void Dispose() { try { Directory.Delete(_root, true); } catch (IOException) { } }

    private string Folder(string name) => Directory.CreateDirectory(Path.Combine(_root, name)).FullName;

    private async Task<Guid> CreateAsync(HttpClient admin, string name, LibraryKind kind = LibraryKind.Movies)
    {
        // The trailing "/" is added on purpose; the listing is expected to return the folder
        // without it.
        var res = await admin.PostAsJsonAsync("/api/admin/libraries", new { name, kind, folders = new[] { Folder(name) + "/" }, fetchMetadata = false, fetchSubtitles = false });
        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        return (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetGuid();
    }

    /// <summary>
    /// Single throws if the id is missing or listed twice, so every caller also checks the library
    /// is listed exactly once.
    /// </summary>
    private static async Task<JsonElement> LibraryAsync(HttpClient admin, Guid id) =>
        (await admin.GetFromJsonAsync<JsonElement>("/api/admin/libraries")).EnumerateArray().Single(l => l.GetProperty("id").GetGuid() == id);

    [Fact]
    public async Task LibrariesAreCreatedEditedOrderedAndDeleted()
    {
        var admin = await app.AdminAsync();
        var a = await CreateAsync(admin, "Alpha");
        var b = await CreateAsync(admin, "Beta", LibraryKind.Shows);
        var alpha = await LibraryAsync(admin, a);
        Assert.Equal(Path.Combine(_root, "Alpha"), alpha.GetProperty("folders")[0].GetString()); // trailing separator dropped
        // A relative folder is rejected with 400 at creation.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/admin/libraries", new { name = "x", kind = LibraryKind.Movies, folders = new[] { "relative" }, fetchMetadata = false, fetchSubtitles = false })).StatusCode);

        var put = await admin.PutAsJsonAsync($"/api/admin/libraries/{a}", new { name = "Alpha films", kind = LibraryKind.Movies, folders = new[] { Folder("Alpha") }, fetchMetadata = true, fetchSubtitles = false, minAge = 12 });
        Assert.Equal(HttpStatusCode.NoContent, put.StatusCode);
        alpha = await LibraryAsync(admin, a);
        Assert.Equal(("Alpha films", 12), (alpha.GetProperty("name").GetString(), alpha.GetProperty("minAge").GetInt32()));
        // Updating an unknown id answers 404 rather than creating a library.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PutAsJsonAsync($"/api/admin/libraries/{Guid.NewGuid()}", new { name = "x", kind = LibraryKind.Movies, folders = new[] { _root }, fetchMetadata = false, fetchSubtitles = false })).StatusCode);

        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsJsonAsync($"/api/admin/libraries/{a}/continue", new { show = false })).StatusCode);
        Assert.False((await LibraryAsync(admin, a)).GetProperty("showInContinue").GetBoolean());

        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsJsonAsync("/api/admin/libraries/order", new[] { b, a })).StatusCode);
        // Only the two libraries made here are compared, because the shared app may list libraries
        // created by other tests.
        var order = (await admin.GetFromJsonAsync<JsonElement>("/api/admin/libraries")).EnumerateArray().Select(l => l.GetProperty("id").GetGuid()).Where(i => i == a || i == b);
        Assert.Equal([b, a], order);

        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/admin/libraries/{b}")).StatusCode);
        Assert.DoesNotContain(b.ToString(), await admin.GetStringAsync("/api/admin/libraries"));
        // An anonymous client may get either 401 or 403; both count as refused.
        Assert.Contains((await app.Client().GetAsync("/api/admin/libraries")).StatusCode, new[] { HttpStatusCode.Unauthorized, HttpStatusCode.Forbidden });
    }

    [Fact]
    public async Task RecommendationRowsAreSavedAndReset()
    {
        var admin = await app.AdminAsync();
        var id = await CreateAsync(admin, "Rows");
        var rows = await admin.GetFromJsonAsync<JsonElement>($"/api/admin/libraries/{id}/recommendations");
        Assert.True(rows.GetArrayLength() > 1); // movie libraries get more than "Recently added"
        // GetRawText keeps the type exactly as the server wrote it, so it can be pasted unchanged
        // into the request body below.
        var last = rows[rows.GetArrayLength() - 1].GetProperty("type").GetRawText();
        // The saved row goes first with its flags; the other supported rows follow.
        var saved = await admin.PutAsync($"/api/admin/libraries/{id}/recommendations",
            new StringContent($"[{{\"type\":{last},\"library\":false,\"home\":true,\"sharedHome\":false}}]", System.Text.Encoding.UTF8, "application/json"));
        var stored = await admin.GetFromJsonAsync<JsonElement>($"/api/admin/libraries/{id}/recommendations");
        // Saving a single row still yields the full set of supported rows.
        Assert.Equal(rows.GetArrayLength(), stored.GetArrayLength());
        Assert.Equal((last, false, true), (stored[0].GetProperty("type").GetRawText(), stored[0].GetProperty("library").GetBoolean(), stored[0].GetProperty("home").GetBoolean()));
        var reset = await admin.DeleteAsync($"/api/admin/libraries/{id}/recommendations");
        // Reset returns the default rows, which must match the listing read before anything was
        // saved.
        Assert.Equal(rows.GetRawText(), (await reset.Content.ReadFromJsonAsync<JsonElement>()).GetRawText());
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/api/admin/libraries/{Guid.NewGuid()}/recommendations")).StatusCode);
    }

    [Fact]
    public async Task ScanOneAndScanAllRunTheScanner()
    {
        var admin = await app.AdminAsync();
        var id = await CreateAsync(admin, "Scanned", LibraryKind.OtherVideos);
        var scanner = app.Services.GetRequiredService<LibraryScanner>();
        // Creating the library starts a first scan; this waits up to 200 × 50 ms = 10 s for its
        // summary. If none arrives, the next line throws.
        for (var i = 0; i < 200 && scanner.GetStatus(id).Last == null; i++) await Task.Delay(50);
        var first = scanner.GetStatus(id).Last!.FinishedAtUtc;

        // The clip is written only after the first scan has finished, so the next scan finds
        // exactly one new file.
        await MediaFixture.FfmpegAsync($"-f lavfi -i testsrc2=d=1:s=64x36 -c:v libx264 -preset ultrafast \"{Path.Combine(_root, "Scanned", "clip.mkv")}\"");
        Assert.Equal(HttpStatusCode.Accepted, (await admin.PostAsync($"/api/admin/libraries/{id}/scan", null)).StatusCode);
        // A new scan is detected by its finish time changing, not by its phase.
        for (var i = 0; i < 200 && scanner.GetStatus(id).Last!.FinishedAtUtc == first; i++) await Task.Delay(50);
        Assert.Equal((1, 1), (scanner.GetStatus(id).Last!.Added, scanner.GetStatus(id).Last!.Files));
        var lib = await LibraryAsync(admin, id);
        Assert.Equal((1, 1), (lib.GetProperty("videos").GetInt32(), lib.GetProperty("files").GetInt32()));

        var second = scanner.GetStatus(id).Last!.FinishedAtUtc;
        Assert.Equal(HttpStatusCode.Accepted, (await admin.PostAsync("/api/admin/libraries/scan-all", null)).StatusCode);
        for (var i = 0; i < 200 && scanner.GetStatus(id).Last!.FinishedAtUtc == second; i++) await Task.Delay(50);
        Assert.NotEqual(second, scanner.GetStatus(id).Last!.FinishedAtUtc);
        // The rescan from scan-all adds nothing, because the clip is already known.
        Assert.Equal(0, scanner.GetStatus(id).Last!.Added);

        // Changing the kind of a library that already holds items is refused with kind_locked.
        var kind = await admin.PutAsJsonAsync($"/api/admin/libraries/{id}", new { name = "Scanned", kind = LibraryKind.Movies, folders = new[] { Path.Combine(_root, "Scanned") }, fetchMetadata = false, fetchSubtitles = false });
        Assert.Contains("kind_locked", await kind.Content.ReadAsStringAsync());

        // Deleting the library takes its items and files along.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/admin/libraries/{id}")).StatusCode);
        // A fresh scope gives a new database context, so the check reads what was actually stored.
        using var scope = app.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MarqueeDb>();
        Assert.False(await db.Items.AnyAsync(i => i.LibraryId == id) || await db.Files.AnyAsync(x => x.LibraryId == id));
    }

    [Fact]
    public async Task FolderTestAndBrowserListFolders()
    {
        var admin = await app.AdminAsync();
        // This creates both Browse and Browse/Sub, so Browse has exactly one child folder.
        Folder("Browse/Sub");
        var ok = await (await admin.PostAsJsonAsync("/api/admin/folders/test", new { path = _root })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(ok.GetProperty("ok").GetBoolean());
        var missing = await (await admin.PostAsJsonAsync("/api/admin/folders/test", new { path = Path.Combine(_root, "nope") })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("folder_not_found", missing.GetProperty("error").GetString());

        var roots = await admin.GetFromJsonAsync<JsonElement>("/api/admin/folders/browse");
        Assert.True(roots.GetProperty("folders").GetArrayLength() > 0);
        // The path is escaped because it contains separators and may contain spaces.
        var listing = await admin.GetFromJsonAsync<JsonElement>($"/api/admin/folders/browse?path={Uri.EscapeDataString(Path.Combine(_root, "Browse"))}");
        Assert.Equal("Sub", Assert.Single(listing.GetProperty("folders").EnumerateArray()).GetProperty("name").GetString());
        var relative = await admin.GetFromJsonAsync<JsonElement>("/api/admin/folders/browse?path=relative");
        Assert.Equal("folder_not_absolute", relative.GetProperty("error").GetString());
    }

    [Fact]
    public async Task NetworkSharesAreStoredEditedTestedAndDeleted()
    {
        var admin = await app.AdminAsync();
        // Forward slashes are accepted and the stored root becomes the server and share only, as
        // the listing below shows.
        var res = await admin.PostAsJsonAsync("/api/admin/shares", new { root = "//nas/media/films", username = "bob", password = "pw" });
        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        var id = (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetGuid();
        // This root names the same server and share as the one above, so it is refused as a
        // duplicate.
        Assert.Equal("share_exists", (await (await admin.PostAsJsonAsync("/api/admin/shares", new { root = @"\\nas\media" })).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
        // A local path is not a network share and is rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/admin/shares", new { root = "/local" })).StatusCode);

        var list = await admin.GetFromJsonAsync<JsonElement>("/api/admin/shares");
        var share = Assert.Single(list.EnumerateArray());
        Assert.Equal((@"\\nas\media", "bob", true), (share.GetProperty("root").GetString(), share.GetProperty("username").GetString(), share.GetProperty("hasPassword").GetBoolean()));
        // The password is never returned; the closing quote makes this match only a JSON string
        // value of pw.
        Assert.DoesNotContain("pw\"", list.GetRawText());

        // Empty strings clear the username and password; the share itself is kept.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsJsonAsync($"/api/admin/shares/{id}", new { root = "", username = "", password = "" })).StatusCode);
        share = (await admin.GetFromJsonAsync<JsonElement>("/api/admin/shares"))[0];
        Assert.Equal(JsonValueKind.Null, share.GetProperty("username").ValueKind);
        Assert.False(share.GetProperty("hasPassword").GetBoolean());

        // No SMB share exists here: the test reports the folder as unreachable.
        var test = await (await admin.PostAsync($"/api/admin/shares/{id}/test", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.False(test.GetProperty("ok").GetBoolean());
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/admin/shares/{id}")).StatusCode);
        Assert.Equal(0, (await admin.GetFromJsonAsync<JsonElement>("/api/admin/shares")).GetArrayLength());
    }

    [Fact]
    public async Task MetadataSettingsAreSavedAndKeysTestedAgainstTheStandIns()
    {
        var admin = await app.AdminAsync();
        // Before any key is saved, the key test reports missing_key.
        var missing = await (await admin.PostAsync("/api/admin/settings/metadata/test", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("missing_key", missing.GetProperty("tmdb").GetString());

        // Each value is chosen to be normalised. The unknown language falls back to "en", the
        // country is trimmed and upper-cased, and 500 hours is capped at 168. The username is
        // trimmed, and "English" is dropped from the subtitle languages.
        var put = await admin.PutAsJsonAsync("/api/admin/settings/metadata", new
        {
            settings = new { language = "xx", country = " nl ", subtitleLanguages = new[] { "en", "English", "nl" }, scanIntervalHours = 500, openSubtitlesUsername = " tester " },
            tmdbKey = " test-key ", omdbKey = "test-key", openSubtitlesKey = "test-key", openSubtitlesPassword = "test-pass", fanartKey = "test-key"
        });
        Assert.Equal(HttpStatusCode.NoContent, put.StatusCode);
        var got = await admin.GetFromJsonAsync<JsonElement>("/api/admin/settings/metadata");
        var s = got.GetProperty("settings");
        Assert.Equal(("en", "NL", 168, "tester"), (s.GetProperty("language").GetString(), s.GetProperty("country").GetString(), s.GetProperty("scanIntervalHours").GetInt32(), s.GetProperty("openSubtitlesUsername").GetString()));
        Assert.Equal(["en", "nl"], s.GetProperty("subtitleLanguages").EnumerateArray().Select(x => x.GetString()));
        Assert.True(got.GetProperty("tmdbKeyConfigured").GetBoolean() && got.GetProperty("openSubtitlesPasswordConfigured").GetBoolean());
        // Saved keys are reported only as configured flags, never echoed back.
        Assert.DoesNotContain("test-key", got.GetRawText());

        var ok = await (await admin.PostAsync("/api/admin/settings/metadata/test", null)).Content.ReadFromJsonAsync<JsonElement>();
        // A null entry means that key passed its test; the raw body is shown if any did not.
        Assert.True(new[] { "tmdb", "omdb", "fanart", "openSubtitles" }.All(k => ok.GetProperty(k).ValueKind == JsonValueKind.Null), ok.GetRawText());

        // A partial update replaces the three keys given with values the key test rejects.
        await admin.PutAsJsonAsync("/api/admin/settings/metadata", new { settings = new { language = "en" }, tmdbKey = "wrong", omdbKey = "wrong", fanartKey = "wrong" });
        var bad = await (await admin.PostAsync("/api/admin/settings/metadata/test", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(("invalid_key", "invalid_key", "invalid_key"), (bad.GetProperty("tmdb").GetString(), bad.GetProperty("omdb").GetString(), bad.GetProperty("fanart").GetString()));
        // With a rejected TMDB key, search answers 400 and names tmdb_key in the body.
        var search = await admin.GetAsync("/api/admin/metadata/search?type=Movie&q=Matrix");
        Assert.Equal(HttpStatusCode.BadRequest, search.StatusCode);
        Assert.Contains("tmdb_key", await search.Content.ReadAsStringAsync());
        var status = await admin.GetFromJsonAsync<JsonElement>("/api/admin/metadata/status");
        Assert.Equal(0, status.GetProperty("total").GetInt32());
    }

    [Fact]
    public async Task TranscodingSettingsAreSavedAndEncodersDetected()
    {
        var admin = await app.AdminAsync();
        var settings = await admin.GetFromJsonAsync<JsonElement>("/api/admin/settings/transcoding");
        // The full current settings are round-tripped so the PUT sends every field and only the
        // two edited ones change.
        var body = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(settings.GetRawText())!;
        var edited = body.ToDictionary(k => k.Key, k => (object)k.Value);
        edited["maxTranscodes"] = 99;
        edited["ffmpegFolder"] = "  ";
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsJsonAsync("/api/admin/settings/transcoding", edited)).StatusCode);
        // 99 is capped at 20.
        Assert.Equal(20, (await admin.GetFromJsonAsync<JsonElement>("/api/admin/settings/transcoding")).GetProperty("maxTranscodes").GetInt32());

        var detect = await admin.PostAsync("/api/admin/transcoding/detect", null);
        Assert.Equal(HttpStatusCode.OK, detect.StatusCode);
        var d = await detect.Content.ReadFromJsonAsync<JsonElement>();
        Assert.NotNull(d.GetProperty("version").GetString());
        // The last encoder listed is taken as the software one, which must always work.
        var software = d.GetProperty("encoders").EnumerateArray().Last();
        Assert.True(software.GetProperty("working").GetBoolean());

        var levelling = await admin.GetFromJsonAsync<JsonElement>("/api/admin/transcoding/levelling");
        Assert.Equal(0, levelling.GetProperty("total").GetInt32());
    }

    [Fact]
    public async Task NowPlayingIsEmptyWhenNothingPlays()
    {
        var admin = await app.AdminAsync();
        var now = await admin.GetFromJsonAsync<JsonElement>("/api/admin/now-playing");
        Assert.Equal(0, now.GetProperty("playback").GetArrayLength());
        Assert.Equal(0, now.GetProperty("streams").GetArrayLength());
        Assert.Equal(0, now.GetProperty("transcodesInUse").GetInt32());
    }
}
