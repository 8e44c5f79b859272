/*
 * Registers the browsing HTTP endpoints and builds the per-profile Home screen. Home loads the
 * home-screen settings and the profile's saved layout, then keeps libraries that the layout does
 * not hide and the caller's access claims allow. It merges the saved section order with
 * recommendation rows and on-home collections, and turns each visible section into cards by
 * branching on its id. Sections with no cards are dropped. Recommended repeats the same
 * recommendation filling for one library's page, using the configured rows for that library.
 */
using System.Security.Claims;
using System.Text.Json;
using Marquee.Server.Auth;
using Marquee.Server.Collections;
using Marquee.Server.Data;
using Marquee.Server.Groups;
using Marquee.Server.Profiles;
using Marquee.Server.Infrastructure;
using Marquee.Server.Settings;
using Marquee.Server.Users;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Media;

public static partial class BrowseEndpoints
{
    public static void MapBrowseEndpoints(this RouteGroupBuilder api)
    {
        api.MapGet("/libraries", Libraries);
        api.MapGet("/home", Home);
        api.MapGet("/home/layout", GetLayout);
        api.MapPut("/home/layout", SaveLayout);
        api.MapGet("/libraries/{id:guid}/items", Library);
        api.MapPost("/libraries/{id:guid}/unlock", Unlock).RequireRateLimiting("auth");
        api.MapPost("/libraries/{id:guid}/lock", Lock);
        api.MapGet("/libraries/{id:guid}/letters", LibraryLetters);
        api.MapGet("/libraries/{id:guid}/recommended", Recommended);
        api.MapGet("/libraries/{id:guid}/facets", Facets);
        // The age filter runs before the library and type restriction, so only movies and shows
        // the caller may see contribute genres. Each item holds its own genre list, so the lists
        // are fetched and then flattened, deduplicated and sorted in memory.
        api.MapGet("/libraries/{id:guid}/genres", async (Guid id, ClaimsPrincipal principal, MarqueeDb db, CancellationToken ct) =>
        {
            var lists = await AgeFilter.AllowedFor(db.Items.AsNoTracking(), db, AccessClaims.Access(principal))
                .Where(i => i.LibraryId == id && (i.Type == ItemType.Movie || i.Type == ItemType.Show))
                .Select(i => i.Genres).ToListAsync(ct);
            return Results.Ok(lists.SelectMany(g => g).Distinct().Order().ToList());
        });
        api.MapGet("/libraries/{id:guid}/shuffle", ShuffleLibraryAsync);
        api.MapGet("/libraries/{id:guid}/artists", Artists);
        api.MapGet("/items/{id:guid}", DetailAsync);
        api.MapGet("/items/{id:guid}/extras", Extras);
        api.MapPost("/items/{id:guid}/watched", SetWatched);
        api.MapPost("/items/{id:guid}/hide-continue", HideFromContinue);
        api.MapGet("/search", Search);
        api.MapGet("/images/{kind}/{file}", Image);
    }

