/*
 * Unit tests the helpers behind the Jellyfin endpoints: type-name mapping, paging, token and
 * client parsing, discovery replies, next-episode choice, and subtitle and playlist rewriting. One
 * database test also runs JellyfinItems.Query, SetFavorite and SetPlayed against a TestDb. It
 * executes the returned IResults into a DefaultHttpContext built by Context, and reads back the
 * status or JSON body through StatusAsync and BodyAsync.
 */
using System.Security.Claims;
using System.Text.Json;
using Marquee.Server.Data;
using Marquee.Server.Jellyfin;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Marquee.Server.Tests.Jellyfin;

public sealed class JellyfinRulesTests
{
    [Fact]
    public void Type_names_map_both_ways_and_unknown_names_select_nothing()
    {
        Assert.Equal("Series", JellyfinDtos.TypeName(ItemType.Show));
        Assert.Equal("Audio", JellyfinDtos.TypeName(ItemType.Track));
        // Extras have no dedicated name and map to the generic "Video".
        Assert.Equal("Video", JellyfinDtos.TypeName(ItemType.Extra));
        // Lookup trims the name and ignores case. A name with no matching type gives null.
        Assert.Equal([ItemType.Show], JellyfinDtos.TypesFor(" SERIES "));
        Assert.Null(JellyfinDtos.TypesFor("BoxSet"));

        // A missing or blank list gives null, meaning no type filter.
        Assert.Null(JellyfinItems.Types(null));
        Assert.Null(JellyfinItems.Types(" , "));
        // Unknown names are dropped and "Movie" and "movie" collapse into one entry, keeping
        // first-seen order.
        Assert.Equal([ItemType.Movie, ItemType.Episode], JellyfinItems.Types("Movie,BoxSet, Episode,movie"));
        // Only names this server has nothing for: an empty filter, so no items rather than all.
        Assert.Empty(JellyfinItems.Types("BoxSet,Playlist")!);
    }

    [Fact]
    public void Paging_skips_start_and_takes_limit_only_above_zero()
    {
        var items = Enumerable.Range(0, 10).AsQueryable();
        // Start 3 with limit 2 takes 3 and 4.
        Assert.Equal([3, 4], JellyfinItems.Page(items, 3, 2));
        // A negative start counts as 0.
        Assert.Equal([0, 1, 2], JellyfinItems.Page(items, -5, 3));
        // A limit of 0 means no limit, so everything from index 8 is returned.
        Assert.Equal(Enumerable.Range(8, 2), JellyfinItems.Page(items, 8, 0));
        Assert.Equal(10, JellyfinItems.Page(items, null, null).Count());
    }

    [Fact]
    public void Token_is_read_from_the_pair_headers_query_then_bearer_and_client_fields_from_the_auth_header()
    {
        var http = new DefaultHttpContext();
        // The Token pair inside the authorization header wins over the X-Emby-Token header, and
        // "My%20Phone" is percent-decoded to "My Phone".
        http.Request.Headers.Authorization =
            "MediaBrowser Client=\"Jellyfin Web\", Device=\"My%20Phone\", DeviceId=\"abc\", Version=\"10.10.3\", Token=\"t-pair\"";
        http.Request.Headers["X-Emby-Token"] = "t-header";
        var info = JellyfinAuthHandler.Read(http.Request);
        Assert.Equal(("Jellyfin Web", "My Phone", "abc", "10.10.3", "t-pair"),
            (info.Client, info.Device, info.DeviceId, info.Version, info.Token));

        http = new DefaultHttpContext();
        http.Request.Headers.Authorization = "Bearer t-bearer";
        // With no Token pair, the trimmed api_key query value wins over the Bearer token. A Bearer
        // header carries no client fields, so Client is null.
        http.Request.QueryString = new QueryString("?api_key=%20t-query%20");
        info = JellyfinAuthHandler.Read(http.Request);
        Assert.Equal("t-query", info.Token);
        Assert.Null(info.Client);

        http = new DefaultHttpContext();
        http.Request.Headers.Authorization = "Bearer t-bearer";
        // An X-Emby-Authorization header wins over Authorization for the client fields.
        http.Request.Headers["X-Emby-Authorization"] = "Emby Client=Kodi, Token=\"\"";
        // The empty Token in the pair is skipped, so the token falls back to the Bearer value.
        info = JellyfinAuthHandler.Read(http.Request);
        Assert.Equal(("Kodi", "t-bearer"), (info.Client, info.Token));

        // A request with no headers or query yields a null token.
        Assert.Null(JellyfinAuthHandler.Read(new DefaultHttpContext().Request).Token);
    }

