/*
 * Records a server-side play of a music track for the signed-in profile. MarkPlayed finds the
 * track through the caller's visibility filter, looks up the parent item's title and the file
 * duration, clamps the reported seconds, and adds one PlayRecord stamped with the device, client
 * address and user agent. It replies 404 or 204.
 */
using System.Security.Claims;
using Marquee.Server.Auth;
using Marquee.Server.Data;
using Marquee.Server.Infrastructure;
using Marquee.Server.Playback;
using Microsoft.EntityFrameworkCore;
using AccessClaims = Marquee.Server.Groups.AccessClaims;

namespace Marquee.Server.Music;

public static partial class MusicEndpoints
{
    // ------------------------------------------------------------------
    // Server-side "Played" for a track
    // ------------------------------------------------------------------

    static async Task<IResult> MarkPlayed(Guid id, PlayedRequest req, MarqueeDb db, ClaimsPrincipal principal,
        HttpContext http, CancellationToken ct)
    {
        // Access is decided by the Visible filter, so a track the caller may not see gets the same
        // 404 as an id that does not exist or is not a track.
        MediaItem? track = await Visible(db, AccessClaims.Access(principal))
            .FirstOrDefaultAsync(i => i.Id == id && i.Type == ItemType.Track, ct);
        if (track is null) return Results.NotFound();

        // The title of the artist the track is filed under is the fallback when the track has no artist.
        string? artistTitle = track.ShowId is { } s
            ? await db.Items.AsNoTracking().Where(i => i.Id == s).Select(i => i.Title).FirstOrDefaultAsync(ct)
            : null;
        // A missing file row or a null duration becomes 0.
        double duration = await db.Files.AsNoTracking().Where(f => f.ItemId == id).Select(f => f.DurationSeconds).FirstOrDefaultAsync(ct) ?? 0;

        DateTime now = DateTime.UtcNow;
        // The cap allows 5 seconds of slack over the duration. With a 200-second file, 300 becomes
        // 205, and with no known duration the cap is 6.
        double seconds = Math.Clamp(req.Seconds, 0, Math.Max(duration, 1) + 5);
        string device = req.Device is { } d ? d[..Math.Min(d.Length, 100)] : "Browser";

        System.Net.IPAddress? ip = http.Connection.RemoteIpAddress;
        if (ip is not null && ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        // The start time is set back by the clamped seconds, so StartedAtUtc plus WatchedSeconds
        // equals LastSeenUtc.
        db.Plays.Add(new PlayRecord
        {
            UserId = AuthHelpers.UserId(principal)!.Value, ProfileId = AuthHelpers.ProfileId(principal)!.Value,
            ItemId = track.Id, ShowId = track.ShowId,
            LibraryId = track.LibraryId, ItemType = ItemType.Track, Title = track.Title, ShowTitle = track.Artist ?? artistTitle,
            SeasonNumber = track.SeasonNumber, EpisodeNumber = track.EpisodeNumber,
            StartedAtUtc = now.AddSeconds(-seconds), LastSeenUtc = now,
            WatchedSeconds = seconds, PositionSeconds = seconds, DurationSeconds = duration,
            Completed = req.Completed, Method = PlaybackMethod.DirectPlay,
            Device = device,
            IpAddress = ip?.ToString(),
            Remote = ip is not null && !NetworkAddress.IsLocal(ip),
            Client = UserAgent.Describe(http.Request.Headers.UserAgent.ToString()),
        });
        await db.SaveChangesAsync(ct);
        return Results.NoContent();
    }
}