    static async Task<IResult> Home(ClaimsPrincipal principal, MarqueeDb db, SettingsService settings,
        CollectionService collections, CancellationToken ct)
    {
        var options = (await settings.GetAsync<HomeScreenSettings>(ct)).Normalized();
        // The profile claim is required here; calling Value on a null result throws
        // InvalidOperationException rather than returning an error response.
        var userId = principal.ProfileId()!.Value;
        var access = AccessClaims.Access(principal);
        var layout = await LoadLayoutAsync(db, userId, ct);
        // Hidden libraries are excluded in the database query, but AllowsLibrary is a C# method,
        // so the access check runs in memory after ToListAsync.
        var libs = (await db.Libraries.AsNoTracking().Where(l => !layout.HiddenLibraries.Contains(l.Id))
            .OrderBy(l => l.SortOrder).ThenBy(l => l.Name).ToListAsync(ct))
            .Where(l => access.AllowsLibrary(l.Id)).ToList();
        var onHome = await OnHomeCollectionsAsync(db, libs, ct);
        var rows = await HomeRowsAsync(db, settings, principal, libs, ct);

        // The order of the resulting sections, and so of the response, follows the merged list;
        // hidden sections are skipped by the Visible filter below.
        var sections = MergeSections(layout.SectionsJson, rows, onHome);
        var result = new List<object>();
        Card? hero = null;
        var today = Recommendations.Today();
        foreach (var section in sections.Where(s => s.Visible))
        {
            List<Card>? cards;
            if (section.Id == "continue")
            {
                // Continue watching only draws from libraries flagged ShowInContinue, on top of
                // the hidden and access filtering already applied to libs.
                var continueLibraryIds = libs.Where(l => l.ShowInContinue).Select(l => l.Id).ToList();
                cards = await ContinueWatchingAsync(db, userId, access, continueLibraryIds, options, ct);
                if (cards.Count > 0) result.Add(new { id = section.Id, type = "continue", cards });
            }
            else if (section.Id == "watchlist")
            {
                var watchlist = await WatchlistEndpoints.DefaultListIdAsync(db, userId, ct);
                cards = await WatchlistCardsAsync(db, watchlist, userId, access, 30, ct);
                if (cards.Count > 0) result.Add(new { id = section.Id, type = "watchlist", cards });
            }
            else if (section.Id.StartsWith("collection:", StringComparison.Ordinal))
            {
                // Section ids for collections are "collection:" plus the collection id, matched
                // against onHome. The collection's library picks the top-level item type through
                // TopType.
                var collection = onHome.First(c => ("collection:" + c.Id) == section.Id);
                var lib = libs.First(l => l.Id == collection.LibraryId);
                var items = await collections.Items(collection, TopType(lib.Kind), access, userId)
                    .Take(options.RecentItems).ToListAsync(ct);
                cards = await ToCardsAsync(db, userId, items, ct);
                if (cards.Count > 0)
                    result.Add(new { id = section.Id, type = "collection", collectionId = collection.Id,
                        libraryId = lib.Id, kind = lib.Kind, title = collection.Name, cards });
            }
            else if (Recommendations.ParseSectionId(section.Id) is { } rec)
            {
                // A recommendation row whose library was hidden or not allowed finds no match in
                // libs and is skipped silently.
                var lib = libs.FirstOrDefault(l => l.Id == rec.Item1);
                if (lib == null) continue;
                var row = await Recommendations.FillAsync(db, lib, rec.Item2, userId, access, options.RecentItems, today, ct);
                if (row == null) continue;
                cards = await ToCardsAsync(db, userId, row.Items, ct);
                if (cards.Count == 0) continue;
                if (rec.Item2 == RecommendationType.RecentlyAdded)
                {
                    // recently added reads as "new here" — use its first card with art as the hero
                    hero ??= options.ShowHero ? cards.FirstOrDefault(c => c.Backdrop != null && c.Overview != null) : null;
                    result.Add(new
                    {
                        id = section.Id, type = "recent", libraryId = lib.Id, kind = lib.Kind, title = lib.Name,
                        cards
                    });
                }
                else result.Add(RecommendationSection(section.Id, lib, row, cards));
            }
        }
        return Results.Ok(new { hero, sections = result });
    }

    /// <summary>
    /// Multi-episode files count by their last episode: a file covering S2E3-E4 looks for S2E5 or
    /// later, otherwise the lowest episode of season 3 or above. Seasons of 0 or below are never
    /// returned. A missing season is treated as 0, so such an episode leads to the first episode of
    /// season 1 or later.
    /// </summary>
    private static async Task<MediaItem?> NextEpisodeAsync(MarqueeDb db, MediaItem episode, CancellationToken ct)
    {
        var season = episode.SeasonNumber ?? 0;
        var number = episode.EpisodeNumberEnd ?? episode.EpisodeNumber ?? 0;
        return await db.Items.AsNoTracking()
            .Where(i => i.ShowId == episode.ShowId && i.Type == ItemType.Episode && i.SeasonNumber > 0
                && (i.SeasonNumber > season || (i.SeasonNumber == season && i.EpisodeNumber > number)))
            .OrderBy(i => i.SeasonNumber).ThenBy(i => i.EpisodeNumber).FirstOrDefaultAsync(ct);
    }

