/*
 * Serves two library browse requests: one page of cards with the total match count, and per-letter
 * counts for an A–Z strip. Both load the library by id and answer 404 when it is missing or the
 * caller's access claims rule it out. Both then pack the query-string filters into normalized
 * SmartRules and pass them to LibraryQuery to build the filtered query. The page handler counts
 * and slices that query before turning rows into cards, while the letter handler takes only sort
 * titles and groups them with Letters.
 */
using System.Security.Claims;

using Marquee.Server.Data;
using Marquee.Server.Groups;
using Marquee.Server.Auth;

using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Media;

public static partial class BrowseEndpoints
{
    /// <summary>One filtered, sorted, paginated batch of library cards with the total count.</summary>
    public static async Task<IResult> Library(
        Guid id,
        MarqueeDb db,
        ClaimsPrincipal principal,
        CancellationToken ct,
        string? filter,
        string? letter,
        string? worry,
        string? type,
        string? format,
        string? orientation,
        string? resolution, string? codec, string? hdr, string? audio,
        string? genre, string? year, string? rating, string? sort, string? dir,
        int skip,
        int take,
        int? yearFrom, int? yearTo, double? minRating, int? maxAge, int? addedDays,
        string? studio,
        string? person)
    {
        // The forced `.Value` throws if the principal carries no profile id, so this handler
        // assumes an authenticated profile.
        var userId = AuthHelpers.ProfileId(principal)!.Value;
        var lib = await db.Libraries.AsNoTracking().FirstOrDefaultAsync(l => l.Id == id, ct);
        if (lib == null || !AccessClaims.Access(principal).SeesLibrary(lib.Id)) return Results.NotFound();
        // The lock check runs after the visibility check, so a library the caller cannot see still
        // reads as not found rather than locked.
        if (AccessClaims.Access(principal).IsLocked(lib.Id)) return LockedResult();

        // Only a single genre is taken, and a null or empty genre leaves the genre list empty.
        var rules = new SmartRules
        {
            Genres = string.IsNullOrEmpty(genre) ? [] : [genre],
            Watched = filter, Resolution = resolution, Codec = codec, Hdr = hdr, Audio = audio,
            YearFrom = yearFrom, YearTo = yearTo, MinRating = minRating, MaxAge = maxAge,
            AddedDays = addedDays, Studio = studio, Person = person
        }.Normalized();

        // Only a dir of exactly "desc" gives descending order; null or anything else stays
        // ascending.
        var query = LibraryQuery(db, principal, lib, rules, sort, userId, dir == "desc");

        // The total is counted over the whole filtered query before paging, so it does not depend
        // on skip or take.
        var total = await query.CountAsync(ct);
        // A negative skip becomes 0, and take is clamped to 1–200, so take=0 returns one item and
        // take=500 returns 200.
        var page = await query.Skip(Math.Max(0, skip)).Take(Math.Clamp(take, 1, 200)).ToListAsync(ct);
        return Results.Ok(new { total, items = await ToCardsAsync(db, userId, page, ct, true) });
    }

    /// <summary>
    /// A–Z letter counts for the filtered library; only available when sorted by title ascending.
    /// </summary>
    public static async Task<IResult> LibraryLetters(
        Guid id,
        MarqueeDb db,
        ClaimsPrincipal principal,
        CancellationToken ct,
        string? filter,
        string? resolution, string? codec, string? hdr, string? audio,
        string? genre, string? year, string? rating, string? sort, string? dir,
        int? yearFrom, int? yearTo, double? minRating, int? maxAge, int? addedDays,
        string? studio,
        string? person)
    {
        var lib = await db.Libraries.AsNoTracking().FirstOrDefaultAsync(l => l.Id == id, ct);
        if (lib == null || !AccessClaims.Access(principal).AllowsLibrary(lib.Id)) return Results.NotFound();
        // Sorts other than Title have no valid letter key; the page hides the A-Z strip then.
        if (sort is not (null or "" or "title") || dir == "desc") return Results.Ok(Array.Empty<object>());

        var rules = new SmartRules
        {
            Genres = string.IsNullOrEmpty(genre) ? [] : [genre],
            Watched = filter, Resolution = resolution, Codec = codec, Hdr = hdr, Audio = audio,
            YearFrom = yearFrom, YearTo = yearTo, MinRating = minRating, MaxAge = maxAge,
            AddedDays = addedDays, Studio = studio, Person = person
        }.Normalized();

        // The sort is fixed to title ascending, so the letters follow the same order as an
        // unsorted or title-sorted page.
        var titles = await LibraryQuery(db, principal, lib, rules, "title", AuthHelpers.ProfileId(principal)!.Value, false)
            .Select(i => i.SortTitle)
            .ToListAsync(ct);

        return Results.Ok(Letters(titles).Select(x => new { letter = x.Item1, count = x.Item2 }));
    }
}
