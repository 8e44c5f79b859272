using System.Security.Claims;
using Marquee.Server.Auth;
using Marquee.Server.Data;
using Marquee.Server.Infrastructure;
using Marquee.Server.Playback;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Listen;

/// <summary>Player heartbeats and continue-listening. Progress lives beside movies' in the
/// profile-scoped track, so a book queued on one device resumes on any of them.</summary>
public static partial class ListenEndpoints
{
    /// <summary>Save the position and log the listen. Heartbeats within 15 minutes of the
    /// last one extend that session instead of opening a new one, so the history reads as
    /// the listens they were rather than a pile of short plays made of pause/resume.</summary>
    internal static async Task SaveProgressAsync(MarqueeDb db, ClaimsPrincipal principal, MediaItem item, ProgressRequest req, HttpContext http, CancellationToken ct)
    {
        var profileId = principal.ProfileId()!.Value;
        var duration = await DurationAsync(db, item, ct);
        // With no known duration (zero or less) the position has no upper bound, so only negative
        // values are clipped.
        var position = Math.Clamp(req.Position, 0, duration > 0 ? duration : double.MaxValue);
        // An explicit Finished from the client wins; otherwise reaching within FinishedWithin of a
        // known end counts as finished.
        var finished = req.Finished ?? (duration > 0 && position >= duration - FinishedWithin);
        var now = DateTime.UtcNow;

        var progress = await db.Progress.FirstOrDefaultAsync(x => x.ProfileId == profileId && x.ItemId == item.Id, ct);
        if (progress is null) { progress = new PlaybackProgress { ProfileId = profileId, ItemId = item.Id }; db.Progress.Add(progress); }

        // Listening to the end is a re-listen, same as a movie marked watched again — but
        // passing back over it isn't, so this fires while live and not on later heartbeats.
        if (finished && !progress.Watched) progress.PlayCount++;
        progress.Watched = finished;
        // A finished item goes back to zero, so the next play starts from the beginning.
        progress.PositionSeconds = finished ? 0 : position;
        progress.DurationSeconds = duration;
        progress.UpdatedAtUtc = now;
        progress.HiddenFromContinue = false;
        // An empty or missing device keeps the stored one; longer names are cut to 100 characters.
        progress.Device = req.Device is { Length: > 0 } d ? d[..Math.Min(100, d.Length)] : progress.Device;

        // One heartbeat adds at most 300 seconds of listening, and a negative or missing value
        // adds none.
        var listened = Math.Clamp(req.Listened ?? 0, 0, 300);
        if (listened > 0)
        {
            var since = now.AddMinutes(-15);
            var session = await db.Plays
                .Where(r => r.ProfileId == profileId && r.ItemId == item.Id && r.LastSeenUtc >= since)
                .OrderByDescending(r => r.LastSeenUtc)
                .FirstOrDefaultAsync(ct);
            if (session is null)
            {
                var showTitle = item.ShowId is { } sid
                    ? await db.Items.AsNoTracking().Where(i => i.Id == sid).Select(i => i.Title).FirstOrDefaultAsync(ct)
                    : null;
                // A book's file lies on its parts; a relayed episode has none and plays as it is.
                var file = await db.Files.AsNoTracking().FirstOrDefaultAsync(f => f.ItemId == item.Id
                    || db.Items.Any(p => p.Id == f.ItemId && p.ParentId == item.Id), ct);
                var remote = http.Connection.RemoteIpAddress;
                // IPv4 clients reaching a dual-stack socket are normalised so the stored address
                // and the local check see plain IPv4.
                if (remote is not null && remote.IsIPv4MappedToIPv6) remote = remote.MapToIPv4();
                // The start is backdated by the first heartbeat's listening: 30 seconds reported
                // at 12:00:30 starts the session at 12:00:00.
                session = new PlayRecord
                {
                    UserId = principal.UserId()!.Value, ProfileId = profileId, ItemId = item.Id,
                    ShowId = item.ShowId, LibraryId = item.LibraryId, ItemType = item.Type,
                    Title = item.Title,
                    // Episodes fall back to the show's title; audiobooks fall back to the author.
                    ShowTitle = item.Type == ItemType.Audiobook ? item.Artist : showTitle,
                    StartedAtUtc = now.AddSeconds(-listened),
                    // Direct-play or transcode is the audio formats’ actual caveat, and unlike
                    // a playback's seek mode it's knowable before anyone presses play.
                    Method = file is null || Music.MusicEndpoints.PlaysDirectly(file)
                        ? PlaybackMethod.DirectPlay : PlaybackMethod.Transcode,
                    Device = progress.Device ?? "Browser",
                    IpAddress = remote?.ToString(), Remote = remote is not null && !NetworkAddress.IsLocal(remote),
                    Client = UserAgent.Describe(http.Request.Headers.UserAgent.ToString())
                };
                db.Plays.Add(session);
            }
            session.WatchedSeconds += listened;
            session.LastSeenUtc = now;
            session.PositionSeconds = position;
            session.DurationSeconds = duration;
            // Once a session has reached the end it stays completed, even if later heartbeats in
            // it are not finished.
            session.Completed |= finished;
        }
        await db.SaveChangesAsync(ct);
    }
}