    [Fact]
    public void Discovery_answers_only_the_question_with_a_reachable_address()
    {
        // Surrounding whitespace, the trailing newline and letter case are ignored, but a
        // different server name is not answered.
        Assert.True(JellyfinDiscovery.IsQuestion("  Who is JellyfinServer?\n"u8.ToArray()));
        Assert.False(JellyfinDiscovery.IsQuestion("who is EmbyServer?"u8.ToArray()));
        var id = Guid.NewGuid();
        // An IPv6 address is bracketed in the URL, and the id is written in "N" form without
        // hyphens.
        var answer = JsonDocument.Parse(JellyfinDiscovery.Answer(System.Net.IPAddress.Parse("fe80::1"), 8096, id, "Home")).RootElement;
        Assert.Equal("http://[fe80::1]:8096/jellyfin", answer.GetProperty("Address").GetString());
        Assert.Equal((id.ToString("N"), "Home"), (answer.GetProperty("Id").GetString(), answer.GetProperty("Name").GetString()));
    }

    [Fact]
    public void Next_up_is_the_first_unseen_regular_episode_after_the_last_watched()
    {
        // Builds an episode with only its season and episode numbers set. Season 0 is the
        // non-regular season.
        MediaItem Ep(int s, int e) => new() { Type = ItemType.Episode, SeasonNumber = s, EpisodeNumber = e };
        var eps = new[] { Ep(1, 1), Ep(1, 2), Ep(1, 3), Ep(2, 1), Ep(0, 1) };
        var seen = new HashSet<Guid> { eps[0].Id, eps[1].Id, eps[2].Id };
        // After S1E2 the next regular episode is S1E3, which is seen, so S2E1 is chosen.
        Assert.Same(eps[3], JellyfinItems.NextEpisode(eps, 1, 2, seen));
        // After S1E1, with nothing seen, the next regular episode is S1E2.
        Assert.Same(eps[1], JellyfinItems.NextEpisode(eps, 1, 1, new HashSet<Guid>()));
        // Nothing regular follows S2E1. The unseen S0E1 is not a candidate, so the result is null.
        Assert.Null(JellyfinItems.NextEpisode(eps, 2, 1, seen));
    }

    [Fact]
    public void Subtitles_convert_to_numbered_srt_and_playlists_carry_the_token()
    {
        // Traced: the WEBVTT header and the NOTE block are dropped. The cue id "cue-2" becomes
        // sequence number 2, and "00:01.500" gains hours and a comma as "00:00:01,500". The
        // "align:start" setting is removed, and each cue ends with a blank line.
        var srt = JellyfinPlayback.Srt("WEBVTT\n\nNOTE skipped\n\n00:01.500 --> 00:03.000 align:start\nHello\nthere\n\ncue-2\n01:02:03.004 --> 01:02:05.000\nBye\n");
        Assert.Equal("1\n00:00:01,500 --> 00:00:03,000\nHello\nthere\n\n2\n01:02:03,004 --> 01:02:05,000\nBye\n\n", srt);

        // The token is URL-encoded to "a%20b" and added with "?" or, after an existing query, "&".
        // It is also added inside the EXT-X-MAP URI, while other tag lines stay unchanged.
        var playlist = JellyfinPlayback.WithToken(
            "#EXTM3U\n#EXT-X-MAP:URI=\"init.mp4\"\n#EXTINF:6.0,\nseg0.m4s\nseg1.m4s?x=1\n", "a b");
        Assert.Equal("#EXTM3U\n#EXT-X-MAP:URI=\"init.mp4?api_key=a%20b\"\n#EXTINF:6.0,\nseg0.m4s?api_key=a%20b\nseg1.m4s?x=1&api_key=a%20b\n",
            playlist);
    }

