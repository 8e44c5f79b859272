using System.Security.Claims;
using Marquee.Server.Auth;
using Marquee.Server.Data;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Playback;

// "Has this ever happened?" logging for playback trouble. A client POSTs a report the moment
// something looks wrong (black picture, a fallback that didn't recover, a file it can't decode at
// all). The server keeps the newest reports and lists them to admins, so nobody has to reproduce
// the problem in front of whoever can read the logs.
public static class PlaybackProblemEndpoints
{
    // How many reports to keep. Plenty for a household's worth of "it happened again". Reports
    // age out by count rather than by date, because a stale report is exactly as useful as a fresh
    // one when all you're trying to tell is whether the bug is still alive.
    internal const int Keep = 1_000;

    public static void MapPlaybackProblemEndpoints(this RouteGroupBuilder api)
    {
        api.MapPost("/playback/problems", Add);
    }

    /// <summary>
    /// Listing is mapped only on the admin group, because it returns usernames.
    /// </summary>
    public static void MapPlaybackProblemAdminEndpoints(this RouteGroupBuilder admin)
    {
        admin.MapGet("/playback/problems", List);
    }

    internal static async Task<IResult> Add(Report r, ClaimsPrincipal principal, MarqueeDb db, CancellationToken ct)
    {
        // Kind is the only required field, and whitespace-only is rejected too. That is why
        // Clip(r.Kind, 32)! below cannot return null.
        if (string.IsNullOrWhiteSpace(r.Kind)) return Results.BadRequest();

        // Detail is capped at Keep characters, so changing Keep also changes that cap.
        db.PlaybackProblems.Add(new PlaybackProblem
        {
            // The auth middleware guarantees a valid token before we get here, so this cannot be null.
            UserId = AuthHelpers.UserId(principal)!.Value,
            ProfileId = AuthHelpers.ProfileId(principal),
            ItemId = r.ItemId,
            FileId = r.FileId,
            Title = Clip(r.Title, 400) ?? "",
            Kind = Clip(r.Kind, 32)!,
            Device = Clip(r.Device, 100) ?? "",
            Platform = Clip(r.Platform, 32) ?? "",
            AppVersion = Clip(r.AppVersion, 32),
            Method = Clip(r.Method, 16),
            VideoCodec = Clip(r.VideoCodec, 32),
            Width = r.Width,
            Height = r.Height,
            Decoder = Clip(r.Decoder, 32),
            DroppedFrames = r.DroppedFrames,
            TotalFrames = r.TotalFrames,
            Action = Clip(r.Action, 32),
            Detail = Clip(r.Detail, Keep),
        });
        await db.SaveChangesAsync(ct);

        // Trim to the newest Keep reports.
        var old = await db.PlaybackProblems.OrderByDescending(p => p.AtUtc).Skip(Keep).Select(p => p.Id).ToListAsync(ct);
        // Trim only after saving, so the new report counts among the newest Keep. For example,
        // with 1,000 stored, the 1,001st save leaves one id past Skip, and that oldest row is
        // deleted. ExecuteDeleteAsync runs straight against the database and does not go through
        // the change tracker. If the trim fails, the new report stays saved.
        if (old.Count > 0) await db.PlaybackProblems.Where(p => old.Contains(p.Id)).ExecuteDeleteAsync(ct);

        return Results.NoContent();
    }

    internal static async Task<IResult> List(MarqueeDb db, CancellationToken ct, int take = 200)
    {
        // take is clamped so that 0 becomes 1 and 5000 becomes 1000. No more than Keep rows exist
        // after trimming anyway.
        var rows = await db.PlaybackProblems.AsNoTracking().OrderByDescending(p => p.AtUtc)
            .Take(Math.Clamp(take, 1, Keep)).ToListAsync(ct);
        // A report whose user is no longer in Users lists user as null.
        var users = await db.Users.AsNoTracking().Select(u => new { u.Id, u.Username }).ToDictionaryAsync(u => u.Id, u => u.Username, ct);
        // No EF entity crosses this boundary: a report row carries nothing beyond the username.
        return Results.Ok(rows.Select(p => new
        {
            id = p.Id, at = p.AtUtc, itemId = p.ItemId, fileId = p.FileId, title = p.Title, p.Kind, p.Device, p.Platform, p.AppVersion,
            p.Method, p.VideoCodec, p.Width, p.Height, p.Decoder, p.DroppedFrames, p.TotalFrames, p.Action, p.Detail,
            user = users.GetValueOrDefault(p.UserId),
        }));
    }

    // Whatever the client sends is untrusted, and these land in a database. Bound every string so a
    // confused or hostile client can't fill the disk one 10 MB exception message at a time.
    internal static string? Clip(string? s, int max) => s is null ? null : s.Length > max ? s[..max] : s;

    // The fields a player sends up. Every one of them is untrusted; the handler bounds and clips them.
    public sealed record Report(
        Guid? ItemId, Guid? FileId, string? Title, string? Kind, string? Device, string? Platform, string? AppVersion,
        string? Method, string? VideoCodec, int? Width, int? Height, string? Decoder, int? DroppedFrames, int? TotalFrames,
        string? Action, string? Detail);
}
