/*
 * Maps music routes for search, streaming one track and reporting a play, along with helpers built
 * on one visibility filter. Each route first narrows items through Visible, so episodes, items the
 * caller cannot read and, without adult access, adult items never match. Search returns hits
 * grouped by music library. Streaming finds the track's library, then either hands the file to the
 * transcoder or serves it with range support. The played route records playback for the user
 * stored on the request. TracksAsync builds track DTOs and joins play state from a second lookup.
 */
using System.Security.Claims;
using Marquee.Server.Data;
using Marquee.Server.Media;
using Marquee.Server.Transcode;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Music;

public static partial class MusicEndpoints
{
    // Routes and helpers written against another data model (moved here unchanged; not built).
    static void MapOtherModelRoutes(RouteGroupBuilder music)
    {
        music.MapGet("/search", async (string q, ClaimsPrincipal principal, MarqueeDb db, CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(q)) return Results.BadRequest();
            // Backslash is escaped first, so the escapes added for % and _ are not doubled;
            // "50%_off" becomes "%50\%\_off%", a substring match with \ as the escape character.
            var like = "%" + q.Trim().Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
            // LIKE is case-insensitive for ASCII in SQLite.
            var raw = await Visible(db, principal.Access())
                .Where(i => EF.Functions.Like(i.Title, like, "\\") || (i.Artist != null && EF.Functions.Like(i.Artist, like, "\\")) ||
                            i.Album != null && EF.Functions.Like(i.Album, like, "\\"))
                .Select(i => new { i.LibraryId, i.Id, i.Title, i.Artist, i.Album, i.AddedAtUtc })
                .Take(48).ToListAsync(ct);
            // At most 48 hits are grouped by library, and hits without a LibraryId are dropped.
            var tracks = raw.Where(i => i.LibraryId is Guid).GroupBy(i => i.LibraryId!.Value)
                .ToDictionary(g => g.Key, g => g.Select(x => new { x.Id, x.Title, x.Artist, x.Album, x.AddedAtUtc }).ToList());
            // Only enabled music libraries that have at least one hit are returned, each as its id
            // L with its hits under pages.
            var libs = await db.Libraries.AsNoTracking().Where(l => l.Kind == Marquee.Server.Data.LibraryKind.Music && l.Enabled && tracks.Keys.Contains(l.Id)).ToListAsync(ct);
            return Results.Ok(libs.Select(l => new { L = l.Id, pages = tracks.GetValueOrDefault(l.Id, new()) }));
        }).RequireAuthorization();

        // Per-track stream (plays audio) + play-count reporting.
        music.MapGet("/tracks/{id:guid}/stream", async (Guid id, double? start, bool? transcode,
            ClaimsPrincipal principal, MarqueeDb db, NetworkShareConnector connector, FfmpegTools ffmpeg, Microsoft.AspNetCore.Http.HttpContext http, CancellationToken ct) =>
        {
            var track = await Visible(db, principal.Access())
                .FirstOrDefaultAsync(t => t.Id == id && t.Type == Marquee.Server.Data.ItemType.Track, ct);
            // A missing track, or one with no file path, returns 404, as does a library that
            // cannot be found or a file the connector cannot probe.
            if (track is null || track.FilePath is null) return Results.NotFound();
            var lib = track.LibraryId is Guid lid ? await db.Libraries.AsNoTracking().FirstOrDefaultAsync(l => l.Id == lid, ct) : null;
            if (lib is null || !connector.TryProbe(lib.Path, track.FilePath, out var size)) return Results.NotFound();
            var wantMp3 = transcode is true;
            // With ?transcode=true the MP3 output is used, and otherwise the general transcode
            // output is used.
            var output = wantMp3 ? MediaTranscoder.Mp3Output : MediaTranscoder.TranscodeOutput;
            // Transcoding needs ffmpeg. It happens when MP3 was asked for or when the file name is
            // one MediaTranscoder marks for transcoding. The start position defaults to 0 seconds.
            if (ffmpeg.IsAvailable && (wantMp3 || MediaTranscoder.IsTranscodeName(track.FilePath)))
            {
                return MediaTranscoder.ServeTranscoded(http, ffmpeg, track.LibraryId!.Value, track.FilePath, size, output, ct, MediaTranscoder.Bitrate, start: start ?? 0);
            }
            // Track file — read it directly.
            if (!new FileExtensionContentTypeProvider().TryGetContentType(track.FilePath, out var contentType))
                contentType = "application/octet-stream";
            // The file is served with range processing so players can seek. When the track cannot
            // be probed, Stubs.Ok answers instead.
            return connector.TryProbeTrack(track.LibraryId!.Value, track.FilePath)
                ? Results.File(connector.OpenReadTrack(track.LibraryId!.Value, track.FilePath), contentType, enableRangeProcessing: true)
                : Marquee.Server.Media.Stubs.Ok(http);
        }).RequireAuthorization();

