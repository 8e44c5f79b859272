using System.Security.Claims;
using System.IO;
using Marquee.Server.Data;
using Marquee.Server.Groups;
using Marquee.Server.Media;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Net.Http.Headers;

namespace Marquee.Server.Music;

/// <summary>Music-library browsing and audio streaming for the Marquee client.</summary>
public static partial class MusicEndpoints
{
    /// <summary>Stream audio. Formats that play directly are served straight from the
    /// file with HTTP range support; anything else is transcoded on the fly from the
    /// requested position.</summary>
    static async Task<IResult> StreamAsync(
        Guid id, double? t, bool? original, ClaimsPrincipal principal,
        MarqueeDb db, NetworkShareConnector shares, FfmpegTools tools, HttpContext http, CancellationToken ct)
    {
        // Only tracks visible to the caller's access level can be streamed.
        var track = await Visible(db, principal.Access()).FirstOrDefaultAsync(i => i.Id == id && i.Type == ItemType.Track, ct);
        // An unknown or hidden track and a track with no file row both end in the same 404 below.
        var file = track is null ? null : await db.Files.AsNoTracking().FirstOrDefaultAsync(f => f.ItemId == track.Id, ct);
        if (file is null) return Results.NotFound();

        // Reconnect the volume if needed before serving, so a dropped share session
        // doesn't make this look like a missing file.
        await shares.EnsureConnectedAsync(file.Path, ct);
        // If the file is still absent after reconnecting, it is reported as not found.
        if (!File.Exists(file.Path)) return Results.NotFound();

        // The original file was asked for, or the format plays directly — stream it verbatim.
        if (original == true || PlaysDirectly(file))
            return Results.File(file.Path, MimeOf(file.Path), enableRangeProcessing: true);

        // Otherwise transcode from the position the client started at (0 for a fresh play).
        await TranscodeAsync(tools, file.Path, Math.Max(0, t ?? 0), http, ct);
        // Results.Empty writes no body of its own, so the response is whatever TranscodeAsync put
        // on http.
        return Results.Empty;
    }
}
