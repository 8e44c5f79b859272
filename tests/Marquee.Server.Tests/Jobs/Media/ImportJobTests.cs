using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Marquee.Server.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Marquee.Server.Tests.Jobs.Media;

/// <summary>Watch-history imports from the Plex stand-in and the Jellyfin/Emby stand-ins into a profile.</summary>
[Collection("app")]
public sealed class ImportJobTests(AppFactory app) : IClassFixture<AppFactory>
{
    /// <summary>
    /// Kept as an explicit field rather than captured from the primary constructor.
    /// </summary>
    private readonly AppFactory app = app;

    /// <summary>The titles both stand-ins know: two movies and the first two Breaking Bad episodes.</summary>
    private async Task<(Guid Profile, Guid Matrix, Guid Inception, Guid E1, Guid E2)> ArrangeAsync()
    {
        using var scope = app.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MarqueeDb>();
        var profile = await db.Profiles.Where(p => db.Users.Any(u => u.Id == p.UserId && u.Username == "admin")).Select(p => p.Id).FirstAsync();
        // Both tests share the fixture, so a second call reuses the items from the first.
        if (await db.Items.FirstOrDefaultAsync(i => i.Title == "The Matrix") is { } done)
        {
            // The indexes assume Inception and The Matrix sort before the episodes by Type, with
            // Inception first by title. Reordering ItemType breaks this.
            var ids = await db.Items.Where(i => i.Title != "Breaking Bad" && i.Type != ItemType.Season).OrderBy(i => i.Type).ThenBy(i => i.EpisodeNumber).ThenBy(i => i.Title).Select(i => i.Id).ToListAsync();
            // Clears progress for every profile, so an earlier import can't satisfy the asserts
            // and the dry-run check finds nothing.
            await db.Progress.ExecuteDeleteAsync();
            return (profile, ids[1], ids[0], ids[2], ids[3]);
        }
        var movies = new Library { Name = "Films", Kind = LibraryKind.Movies, Folders = ["/nowhere/films"] };
        var shows = new Library { Name = "Series", Kind = LibraryKind.Shows, Folders = ["/nowhere/series"] };
        MediaItem Item(Library l, ItemType t, string title, Action<MediaItem>? set = null)
        {
            // Items are inserted already Matched, with external ids, instead of coming from a
            // scan.
            var i = new MediaItem { LibraryId = l.Id, Type = t, Title = title, SortTitle = title, MetadataState = MetadataState.Matched };
            set?.Invoke(i);
            db.Items.Add(i);
            return i;
        }
        db.Libraries.AddRange(movies, shows);
        var matrix = Item(movies, ItemType.Movie, "The Matrix", i => { i.TmdbId = 603; i.ImdbId = "tt0133093"; i.Year = 1999; i.RuntimeMinutes = 136; });
        var inception = Item(movies, ItemType.Movie, "Inception", i => { i.TmdbId = 27205; i.ImdbId = "tt1375666"; i.Year = 2010; i.RuntimeMinutes = 148; });
        var show = Item(shows, ItemType.Show, "Breaking Bad", i => { i.TmdbId = 1396; i.ImdbId = "tt0903747"; i.TvdbId = 81189; i.Year = 2008; });
        var season = Item(shows, ItemType.Season, "Season 1", i => { i.ParentId = show.Id; i.ShowId = show.Id; i.SeasonNumber = 1; });
        var e1 = Item(shows, ItemType.Episode, "Pilot", i => { i.ParentId = season.Id; i.ShowId = show.Id; i.SeasonNumber = 1; i.EpisodeNumber = 1; i.RuntimeMinutes = 58; });
        var e2 = Item(shows, ItemType.Episode, "Cat's in the Bag...", i => { i.ParentId = season.Id; i.ShowId = show.Id; i.SeasonNumber = 1; i.EpisodeNumber = 2; i.RuntimeMinutes = 48; });
        await db.SaveChangesAsync();
        return (profile, matrix.Id, inception.Id, e1.Id, e2.Id);
    }

    private async Task<Dictionary<Guid, PlaybackProgress>> ProgressAsync(Guid profile)
    {
        using var scope = app.Services.CreateScope();
        // ToDictionaryAsync throws on a repeated ItemId, so this also asserts one progress row per
        // item for the profile.
        return await scope.ServiceProvider.GetRequiredService<MarqueeDb>().Progress.AsNoTracking().Where(p => p.ProfileId == profile).ToDictionaryAsync(p => p.ItemId);
    }

