using System.Linq.Expressions;
using System.Net.Http;
using System.Security.Claims;
using Marquee.Server.Data;
using Marquee.Server.Trakt;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Media;
public static partial class BrowseEndpoints
{
    // -- library search-within (A–Z filter bar) --------------------------------
    /// <summary>
    /// Sorted distinct first letters (A–Z, or "#") present in
    /// the /library query's filtered set ignoring the search itself —
    /// drives which chips the header bar enables, so it stays consistent
    /// with genre/letter/play/rating filters via <see cref="BuildLibraryQuery"/>.
    /// </summary>
    private static async Task<IResult> LibraryLetters(Guid id, ClaimsPrincipal principal, MarqueeDb db,
        CancellationToken ct, string sort = "title", string? genre = null, string? filter = null,
        string? resolution = null, string? codec = null, string? hdr = null, string? audio = null,
        int? yearFrom = null, int? yearTo = null, double? minRating = null, int? maxAge = null, int? addedDays = null,
        string? studio = null, string? person = null, string? dir = null)
    {
        if (principal.UserId() is not { } userId) return Results.Unauthorized();
        // When there is no profile claim, the user id acts as the profile for visibility.
        var profileId = principal.ProfileId() ?? userId;
        void Filt(ref IQueryable<MediaItem> set) => ApplyItemFilters(ref set, filter, resolution, codec, hdr, audio, yearFrom, yearTo, minRating, maxAge, addedDays, studio, person, dir, !ProfileEndpoints.IsAdult(principal), RequestQueries.VisibleNodes(db, primary: profileId));
        // The search term is passed as null so the letters reflect the filtered set without the
        // search narrowing it.
        var (set, q) = await BuildLibraryQuery(db, id, principal, genre, null, userId, ct, Filt);
        // An empty set answers 404 rather than an empty letter list.
        if (set.Count == 0) return Results.NotFound();
        IQueryable<MediaItem> sorted = SortLibrary(db, q, sort, set.Type, userId, set.Reverse);
        var letters = await sorted.Select(i => SortTitle.IndexLetter(i.SortTitle)).Distinct().OrderBy(l => l).ToListAsync(ct);
        return Results.Ok(new { letters });
    }
}
