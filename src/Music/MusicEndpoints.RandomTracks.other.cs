/*
 * Picks up to a clamped number of audio tracks from one library in one of two ways. When
 * serendipity is "recommendations", it reads the caller's play history, takes their most-played
 * artists and scores recently added tracks by those artists for plays, genre overlap and a random
 * jitter. It then returns the top scorers as a list, or an object with an empty tracks array when
 * there is nothing to build on. Otherwise it shuffles the ids of all visible audio in the library,
 * optionally limited to one artist, and returns the first ones inside a tracks object.
 */
using System.Security.Claims;
using System.Text.Json;
using Marquee.Server.Data;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Music;

public static partial class MusicEndpoints
{
    public static async Task<IResult> RandomTracks(Guid libraryId, ClaimsPrincipal principal, MarqueeDb db, int? take, string? serendipity, bool exploration, Guid? artistId, CancellationToken ct)
    {
        var access = Groups.AccessClaims.Access(principal);
        var library = access.Enforced ? await Groups.AccessClaims.Library(db, principal, libraryId) : await db.Libraries.FindAsync(new object[] { libraryId }, ct);
        if (library is null) return Results.NotFound();
        // Defaults to 50 and is held to 1–100.
        var takeValue = Math.Clamp(take ?? 50, 1, 100);

        var favoriteArtistIds = new HashSet<Guid>();
        var favoriteGenres = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var recentPlayCounts = new Dictionary<Guid, int>();
        var newTrackIds = new HashSet<Guid>();

        // For recommendations, enrich the catalog with the user's own taste so server-side
        // shuffling can bias toward familiar artists/genres while leaving room for random,
        // paged fallback rows.
        if (serendipity is "recommendations")
        {
            var customUserId = principal.FindFirstValue(ClaimTypes.NameIdentifier);
            var jellyfinUserId = principal.FindFirstValue("jf.UserId");
            // Matches plays by either identity claim, and a claim that is absent turns its own
            // branch off.
            var plays = await db.Plays.AsNoTracking()
                .Where(p => (customUserId != null && p.CustomUserId == customUserId) || (jellyfinUserId != null && p.JellyfinUserId == jellyfinUserId))
                .ToListAsync(ct);

            var trackPlays = plays.Where(p => p.ItemType == (int)ItemType.Audio).ToList();
            // The fifteen artists with the most track plays become favourites, and ties go to the
            // larger id so the cut is the same between calls.
            var artistPlays = trackPlays.Where(p => p.ShowId != null)
                .GroupBy(p => p.ShowId!.Value)
                .Select(g => (Id: g.Key, Count: g.Count()))
                .OrderByDescending(x => x.Count)
                .ThenByDescending(x => x.Id)
                .Take(15);
            favoriteArtistIds = artistPlays.Select(x => x.Id).ToHashSet();

            // Counts the caller's plays per track across the whole loaded history.
            recentPlayCounts = trackPlays.GroupBy(p => p.ItemId).ToDictionary(g => g.Key, g => g.Count());

            // With no played audio there are no favourite artists, and an empty tracks object is
            // returned rather than falling through to the shuffle below.
            if (favoriteArtistIds.Count > 0)
            {
                // Sample a broad, cheap ID/genre map before hydrating.
                var candidateRows = await Visible(db, access)
                    .Where(t => t.LibraryId == libraryId && t.Type == (int)ItemType.Audio && t.ShowId != null && favoriteArtistIds.Contains(t.ShowId!.Value))
                    .Select(t => new { t.Id, t.ShowId, t.Genres, t.Added })
                    .Take(25000)
                    .ToListAsync(ct);
                // Up to 25000 light rows are read, and then the 9000 most recently added are kept;
                // a null Added sorts as oldest.
                var rows = candidateRows.OrderByDescending(t => t.Added ?? DateTimeOffset.MinValue).Take(9000).ToList();
                var ids = rows.Select(x => x.Id).ToHashSet();
                var candidates = (await TracksAsync(db, Visible(db, access).Where(t => ids.Contains(t.Id)), ct))
                    .ToList();

                // Genre fields are split on ';' and trimmed, and one-letter entries are dropped.
                // The 24 most frequent genres across the kept rows, compared without regard to
                // case, become favourites, with ties broken alphabetically.
                var candidateGenres = rows
                    .Where(x => !string.IsNullOrWhiteSpace(x.Genres))
                    .SelectMany(x => x.Genres!.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    .Where(g => g.Length > 1)
                    .GroupBy(g => g, StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(g => g.Count())
                    .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                    .Take(24)
                    .Select(g => g.Key);
                favoriteGenres = candidateGenres.ToHashSet(StringComparer.OrdinalIgnoreCase);

                newTrackIds = rows.OrderByDescending(t => t.Added)
                    .Select(t => t.Id)
                    .ToHashSet();

                var scoredCandidates = candidates.Select(track =>
                {
                    var recentPlays = recentPlayCounts.GetValueOrDefault(track.Id);
                    var genreMatches = track.Genres?
                        .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        .Intersect(favoriteGenres, StringComparer.OrdinalIgnoreCase)
                        .Count() ?? 0;

                    // Rank by similarity to existing music taste: matching artist is the strongest hint,
                    // recent plays show the user likes this track specifically, genre overlap broadens
                    // the pool beyond exact artists, and play count supplies a bit of confidence.
                    var score = 100.0;
                    // Example: a favourite-artist track with 3 recent plays, 2 matching genres and
                    // a PlayCount of 40 scores 100 + 500 + 36 + 70 + 10, plus 8 when it is in
                    // newTrackIds, plus under 15 of jitter. The caps stop plays past 20, genres
                    // past 3 and PlayCount past 100 from adding more.
                    score += track.ShowId.HasValue && favoriteArtistIds.Contains(track.ShowId.Value) ? 500.0 : 0.0;
                    score += Math.Min(recentPlays, 20) * 12.0;
                    score += Math.Min(genreMatches, 3) * 35.0;
                    score += Math.Min(track.PlayCount, 100) / 4.0;
                    score += newTrackIds.Contains(track.Id) ? 8.0 : 0.0;
                    // The jitter can swap tracks with close scores, so repeated calls vary.
                    score += Random.Shared.NextDouble() * 15.0;
                    return new { track, score };
                });

                var popularityEnrichedTracks = scoredCandidates;

                // The deferred Select runs here, so each score, random part included, is computed
                // once before the top takeValue are kept in score order.
                var finalScoredTracks = popularityEnrichedTracks.OrderByDescending(x => x.score).Take(takeValue).ToList();
                // The winners are loaded again through Visible and mapped back by id, so the
                // response keeps score order rather than database order.
                var enrichedTracks = await TracksAsync(db, Visible(db, access).Where(t => finalScoredTracks.Select(x => x.track.Id).Contains(t.Id)), ct);
                if (enrichedTracks.Count > 0)
                {
                    var tracksById = enrichedTracks.ToDictionary(t => t.Id);
                    return Results.Ok(finalScoredTracks.Select(x => tracksById[x.track.Id]).ToList());
                }

                return Results.Ok(new { tracks = Array.Empty<TrackDto>() });
            }
            else
            {
                return Results.Ok(new { tracks = Array.Empty<TrackDto>() });
            }
        }

        // In shuffle mode every visible audio id in the library, or only those whose ShowId equals
        // artistId, is read before any random choice.
        var baseQuery = Visible(db, access).Where(t => t.LibraryId == libraryId && t.Type == (int)ItemType.Audio);
        if (artistId is not null) baseQuery = baseQuery.Where(t => t.ShowId == artistId);
        var rowIds = await baseQuery.Select(t => t.Id).ToListAsync(ct);
        // This is a Fisher–Yates shuffle: walking i down from the last index, each slot swaps with
        // a random j in 0..i, which gives every order equal odds. Lists of 0 or 1 ids are left as
        // they are.
        for (var i = rowIds.Count - 1; i > 0; i--)
        {
            var j = Random.Shared.Next(i + 1);
            (rowIds[i], rowIds[j]) = (rowIds[j], rowIds[i]);
        }
        // Because the whole list was shuffled first, the first takeValue ids are a uniform random
        // sample.
        rowIds = rowIds.Take(takeValue).ToList();
        var tracks = await TracksAsync(db, Visible(db, access).Where(t => rowIds.Contains(t.Id)), ct);
        // Puts the loaded tracks back in shuffled order, since the Contains query does not keep
        // it.
        tracks = tracks.OrderBy(t => rowIds.IndexOf(t.Id)).ToList();

        return Results.Ok(new
        {
            tracks
        });
    }
}
