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

public static partial class MusicEndpoints
{

    /// <summary>Log a play for the recommender — and, when signed in, for the signed-in
    /// user's own listening history. Anonymous calls are still accepted.</summary>
    static async Task<IResult> PlayedAsync(
        Guid id, PlayedRequest? req, ClaimsPrincipal principal,
        MarqueeDb db, HttpContext http, CancellationToken ct)
    {
        // Must be a track that's actually visible to the caller — the same access gate the
        // other music endpoints apply, so a user can't credit plays to something hidden from them.
        var track = await Visible(db, principal.Access()).FirstOrDefaultAsync(i => i.Id == id && i.Type == ItemType.Track, ct);
        if (track is null) return Results.NotFound();

        // The same normalised artist goes into the play event and the history row.
        var artist = TrackCommon.Norm(track.Artist);
        // Anonymous callers get null here, so they log the play event but get no history row.
        var uid = principal.Identity?.IsAuthenticated == true ? principal.UserId() : (Guid?)null;

        // Always log the play event — that is the global, all-visitors recommender signal.
        db.MusicPlays.Add(new MusicPlay
        {
            ItemId = track.Id, Artist = artist,
            CardId = req?.CardId is > 0 ? req.CardId : null,
            Ip = http.Connection.RemoteIpAddress?.ToString(),
            Ua = http.Request.Headers.UserAgent.ToString(),
        });

        // Additionally, for a signed-in user, fold the play into that user's own music history.
        if (uid is Guid u)
        {
            // One history row per user and track: the first play creates it with Plays = 1, and
            // later plays only bump Plays and LastPlayedUtc, keeping the Artist stored at the
            // first play.
            var h = await db.UserMusicHistory.FirstOrDefaultAsync(r => r.UserId == u && r.ItemId == track.Id, ct);
            if (h is null)
                db.UserMusicHistory.Add(new UserMusicHistory { UserId = u, ItemId = track.Id, Artist = artist, Plays = 1, LastPlayedUtc = DateTime.UtcNow });
            else { h.Plays++; h.LastPlayedUtc = DateTime.UtcNow; }
        }

        // One save writes both the play event and any history change.
        await db.SaveChangesAsync(ct);
        return Results.Ok();
    }
}