    // The "new" badge on a continue card when the show's next episode arrived in the library
    // after you finished the one you watched — something to pick up.
    internal static bool IsNewArrival(MediaItem watched, MediaItem next, DateTime lastWatchedUtc) =>
        next.AddedAtUtc > lastWatchedUtc && next.AddedAtUtc > watched.AddedAtUtc.AddHours(1);

    /// <summary>
    /// Missing season numbers count as 0. For example, watched S1E10 with next S2E1 gives
    /// "newSeason", while next S1E11 gives "newEpisode".
    /// </summary>
    internal static string UpNextLabel(MediaItem watched, MediaItem next) =>
        next.SeasonNumber.GetValueOrDefault() > watched.SeasonNumber.GetValueOrDefault() ? "newSeason" : "newEpisode";

    /// <summary>
    /// With no stored layout, a new default layout is returned that is neither added to the context
    /// nor saved.
    /// </summary>
    static async Task<UserHomeLayout> LoadLayoutAsync(MarqueeDb db, Guid userId, CancellationToken ct) =>
        await db.HomeLayouts.AsNoTracking().FirstOrDefaultAsync(l => l.ProfileId == userId, ct)
        ?? new UserHomeLayout { ProfileId = userId };

    // Collections on the Home screen, ordered by sort title, outside of your hidden libraries.
    static async Task<List<Collection>> OnHomeCollectionsAsync(MarqueeDb db,
        IEnumerable<Library> libraries, CancellationToken ct)
    {
        // Ids are copied to a list so that Contains can be translated into the query. Dismissed
        // collections and those not marked OnHome are also excluded.
        var ids = libraries.Select(l => l.Id).ToList();
        return await db.Collections.AsNoTracking().Where(c => c.OnHome && !c.Dismissed && ids.Contains(c.LibraryId))
            .OrderBy(c => c.SortTitle).ToListAsync(ct);
    }

    /// <summary>
    /// A missing library and a library the caller cannot see both give 404. A library the caller
    /// sees but has locked gives LockedResult instead.
    /// </summary>
    private static async Task<IResult> Recommended(Guid id, ClaimsPrincipal principal, MarqueeDb db,
        SettingsService settings, CancellationToken ct)
    {
        var access = AccessClaims.Access(principal);
        var lib = await db.Libraries.AsNoTracking().FirstOrDefaultAsync(l => l.Id == id, ct);
        if (lib == null || !access.SeesLibrary(id)) return Results.NotFound();
        if (access.IsLocked(id)) return LockedResult();
        var options = (await settings.GetAsync<HomeScreenSettings>(ct)).Normalized();
        var config = await settings.GetAsync<RecommendationSettings>(ct);
        var profileId = principal.ProfileId()!.Value;
        var today = Recommendations.Today();
        var sections = new List<object>();
        // Only recommendation rows configured for this library and enabled for the library page
        // (r.Library) are filled, in configuration order.
        foreach (var r in config.For(lib).Where(r => r.Library))
        {
            var row = await Recommendations.FillAsync(db, lib, r.Type, profileId, access, options.RecentItems, today, ct);
            List<Card>? cards;
            // Because of short-circuiting, cards is only assigned when a row was filled. Rows that
            // yield no cards add no section.
            if (row != null && (cards = await ToCardsAsync(db, profileId, row.Items, ct)).Count > 0)
                sections.Add(RecommendationSection(Recommendations.SectionId(lib.Id, r.Type), lib, row, cards));
        }
        return Results.Ok(new { sections });
    }

    /// <summary>
    /// Builds the anonymous section object that is serialized as JSON. Home and Recommended both
    /// use it, so recommendation sections have the same shape on both screens.
    /// </summary>
    internal static object RecommendationSection(string id, Library lib, RecommendationResult row, List<Card> cards) => new
    {
        id, type = "recommendation", recommendation = Recommendations.TypeName(row.Type), param = row.Param,
        libraryId = lib.Id, kind = lib.Kind, libraryName = lib.Name,
        title = Recommendations.Title(row.Type, row.Param, lib), cards,
    };
}
