/*
 * Serves person pages, looked up by id or by name. Both handlers go through PeopleService and then
 * ResultAsync. ResultAsync splits the person's credits into two sets: titles already in the
 * library, shown as cards for the caller's profile, and a filmography of the rest, tagged with any
 * open request status.
 */
using Marquee.Server.Auth;
using Marquee.Server.Data;
using Marquee.Server.Groups;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Media;

public static class PeopleEndpoints
{
    public static void MapPeopleEndpoints(this RouteGroupBuilder api)
    {
        api.MapGet("/people/{id:int}", async (int id, System.Security.Claims.ClaimsPrincipal principal,
            PeopleService people, MarqueeDb db, CancellationToken ct) =>
        {
            var person = await people.ByIdAsync(id, ct);
            return person == null ? Results.NotFound() : await ResultAsync(person, principal, people, db, ct);
        });

        api.MapGet("/people", async (string name, System.Security.Claims.ClaimsPrincipal principal,
            PeopleService people, MarqueeDb db, CancellationToken ct) =>
        {
            // Blank names and names over 200 characters are rejected before lookup, and the length
            // check runs before trimming.
            if (string.IsNullOrWhiteSpace(name) || name.Length > 200) return Results.BadRequest(new { error = "name_required" });
            var person = await people.ByNameAsync(name.Trim(), ct);
            return await ResultAsync(person, principal, people, db, ct);
        });
    }

    private static async Task<IResult> ResultAsync(PeopleService.Person person, System.Security.Claims.ClaimsPrincipal principal,
        PeopleService people, MarqueeDb db, CancellationToken ct)
    {
        // Resolve library rows for both actor and crew credits (onServer + card link).
        var inLib = await people.InLibraryAsync(person, principal.Access(), ct);
        // The response later pairs cards with inLib rows by position, so this expects one card per
        // row, in the same order.
        var cards = await BrowseEndpoints.ToCardsAsync(db, principal.ProfileId()!.Value, inLib, ct);

        // For the filmography (the "request more" surface), keep everything
        // not already on the server.
        var onServer = inLib.Where(i => i.TmdbId != null).Select(i => (i.Type == ItemType.Movie ? "movie" : "tv", i.TmdbId!.Value)).ToHashSet();
        var filmography = person.Credits
            .Where(c => !onServer.Contains((c.MediaType, c.TmdbId)))
            .Take(150).ToList();
        // Batch the request-state lookup for all candidates (never per-card round-trips).
        var wanted = filmography.Select(c => c.TmdbId).ToList();
        // The query filters by TMDB id alone, and media type is matched in memory later; the
        // newest-first order makes FirstOrDefault pick the latest non-Available request.
        var requests = await db.Requests.AsNoTracking()
            .Where(r => wanted.Contains(r.TmdbId) && r.Status != RequestStatus.Available)
            .OrderByDescending(r => r.CreatedAtUtc)
            .Select(r => new { r.MediaType, r.TmdbId, r.Status }).ToListAsync(ct);
        // ToDictionary throws on a duplicate key, so credits must hold at most one entry per media
        // type and TMDB id.
        var characters = person.Credits.ToDictionary(c => (c.MediaType, c.TmdbId), c => c.Character);

        // A library item without a TMDB id gets a null character.
        return Results.Ok(new
        {
            id = person.Id, name = person.Name, biography = person.Biography,
            birthday = person.Birthday, deathday = person.Deathday,
            placeOfBirth = person.PlaceOfBirth, profile = person.Profile,
            credits = cards.Zip(inLib).Select(t => new
            {
                card = t.First,
                character = t.Second.TmdbId == null ? null
                    : characters.GetValueOrDefault((t.Second.Type == ItemType.Movie ? "movie" : "tv", t.Second.TmdbId.Value)),
            }),
            filmography = filmography.Select(c => new
            {
                tmdbId = c.TmdbId, mediaType = c.MediaType, title = c.Title, year = c.Year,
                poster = c.Poster, character = c.Character,
                requestStatus = requests.FirstOrDefault(r => r.MediaType == c.MediaType && r.TmdbId == c.TmdbId)?.Status.ToString(),
            }),
        });
    }
}
