/*
 * Builds the JSON detail view for one library item as the current profile sees it. It loads the
 * item and, for seasons and episodes, the show it belongs to. Items that are missing or fail the
 * age check both get a plain 404. Per-profile state (watchlists, follow, progress) is added next,
 * then type-specific extras: season summaries and a continue card for shows, episode cards for
 * seasons, the following episode for episodes, and file and stream details for playable types.
 * Missing item fields such as cast, studio and IMDb id fall back to the show's values.
 */
using System.Security.Claims;
using System.Text.Json;
using Marquee.Server.Auth;
using Marquee.Server.Data;
using Marquee.Server.Groups;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using static Microsoft.AspNetCore.Http.Results;

namespace Marquee.Server.Media;

public static partial class BrowseEndpoints
{
    public static async Task<IResult> DetailAsync(Guid id, MarqueeDb db, ClaimsPrincipal principal, CancellationToken ct)
    {
        // The profile id must be present on the principal; reading Value on an empty Guid? throws
        // instead of returning a result.
        Guid userId = principal.ProfileId()!.Value;
        MediaItem? item = await db.Items.AsNoTracking().FirstOrDefaultAsync(i => i.Id == id, ct);
        if (item == null) return NotFound();
        MediaItem? container = null;
        if (item.ShowId is Guid sid)
            container = await db.Items.AsNoTracking().FirstOrDefaultAsync(i => i.Id == sid, ct);
        // A blocked item gets the same 404 as a missing one, so the response does not show that it
        // exists.
        if (!AgeFilter.Allows(principal.Access(), item, container)) return NotFound();
        Card card = (await ToCardsAsync(db, userId, [item], ct, false))[0];
        // Watchlist entries are keyed by movie or show, so a season or episode looks up its show.
        // An episode with ShowId S checks S, and an item with no ShowId falls back to its own id.
        Guid listId = item.Type is ItemType.Movie or ItemType.Show ? item.Id : item.ShowId ?? item.Id;
        var watchlists = await db.WatchlistItems
          .Where(w => w.ProfileId == userId && w.ItemId == listId)
          .Join(db.Watchlists, w => w.ListId, l => l.Id, (w, l) => new { l.Id, l.IsDefault })
          .ToListAsync(ct);
        // Only the default list sets inWatchlist; every matching list id is still returned in
        // watchlists.
        bool inWatchlist = watchlists.Any(l => l.IsDefault);
        Guid? followShowId = item.Type == ItemType.Show ? item.Id : item.ShowId;
        // Follows are stored per show, so an item with no show id skips the query and reports
        // false.
        bool followed = followShowId.HasValue && await db.Follows.AnyAsync(f => f.ProfileId == userId && f.ShowId == followShowId, ct);
        PlaybackProgress? progress = await db.Progress.AsNoTracking().FirstOrDefaultAsync(p => p.ProfileId == userId && p.ItemId == id, ct);
        string? json = item.CastJson ?? container?.CastJson;
        // Cast comes from the item when it has its own, otherwise from the container, and stays
        // null when neither has any.
        JsonElement? cast = string.IsNullOrEmpty(json) ? new JsonElement?() : JsonDocument.Parse(item.CastJson ?? container!.CastJson!).RootElement;
        object? seasons = null;
        Card? nextUp = null;
        if (item.Type == ItemType.Show)
        {
            // Sorting on SeasonNumber == 0 first puts season 0 after all numbered seasons: 0, 1, 2
            // becomes 1, 2, 0.
            List<MediaItem> seasonItems = await db.Items.AsNoTracking()
                .Where(i => i.ParentId == id && i.Type == ItemType.Season)
                .OrderBy(i => i.SeasonNumber == 0)
                .ThenBy(i => i.SeasonNumber)
                .ToListAsync(ct);
            // Episodes are grouped by their season (ParentId). Watched counts only episodes this
            // profile has marked watched, so a season with 10 episodes and 3 watched reports 3 of
            // 10.
            var counts = await db.Items.AsNoTracking()
                .Where(e => e.ShowId == id && e.Type == ItemType.Episode)
                .GroupBy(e => e.ParentId)
                .Select(g => new
                {
                    g.Key,
                    Total = g.Count(),
                    Watched = g.Count(e => db.Progress.Any(p => p.ProfileId == userId && p.ItemId == e.Id && p.Watched))
                })
                .ToDictionaryAsync(x => x.Key!.Value, ct);
            seasons = seasonItems.Select(s =>
            {
                // A season with no episodes has no entry and reports 0 watched of 0.
                var count = counts.GetValueOrDefault(s.Id);
                return new
                {
                    id = s.Id,
                    title = s.Title,
                    seasonNumber = s.SeasonNumber,
                    poster = s.Poster,
                    year = s.Year,
                    watched = count?.Watched ?? 0,
                    total = count?.Total ?? 0
                };
            });
            nextUp = await ResolveContinueItemAsync(db, userId, item, ct);
        }
        else if (item.Type == ItemType.Season)
        {
            // Every child of the season is returned in episode-number order, whatever its type.
            List<MediaItem> seasonEpisodes = await db.Items.AsNoTracking().Where(i => i.ParentId == id)
                .OrderBy(i => i.EpisodeNumber)
                .ToListAsync(ct);
            seasons = await ToCardsAsync(db, userId, seasonEpisodes, ct, false);
        }
        Card? nextEpisodeCard = null;
        if (item.Type == ItemType.Episode)
        {
            MediaItem? nextEpisode = await NextEpisodeAsync(db, item, ct);
            if (nextEpisode != null)
            {
                nextEpisodeCard = (await ToCardsAsync(db, userId, [nextEpisode], ct, false))[0];
            }
        }
        bool playable;
        object? files = null;
        // Only these five types carry files; shows, seasons and other containers report playable
        // false and no files.
        switch (item.Type)
        {
            case ItemType.Movie:
            case ItemType.Episode:
            case ItemType.MusicVideo:
            case ItemType.Video:
            case ItemType.Extra:
                playable = true;
                break;
            default:
                playable = false;
                break;
        }
        if (playable)
        {
            // Files are listed from the tallest video height down.
            List<MediaFile> itemFiles = await db.Files.AsNoTracking().Where(f => f.ItemId == id)
                .OrderByDescending(f => f.Height)
                .ToListAsync(ct);
            files = itemFiles.Select(f => new
            {
                id = f.Id,
                path = f.Path,
                sizeBytes = f.Size,
                durationSeconds = f.DurationSeconds,
                container = f.Container,
                width = f.Width,
                height = f.Height,
                audioTracks = (JsonSerializer.Deserialize<List<AudioStream>>(f.AudioJson ?? "[]", LibraryScanner.Json) ?? []).Select(a => new
                {
                    index = a.Index,
                    language = a.Language,
                    channels = a.Channels,
                    codec = a.Codec
                }),
                subtitles = (JsonSerializer.Deserialize<List<SubtitleStream>>(f.SubtitlesJson ?? "[]", LibraryScanner.Json) ?? []).Select(s => new
                {
                    language = s.Language,
                    forced = s.Forced,
                    format = s.Codec
                })
            });
        }
        return Ok(new
        {
            identifier = card,
            libraryId = item.LibraryId,
            originalTitle = item.OriginalTitle,
            tagline = item.Tagline,
            releaseDate = item.ReleaseDate,
            studio = (item.Studio ?? container?.Studio),
            imdb = new
            {
                rating = item.ImdbRating,
                votes = item.ImdbVotes,
                rt = item.RottenTomatoes,
                meta = item.Metacritic,
                tmdb = item.TmdbRating
            },
            imdbId = item.ImdbId ?? container?.ImdbId,
            tmdbId = item.TmdbId,
            metadataState = item.MetadataState,
            cast = cast,
            container = (container == null ? null : new
            {
                id = container.Id,
                title = container.Title,
                poster = container.Poster,
                backdrop = container.Backdrop,
                logo = container.Logo,
                year = container.Year
            }),
            parentId = (item.Type == ItemType.Episode ? item.ParentId : new Guid?()),
            resumeSeconds = (progress != null && progress.PositionSeconds >= 60 ? progress.PositionSeconds : 0d),
            inWatchlist = inWatchlist,
            watchlists = watchlists.Select(l => l.Id),
            following = followed,
            watched = progress?.PlayCount ?? 0,
            seasons = seasons,
            nextUp = nextUp,
            parent = nextEpisodeCard,
            files = files
        });
    }
}
