/*
 * Registers admin routes that read and update playback behaviour settings and that force a full
 * segment re-analysis. The update and re-analysis routes clear per-file timestamps across every
 * file row where needed, then wake the segment detector.
 */
using Marquee.Server.Data;
using Marquee.Server.Playback;
using Marquee.Server.Settings;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Media;

public static class SegmentEndpoints
{
    /// <summary>
    /// Extends a route group, so each path here is relative to that group's prefix.
    /// </summary>
    public static void MapSegmentEndpoints(this RouteGroupBuilder admin)
    {
        // Settings → Playback.
        admin.MapGet("/playback/behaviour", async (
            SettingsService settings, MarqueeDb db, SegmentDetector detector, TrickplayGenerator trickplay,
            CancellationToken ct) =>
        {
            return TypedResults.Ok(await settings.GetAsync<PlaybackBehaviourSettings>(ct));
        });

        admin.MapPut("/playback/behaviour", async (PlaybackBehaviourSettings req, SettingsService settings,
            MarqueeDb db, SegmentDetector detector, CancellationToken ct) =>
        {
            // Both ranges are inclusive: episodes 0 to 20, interval 2 to 60 seconds, so an
            // interval of 1 or 61 returns 400 before anything is read or saved.
            if (req.StillWatchingAfterEpisodes is < 0 or > 20)
                return Results.BadRequest(new { error = "invalid_value" });
            if (req.TrickplayIntervalSeconds is < 2 or > 60)
                return Results.BadRequest(new { error = "invalid_value" });

            // The old settings are read before saving because the interval comparison below needs
            // the previous value.
            var before = await settings.GetAsync<PlaybackBehaviourSettings>(ct);

            // A new grid cadence invalidates every previously generated tile set — mark them all for
            // regeneration.
            if (before.TrickplayIntervalSeconds != req.TrickplayIntervalSeconds)
                await db.Files.ExecuteUpdateAsync(u => u.SetProperty(f => f.TrickplayAtUtc, (DateTime?)null), ct);

            await settings.SaveAsync(req, ct);
            detector.Wake();
            return Results.NoContent();
        });

        // "Re-analyse segments": clears every analysed stamp so the detector re-runs the whole library
        // from scratch.
        admin.MapPost("/segments/reanalyse", async (MarqueeDb db, SegmentDetector detector, CancellationToken ct) =>
        {
            // One set-based update with no filter, issued without loading entities, covers every
            // file row.
            await db.Files.ExecuteUpdateAsync(u => u.SetProperty(f => f.SegmentsAnalyzedAtUtc, (DateTime?)null), ct);
            detector.Wake();
            // 202 rather than 204, since the actual analysis happens later after the detector is
            // woken.
            return Results.Accepted();
        });
    }
}