    [Fact]
    public async Task PlexHistoryIsImportedIntoAProfile()
    {
        var admin = await app.AdminAsync();
        var (profile, matrix, _, e1, e2) = await ArrangeAsync();
        // A non-HTTP server address is rejected.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/api/admin/plex", new { serverUrl = "ftp://x", token = "" })).StatusCode);

        // The server address first, then sign-in by PIN on the plex.tv stand-in (approved at once).
        var put = await admin.PutAsJsonAsync("/api/admin/plex", new { serverUrl = "http://127.0.0.1:9110/web", token = (string?)null });
        Assert.Equal(HttpStatusCode.NoContent, put.StatusCode);
        var state = await admin.GetFromJsonAsync<JsonElement>("/api/admin/plex");
        // The saved server keeps only the scheme, host and port, and stays disconnected until the
        // PIN sign-in.
        Assert.Equal(("http://127.0.0.1:9110", false), (state.GetProperty("server").GetString(), state.GetProperty("connected").GetBoolean()));
        var pin = await (await admin.PostAsync("/api/admin/plex/pin", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Contains("plex.tv", pin.GetProperty("authUrl").GetString());
        var check = await admin.GetFromJsonAsync<JsonElement>($"/api/admin/plex/pin/{pin.GetProperty("id").GetInt64()}");
        Assert.True(check.GetProperty("authorized").GetBoolean());
        Assert.True((await admin.GetFromJsonAsync<JsonElement>("/api/admin/plex")).GetProperty("connected").GetBoolean());

        var accounts = await admin.GetFromJsonAsync<JsonElement>("/api/admin/plex/accounts");
        var owner = accounts.GetProperty("accounts").EnumerateArray().First(a => a.GetProperty("name").GetString() is "Stub Owner" or "owner").GetProperty("id").GetString();
        Assert.Contains(accounts.GetProperty("profiles").EnumerateArray(), p => p.GetProperty("id").GetGuid() == profile);

        // A dry run reports the counts without writing: progress is still empty afterwards.
        var dry = await admin.PostAsJsonAsync("/api/admin/plex/import", new { mappings = new[] { new { accountId = owner, profileId = profile } }, dryRun = true });
        var preview = Assert.Single((await dry.Content.ReadFromJsonAsync<JsonElement>()).EnumerateArray());
        Assert.Equal((2, 1), (preview.GetProperty("watched").GetInt32(), preview.GetProperty("inProgress").GetInt32()));
        Assert.Empty(await ProgressAsync(profile));

        var run = await admin.PostAsJsonAsync("/api/admin/plex/import", new { mappings = new[] { new { accountId = owner, profileId = profile } }, dryRun = false });
        Assert.Equal(HttpStatusCode.OK, run.StatusCode);
        var progress = await ProgressAsync(profile);
        Assert.True(progress[matrix].Watched && progress[e1].Watched);
        // The second episode is imported as in progress at 600 seconds, not as watched.
        Assert.Equal((false, 600), (progress[e2].Watched, (int)progress[e2].PositionSeconds));

        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync("/api/admin/plex")).StatusCode);
        // After disconnecting, the account list can no longer be fetched.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.GetAsync("/api/admin/plex/accounts")).StatusCode);
    }

    [Theory]
    [InlineData("jellyfin", 9111)]
    [InlineData("emby", 9112)]
    public async Task MediaServerHistoryIsImportedIntoAProfile(string kind, int port)
    {
        var admin = await app.AdminAsync();
        var (profile, matrix, inception, e1, e2) = await ArrangeAsync();
        // An unknown import kind is not routed.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/api/admin/import/kodi")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.GetAsync($"/api/admin/import/{kind}/users")).StatusCode); // no key yet
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsJsonAsync($"/api/admin/import/{kind}", new { serverUrl = $"http://127.0.0.1:{port}/", apiKey = "test-key" })).StatusCode);
        var conn = await admin.GetFromJsonAsync<JsonElement>($"/api/admin/import/{kind}");
        Assert.True(conn.GetProperty("hasKey").GetBoolean());

        var users = await admin.GetFromJsonAsync<JsonElement>($"/api/admin/import/{kind}/users");
        Assert.Contains(users.GetProperty("users").EnumerateArray(), u => u.GetProperty("id").GetString() == "u-viewer");

        var res = await admin.PostAsJsonAsync($"/api/admin/import/{kind}/import", new { mappings = new[] { new { accountId = "u-admin", profileId = profile } }, dryRun = false });
        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        var r = Assert.Single((await res.Content.ReadFromJsonAsync<JsonElement>()).EnumerateArray());
        // This account's history has no entry for Inception, so it stays without progress.
        Assert.Equal((2, 1, 0), (r.GetProperty("watched").GetInt32(), r.GetProperty("inProgress").GetInt32(), r.GetProperty("notFound").GetInt32()));
        var progress = await ProgressAsync(profile);
        Assert.True(progress[matrix].Watched && progress[e1].Watched);
        Assert.Equal(600, (int)progress[e2].PositionSeconds);
        Assert.False(progress.ContainsKey(inception));

        // A new account made for the viewer, with its in-progress movie.
        var viewer = await admin.PostAsJsonAsync($"/api/admin/import/{kind}/import", new { mappings = new[] { new { accountId = "u-viewer", profileId = (Guid?)null, createAccount = true, email = $"viewer-{kind}@example.test" } }, dryRun = false });
        var v = Assert.Single((await viewer.Content.ReadFromJsonAsync<JsonElement>()).EnumerateArray());
        Assert.Equal(1, v.GetProperty("inProgress").GetInt32());
        var vp = await ProgressAsync(v.GetProperty("profileId").GetGuid());
        Assert.Equal(1200, (int)vp[inception].PositionSeconds);
    }
}