    [Fact]
    public async Task Item_query_filters_by_parent_type_and_favourite_pages_and_counts_the_total()
    {
        using var t = new TestDb();
        var library = new Library { Name = "Films", Kind = LibraryKind.Movies };
        t.Db.Libraries.Add(library);
        var movies = Enumerable.Range(0, 5).Select(n => new MediaItem
        {
            LibraryId = library.Id, Type = ItemType.Movie, Title = $"Film {n}", SortTitle = $"film {n}",
        }).ToList();
        t.Db.Items.AddRange(movies);
        t.Db.Items.Add(new MediaItem { LibraryId = library.Id, Type = ItemType.Show, Title = "Show", SortTitle = "show" });
        await t.Db.SaveChangesAsync();

        var profile = Guid.NewGuid();
        // Favourite and played data are read and written for the profile id in this NameIdentifier
        // claim.
        var principal = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, profile.ToString())], "test"));
        var settings = t.Settings();

        async Task<JsonElement> QueryAsync(string? types, string? filters, int? start, int? limit)
        {
            // The library id in "N" form is the parent filter, sorted by SortName descending, with
            // the remaining filters left null.
            var result = await JellyfinItems.Query(principal, t.Db, settings, library.Id.ToString("N"), types, null, null,
                null, null, null, null, null, null, null, filters, null, null, "SortName", "Descending", start, limit,
                CancellationToken.None);
            return await BodyAsync(result);
        }

        // Movies descending are Film 4, 3, 2, 1, 0. Start 1 with limit 2 gives Film 3 and Film 2,
        // while the total still counts all five.
        var page = await QueryAsync("Movie", null, 1, 2);
        Assert.Equal(5, page.GetProperty("TotalRecordCount").GetInt32());
        Assert.Equal(1, page.GetProperty("StartIndex").GetInt32());
        Assert.Equal(["Film 3", "Film 2"], page.GetProperty("Items").EnumerateArray().Select(i => i.GetProperty("Name").GetString()));
        Assert.Equal("Movie", page.GetProperty("Items")[0].GetProperty("Type").GetString());

        // With no type filter, the show is counted too: five movies plus one show makes six.
        Assert.Equal(6, (await QueryAsync(null, null, null, null)).GetProperty("TotalRecordCount").GetInt32());

        // Marking an unknown item as a favourite gives 404.
        Assert.Equal(404, (await StatusAsync(await JellyfinItems.SetFavorite(Guid.NewGuid(), true, principal, t.Db, default))));
        t.Db.Watchlists.Add(new Watchlist { ProfileId = profile, Name = "", IsDefault = true });
        await t.Db.SaveChangesAsync();
        var list = t.Db.Watchlists.Single().Id;
        // One entry belongs to this profile and one to another profile. Only the first counts as
        // this profile's favourite.
        t.Db.WatchlistItems.Add(new WatchlistEntry { ListId = list, ProfileId = profile, ItemId = movies[1].Id });
        t.Db.WatchlistItems.Add(new WatchlistEntry { ListId = list, ProfileId = Guid.NewGuid(), ItemId = movies[2].Id });
        await t.Db.SaveChangesAsync();
        var favourites = await QueryAsync(null, "IsFavorite", null, null);
        Assert.Equal("Film 1", favourites.GetProperty("Items").EnumerateArray().Single().GetProperty("Name").GetString());
        Assert.True(favourites.GetProperty("Items")[0].GetProperty("UserData").GetProperty("IsFavorite").GetBoolean());

        // Unmarking takes the item out of the profile's lists; marking played counts one play.
        await JellyfinItems.SetFavorite(movies[1].Id, false, principal, t.Db, default);
        // After unmarking, no favourites are left for the profile.
        Assert.Equal(0, (await QueryAsync(null, "IsFavorite", null, null)).GetProperty("TotalRecordCount").GetInt32());
        var played = await BodyAsync(await JellyfinItems.SetPlayed(movies[0].Id, true, principal, t.Db, default));
        Assert.True(played.GetProperty("Played").GetBoolean());
        Assert.Equal(1, played.GetProperty("PlayCount").GetInt32());
        // One of five movies is now played, so four are unplayed.
        Assert.Equal(4, (await QueryAsync("Movie", "IsUnplayed", null, null)).GetProperty("TotalRecordCount").GetInt32());
    }

    /// <summary>
    /// ExecuteAsync resolves services such as logging from RequestServices. The body is a
    /// MemoryStream so it can be read back afterwards.
    /// </summary>
    private static HttpContext Context()
        => new DefaultHttpContext
        {
            RequestServices = new ServiceCollection().AddLogging().BuildServiceProvider(),
            Response = { Body = new MemoryStream() },
        };

    private static async Task<int> StatusAsync(IResult result)
    {
        var http = Context();
        await result.ExecuteAsync(http);
        return http.Response.StatusCode;
    }

    private static async Task<JsonElement> BodyAsync(IResult result)
    {
        var http = Context();
        await result.ExecuteAsync(http);
        // The stream is rewound after the result writes to it, so parsing starts from the first
        // byte.
        http.Response.Body.Position = 0;
        return (await JsonDocument.ParseAsync(http.Response.Body)).RootElement;
    }
}