        music.MapPost("/tracks/{id:guid}/played", async (Guid id, PlayedRequest req, ClaimsPrincipal principal,
            MarqueeDb db, Microsoft.AspNetCore.Http.HttpContext http, CancellationToken ct) =>
        {
            // The user id is taken from HttpContext.Items under CurrentUserItemsKey, and the cast
            // needs a Guid to have been stored there earlier in the request.
            var userId = (Guid)http.Items[Marquee.Server.Auth.CurrentUserItemsKey]!;
            var track = await Visible(db, principal.Access())
                .FirstOrDefaultAsync(t => t.Id == id && t.Type == Marquee.Server.Data.ItemType.Track, ct);
            if (track is null) return Results.NotFound();
            await Marquee.Server.Playback.PlaybackReporter.RecordPlaybackAsync(db, userId, track, req.Seconds, req.Completed, req.Device, ct);
            return Results.NoContent();
        });
    }

    /// <summary>
    /// Blank input, or JSON that fails to deserialize for any reason, gives null credits instead of
    /// an error.
    /// </summary>
    private static Marquee.Server.Media.Tools.MediaCredits? ParseCredits(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        try { return System.Text.Json.JsonSerializer.Deserialize<Marquee.Server.Media.Tools.MediaCredits>(s); }
        catch { return null; }
    }

    /// <summary>
    /// Read-only query of the items the access can read, excluding episodes; adult items are
    /// removed unless the access allows them.
    /// </summary>
    private static IQueryable<Marquee.Server.Data.MediaItem> Visible(MarqueeDb db, Marquee.Server.Groups.Access access)
    {
        var q = db.ReadableItems(access).AsNoTracking().Where(i => i.Type != Marquee.Server.Data.ItemType.Episode);
        return access.CanSeeAdult ? q : q.Where(i => !i.IsAdult);
    }

    /// <summary>
    /// Rows are ordered by disc, number, then title. Play state comes from a second query over the
    /// same ids, keeping only items played at least once; a track not found there gets 0 plays, no
    /// position or last-played time, and is not a favourite.
    /// </summary>
    private static async Task<List<TrackDto>> TracksAsync(MarqueeDb db, IQueryable<Marquee.Server.Data.MediaItem> q, CancellationToken ct)
    {
        var rows = await q.OrderBy(t => t.Disc).ThenBy(t => t.Number).ThenBy(t => t.Title)
            .Select(t => new
            {
                t.Id, t.ParentId, t.LibraryId, t.Title, t.Year, t.Duration, t.Number, t.Disc, t.Artist, t.Album, t.Poster, t.Credits
            }).ToListAsync(ct);
        var stats = rows.Select(r => r.Id).ToList();
        var played = await db.Items.AsNoTracking().Where(i => stats.Contains(i.Id) && i.PlayCount > 0)
            .ToDictionaryAsync(i => i.Id, ct);
        return rows.Select(t =>
        {
            played.TryGetValue(t.Id, out var st);
            return new TrackDto(t.Id, t.ParentId, t.Title, t.Year, t.Duration, t.Number, t.Disc, t.Artist, t.Album, t.Poster, t.LibraryId,
                st?.PlayCount ?? 0, st?.WatchedPosition, st?.LastPlayedAtUtc, st?.IsFavorite == true,
                InfoLine: TrackDto.ComposeInfo(t.Artist, t.Album, t.Year, t.Duration),
                Credits: ParseCredits(t.Credits));
        }).ToList();
    }
}
