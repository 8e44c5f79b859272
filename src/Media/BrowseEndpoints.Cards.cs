/*
 * Builds display cards for a page of media items as seen by one profile, running each lookup once
 * for the whole page instead of once per item. It loads the profile's progress, counts unwatched
 * episodes for shows and seasons, and gathers album children plus pictures from albums nested one
 * level down. It also collects file dimensions and dynamic range for movies, episodes and shows,
 * and fetches parent shows for their titles. All of these land in dictionaries and lists that the
 * final projection reads by item id, so the cards come out in the same order as the input items.
 */
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Media;

public static partial class BrowseEndpoints
{
    /// <summary>
    /// The userId is matched against Progress.ProfileId. Passing includeQuality as false skips both
    /// file queries, so every card then has a null Resolution and DynamicRange.
    /// </summary>
    public static async Task<List<Card>> ToCardsAsync(this Marquee.Server.Data.MarqueeDb db, Guid userId,
        List<Marquee.Server.Data.MediaItem> items, CancellationToken ct, bool includeQuality = true)
    {
        // Returning early on an empty page skips every query below.
        if (items.Count == 0) return new();

        var ids = items.Select(i => i.Id).ToList();

        // Progress
        var progress = await db.Progress.AsNoTracking()
            .Where(p => p.ProfileId == userId && ids.Contains(p.ItemId))
            .ToDictionaryAsync(p => p.ItemId, ct);

        // Unwatched episodes per show
        var showIds = items.Where(e => e.Type == Marquee.Server.Data.ItemType.Show).Select(e => e.Id).ToList();
        // A show gets a key here only if it has at least one episode in a season above 0 with no
        // watched Progress row for this profile. Specials in season 0 are never counted, and a
        // fully watched show has no key, so the card later reads 0.
        var unwatched = new Dictionary<Guid, int>();
        if (showIds.Count > 0)
        {
            unwatched = await db.Items.AsNoTracking()
                .Where(e => e.Type == Marquee.Server.Data.ItemType.Episode
                         && e.ShowId != null
                         && showIds.Contains(e.ShowId!.Value)
                         && e.SeasonNumber > 0
                         && !db.Progress.Any(p => p.ProfileId == userId && p.ItemId == e.Id && p.Watched))
                .GroupBy(e => e.ShowId!.Value)
                .Select(g => new { g.Key, Count = g.Count() })
                .ToDictionaryAsync(x => x.Key, x => x.Count, ct);
        }

        // Unwatched episodes per season
        var seasonIds = items.Where(e => e.Type == Marquee.Server.Data.ItemType.Season).Select(e => e.Id).ToList();
        // Season counts are grouped by the episode's ParentId and have no season-number filter, so
        // season 0 counts its own episodes.
        if (seasonIds.Count > 0)
        {
            var seasonCounts = await db.Items.AsNoTracking()
                .Where(e => e.Type == Marquee.Server.Data.ItemType.Episode
                         && e.ParentId != null
                         && seasonIds.Contains(e.ParentId!.Value)
                         && !db.Progress.Any(p => p.ProfileId == userId && p.ItemId == e.Id && p.Watched))
                .GroupBy(e => e.ParentId!.Value)
                .Select(g => new { g.Key, Count = g.Count() })
                .ToDictionaryAsync(x => x.Key, x => x.Count, ct);
            // Seasons and shows share one dictionary keyed by item id, which lets the projection
            // read both kinds with a single lookup.
            foreach (var (k, v) in seasonCounts) unwatched[k] = v;
        }

        // Album children and posters from nested albums
        var albumIds = items.Where(i => i.Type == Marquee.Server.Data.ItemType.Album).Select(i => i.Id).ToList();
        // This fetches every direct child of the page's albums, including sub-albums and children
        // without a poster. An empty album gets no group, so its card falls back to the album's
        // own TakenAtUtc and has null Count and Albums.
        var albumChildren = albumIds.Count == 0
            ? new()
            : await db.Items.AsNoTracking()
                .Where(c => c.ParentId != null && albumIds.Contains(c.ParentId!.Value))
                .Select(c => new { Parent = c.ParentId!.Value, c.Type, c.Poster, c.TakenAtUtc })
                .ToListAsync(ct);
        var albumGroups = albumChildren
            .GroupBy(x => x.Parent)
            .ToDictionary(g => g.Key, g => g.ToList());

        // The page's album ids that contain at least one album. The next query fetches those nested
        // albums.
        var albumsWithSubAlbums = albumChildren.Where(x => x.Type == Marquee.Server.Data.ItemType.Album)
            .Select(x => x.Parent).Distinct().ToList();
        // Maps each page album to pictures from its sub-albums. Each sub-album contributes at most
        // 8, ordered oldest first, and undated ones sort last because false orders before true.
        var nested = new Dictionary<Guid, List<(Marquee.Server.Data.ItemType Type, string? Poster, DateTime? TakenAt)>>();
        if (albumsWithSubAlbums.Count > 0)
        {
            var children = await db.Items.AsNoTracking()
                .Where(a => a.Type == Marquee.Server.Data.ItemType.Album && a.ParentId != null && albumsWithSubAlbums.Contains(a.ParentId!.Value))
                .Select(a => new { a.Id, Parent = a.ParentId!.Value })
                .ToListAsync(ct);
            var subAlbumIds = children.Select(i => i.Id).ToList();
            // Only photos and videos with a poster can serve as covers from a sub-album.
            var subAlbumPictures = await db.Items.AsNoTracking()
                .Where(c => (c.Type == Marquee.Server.Data.ItemType.Photo || c.Type == Marquee.Server.Data.ItemType.Video)
                         && c.Poster != null && c.ParentId != null && subAlbumIds.Contains(c.ParentId!.Value))
                .Select(c => new { Album = c.ParentId!.Value, c.Type, c.Poster, c.TakenAtUtc })
                .ToListAsync(ct);
            foreach (var sub in children)
            {
                if (!nested.TryGetValue(sub.Parent, out var list)) nested[sub.Parent] = list = new();
                list.AddRange(subAlbumPictures.Where(x => x.Album == sub.Id)
                    .OrderBy(x => x.TakenAtUtc == null).ThenBy(x => x.TakenAtUtc)
                    .Take(8).Select(x => (x.Type, x.Poster, x.TakenAtUtc)));
            }
        }

        // Picture quality from the items' own files
        var videoIds = !includeQuality
            ? new List<Guid>()
            : items.Where(i => i.Type == Marquee.Server.Data.ItemType.Movie || i.Type == Marquee.Server.Data.ItemType.Episode).Select(i => i.Id).ToList();
        // Movies and episodes add rows from their own files, and shows add rows from their
        // episodes' files. An item can therefore have several rows, or none.
        var quality = new List<(Guid ItemId, int? Width, int? Height, string? HDR)>();
        if (videoIds.Count > 0)
        {
            var direct = await db.Files.AsNoTracking()
                .Where(f => videoIds.Contains(f.ItemId))
                .Select(f => new { f.ItemId, f.Width, f.Height, f.DynamicRange }).ToListAsync(ct);
            quality.AddRange(direct.Select(f => (f.ItemId, f.Width, f.Height, f.DynamicRange)));
        }

        // Show quality from the files of its episodes.
        if (includeQuality && showIds.Count > 0)
        {
            // This joins every file whose item carries one of the page's show ids, whatever that
            // item's type.
            var episodeShowFiles = await db.Files.AsNoTracking()
                .Join(db.Items, f => f.ItemId, e => e.Id, (f, e) => new { f, e })
                .Where(x => x.e.ShowId != null && showIds.Contains(x.e.ShowId!.Value))
                .Select(x => new { Show = x.e.ShowId!.Value, x.f.Width, x.f.Height, x.f.DynamicRange })
                .ToListAsync(ct);
            quality.AddRange(episodeShowFiles.Select(x => (x.Show, x.Width, x.Height, x.DynamicRange)));
        }

        // Parent shows are loaded only so that movie and episode cards can carry the show's title.
        var parentShows = items.Where(e => (e.Type == Marquee.Server.Data.ItemType.Movie || e.Type == Marquee.Server.Data.ItemType.Episode) && e.ShowId != null)
            .Select(e => e.ShowId!.Value).Distinct().ToList();
        var shows = parentShows.Count == 0
            ? new Dictionary<Guid, Marquee.Server.Data.MediaItem>()
            : await db.Items.AsNoTracking().Where(s => parentShows.Contains(s.Id)).ToDictionaryAsync(s => s.Id, ct);

        return items.Select(e =>
        {
            var p = progress.GetValueOrDefault(e.Id);
            // The first matching row wins, so for a show it is whichever episode file came back
            // first. With no rows, the default tuple leaves every quality field null.
            var q = quality.FirstOrDefault(q => q.ItemId == e.Id);
            var own = albumGroups.GetValueOrDefault(e.Id);
            // The rating prefers IMDb and falls back to TMDb. Progress is 0 when there is no row
            // or the duration is 0, and a position past the end is capped at 1.
            return new Card(e.Id, e.Type, e.Title, e.Year, e.Poster, e.Backdrop, e.Still, e.ImdbRating ?? e.TmdbRating,
                p is { DurationSeconds: > 0 } ? Math.Min(1, p.PositionSeconds / p.DurationSeconds) : 0, p?.Watched ?? false,
                e.Type == Marquee.Server.Data.ItemType.Show || e.Type == Marquee.Server.Data.ItemType.Season
                    ? unwatched.GetValueOrDefault(e.Id) : null,
                e.ShowId != null && shows.TryGetValue(e.ShowId.Value, out var s) ? s.Title : null,
                e.SeasonNumber, e.EpisodeNumber, e.ShowId, e.AddedAtUtc, e.Overview, e.RuntimeMinutes, e.ContentRating, e.Genres)
            {
                Logo = e.Logo,
                Artist = e.Artist,
                Place = e.Place,
                // An album spans the dates of its own photos and videos.
                TakenAtUtc = own is null ? e.TakenAtUtc : own.Min(x => x.TakenAtUtc),
                TakenUntil = own?.Max(x => x.TakenAtUtc) is { } until ? DateOnly.FromDateTime(until) : null,
                Count = own?.Count(x => x.Type != Marquee.Server.Data.ItemType.Album),
                Albums = own?.Count(x => x.Type == Marquee.Server.Data.ItemType.Album),
                // The album's own posters first, oldest first, then those of its nested albums.
                Covers = own is null && !nested.ContainsKey(e.Id) ? null
                    : (own ?? []).Where(x => x.Type != Marquee.Server.Data.ItemType.Album && x.Poster != null)
                        .OrderBy(x => x.TakenAtUtc == null).ThenBy(x => x.TakenAtUtc).Select(x => x.Poster!)
                        .Concat(nested.GetValueOrDefault(e.Id)?.Where(x => x.Poster != null).Select(x => x.Poster!) ?? [])
                        .Take(4).ToList(),
                Resolution = q.Height is null ? null : MediaTags.Resolution(q.Width, q.Height),
                DynamicRange = q.HDR,
            };
        }).ToList();
    }
}
