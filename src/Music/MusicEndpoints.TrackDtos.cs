/*
 * Turns a query of track items into a list of TrackDto, loading each track's parent album and file
 * in one database query, then filtering and shaping the rows in memory.
 */
using System.Text.Json;
using Marquee.Server.Data;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Music
{
    public static partial class MusicEndpoints
    {
        private static async Task<List<TrackDto>> TracksAsync(MarqueeDb db,
            IQueryable<MediaItem> tracks, CancellationToken ct)
        {
            // The album and file lookups are subqueries inside the projection, so everything
            // arrives in one round trip; with no ordering applied, a track with several files gets
            // whichever one the database returns first.
            var rows = await tracks
                .Select(t => new
                {
                    Track = t,
                    Album = db.Items
                        .Where(a => a.Id == t.ParentId)
                        .Select(a => new { a.Title, a.Poster, a.Artist })
                        .FirstOrDefault(),
                    File = db.Files
                        .Where(f => f.ItemId == t.Id)
                        .Select(f => new { f.Path, f.DurationSeconds, f.AudioJson })
                        .FirstOrDefault(),
                })
                .ToListAsync(ct);

            // Tracks with no file are dropped. The album poster wins over the track's own poster.
            // PlaysDirectly sees a MediaFile built from only the path and audio JSON.
            return rows
                .Where(r => r.File != null)
                .Select(r => new TrackDto(
                    r.Track.Id, r.Track.Title, r.Track.Artist,
                    r.Track.ParentId,
                    r.Album?.Title, r.Track.ShowId,
                    r.Album?.Artist,
                    r.Track.SeasonNumber, r.Track.EpisodeNumber,
                    r.File.DurationSeconds, r.Album?.Poster ?? r.Track.Poster, r.Track.Year,
                    PlaysDirectly(new MediaFile { Path = r.File.Path, AudioJson = r.File.AudioJson })))
                .ToList();
        }
    }
}
