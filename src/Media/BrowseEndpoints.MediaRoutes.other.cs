/*
 * Registers the authenticated browse API routes: the curated home rails, the watch-panel playlist
 * and continue-watching aggregate, "more like this" with extras, and the home configuration.
 * Before mapping, it attaches the supplied contributor names to the TMDb key profile setting. Most
 * routes read the caller's profile id and access scope from the claims principal, pass the work to
 * HomeService, HomeRailsService or ExtrasService, and shape the result into anonymous JSON
 * objects. The same builder is returned so calls can be chained.
 */
using Microsoft.EntityFrameworkCore;
using Marquee.Server.Auth;
using Marquee.Server.Data;
using Marquee.Server.Groups;
using Marquee.Server.MediaApi;
using Microsoft.Extensions.Caching.Memory;

namespace Marquee.Server.Media;

public static partial class BrowseEndpoints
{
    public static IEndpointRouteBuilder MapBrowseEndpoints(
        this IEndpointRouteBuilder app,
        IReadOnlyList<string> tmdbApiKeyContributors)
    {
        // Mark the supplied contributors as required on the TMDb setting: one or more of them
        // (own login or a group's owner) must have a key set.
        if (tmdbApiKeyContributors.Count > 0)
        {
            // An empty contributor list, or a setting lookup that returns null, leaves the
            // setting's required owners unchanged.
            var requireKey = ProfileSettings.GetProfileSetting(ProfileSettings.KeyTmdbApiKey);
            if (requireKey is not null)
            {
                requireKey.RequiredForOwnerNames = tmdbApiKeyContributors;
            }
        }

        // Anyone who can reach the server can browse — local users log in for playlists / progress,
        // everyone else is "just looking". The access query narrows what's visible by Group/AgeRating
        // scope (OpenAccessTo = no restriction).

        // Curated home rails. Identity/scope are read from the auth cookie — nothing "you" is in the URL.
        app.MapGet("/api/media/home", async (MarqueeDb db, HomeService home, System.Security.Claims.ClaimsPrincipal principal, CancellationToken ct) =>
        {
            // Relies on RequireAuthorization admitting only principals that carry a profile id; if
            // the id is missing, .Value throws InvalidOperationException.
            var profileId = AuthHelpers.ProfileId(principal)!.Value;
            var access = AccessClaims.Access(principal);
            var groups = await home.BuildAsync(profileId, access, ct);
            // Resume items use the same access scope as the rails, so they are narrowed the same
            // way.
            var resumes = await home.ResumeItemsAsync(profileId, access, ct);
            // The hero paths are fixed route strings rather than per-item data, and every rail
            // card is sent with canPlay set to true.
            return Results.Ok(new
            {
                heroBannerPath = "/api/media/hero/background",
                heroPosterPath = "/api/media/hero/poster",
                groups = groups.Select(g => new
                {
                    title = g.Title,
                    items = g.Items.Select(c => new
                    {
                        id = c.Id,
                        title = c.Title,
                        type = c.Type,
                        recommendationKind = c.RecommendationKind,
                        recommendationGroupKey = c.RecommendationKey,
                        showTitle = c.ShowTitle,
                        posterPath = c.PosterPath,
                        wide = c.Wide,
                        canPlay = true,
                        progress = c.Progress,
                    }),
                }),
                resume = resumes.Select(c => new { c.Id, c.Title, c.PosterPath }),
            });
        }).RequireAuthorization();

        // Playlist + continue-watching aggregates in one round trip for the client's watch panel.
        app.MapGet("/api/media/home/rails", async (MarqueeDb db, Guid? videoId, HomeRailsService rails, System.Security.Claims.ClaimsPrincipal principal, CancellationToken ct) =>
        {
            var profileId = AuthHelpers.ProfileId(principal)!.Value;
            // videoId is optional, and null is passed to the service unchanged.
            var result = await rails.BuildAsync(profileId, videoId, ct);
            return Results.Ok(new
            {
                currentIndex = result.CurrentIndex,
                playlist = result.Playlist,
                continueWatching = result.ContinueWatching,
            });
        }).RequireAuthorization();

        // "Find more like this": similar titles plus the owner title's trailer and extras (movies / shows).
        app.MapGet("/api/media/item/{id:guid}/more-like-this", async (Guid id, MarqueeDb db, ExtrasService extras, System.Security.Claims.ClaimsPrincipal principal, CancellationToken ct) =>
        {
            // Resolve the clicked row within the viewer's access; seasons and episodes reroute to
            // their show's rail.
            var item = await AgeFilter.AllowedFor(db.Items.AsNoTracking(), db, AccessClaims.Access(principal))
                .FirstOrDefaultAsync(i => i.Id == id, ct);

            // For a season or episode that has a ShowId, the row is replaced by its show, so the
            // similar titles and extras belong to the whole show.
            if (item is { Type: ItemType.Season or ItemType.Episode, ShowId: { } showId })
            {
                item = await db.Items.AsNoTracking().FirstOrDefaultAsync(i => i.Id == showId, ct);
            }
            // A missing id, a row outside the viewer's access, or any type other than Movie or
            // Show gets a 200 response with an empty payload, not a 404.
            if (item is not { Type: ItemType.Movie or ItemType.Show })
                return Results.Ok(new
                {
                    trailerKey = (string?)null,
                    cards = Array.Empty<Card>(),
                    extras = Array.Empty<object>(),
                });

            // Awaited before MoreLikeThisAsync and the extras query, so both reads run only after
            // it finishes.
            await extras.EnsureAsync(item, ct);

            var relevant = await extras.MoreLikeThisAsync(item, AccessClaims.Access(principal), ct);

            var ownerId = item.Id;
            // Extras are Item rows of Type Extra whose ShowId points at the owner, and this holds
            // for movies as well as shows.
            var ownerExtras = db.Items.AsNoTracking().Where(e => e.ShowId == ownerId && e.Type == ItemType.Extra);
            // The inner join drops extras that have no file, and an extra with several files
            // produces several rows, which is why DistinctBy is applied below.
            var linked = from e in ownerExtras
                         join f in db.Files.AsNoTracking() on e.Id equals f.ItemId
                         select new { e.Id, e.Title, e.ExtraKind, e.Poster, f.DurationSeconds, f.ProbeError };
            var rows = await linked.ToListAsync(ct);
            // Extras with a probe error are dropped, and DistinctBy keeps the first row per id.
            // The rest are ordered by kind (null counts as Other), then by title ignoring case, so
            // "Alpha" comes before "beta" within one kind.
            var result = new
            {
                trailerKey = item.TrailerKey,
                cards = await BrowseEndpoints.ToCardsAsync(db, AuthHelpers.ProfileId(principal)!.Value, relevant, ct, showProgress: false),
                extras = rows
                    .Where(e => e.ProbeError == null)
                    .DistinctBy(e => e.Id)
                    .OrderBy(e => e.ExtraKind ?? ExtraKind.Other)
                    .ThenBy(e => e.Title, StringComparer.OrdinalIgnoreCase)
                    .Select(e => new { e.Id, e.Title, category = (e.ExtraKind ?? ExtraKind.Other).ToString(), e.Poster, e.DurationSeconds })
            };
            return Results.Ok(result);
        }).RequireAuthorization();

        app.MapGet("/api/media/home-config", (MarqueeDb db) =>
        {
            // Return hero-resolved ids only; card data comes from /api/media/home.
            var allHeroIds = HomeService.ParseHomeIds(HomeService.ReadSetting(db, HomeService.KeyHeroItems));
            // Flattens every server's id list from the hero setting into one set; a missing
            // setting yields an empty set.
            var servedIds = new HashSet<Guid>(
                HomeService.ReadSetting(db, HomeService.KeyHeroItems)?.Servers.SelectMany(kvp => kvp.Value) ?? []);
            var heroGetMoreId = HomeService.ReadSetting(db, HomeService.KeyHeroItems)?.GetMore;
            // A missing "Server-1", "Server-2" or "Client" key produces an empty list, and all ids
            // are sent as strings.
            return Results.Ok(new
            {
                groups = Array.Empty<object>(),  // populated by /api/media/home
                serverHeroTv = allHeroIds.TryGetValue("Server-1", out var g1) ? g1.Select(id => id.ToString()) : Enumerable.Empty<string>(),
                serverHeroMovie = allHeroIds.TryGetValue("Server-2", out var g2) ? g2.Select(id => id.ToString()) : Enumerable.Empty<string>(),
                clientHeroItems = allHeroIds.TryGetValue("Client", out var g3) ? g3.Select(id => id.ToString()) : Enumerable.Empty<string>(),
                servedIds,
                heroGetMoreId,
                options = new
                {
                    limit = ProfileSettings.HomeLimitOptions(),
                    categories = HomeService.CategoryOptions(),
                    categoryGroups = HomeService.CategoryGroupOptions(),
                    slotOrder = ProfileSettings.HomeSlotOrderOptions(),
                    filter = ProfileSettings.HomeFilterOptions(),
                },
            });
        }).RequireAuthorization();

        // Returning the builder lets callers chain further mappings.
        return app;
    }
}
