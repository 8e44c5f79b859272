using System.Globalization;
using System.Security.Claims;
using Marquee.Server.Auth;
using Marquee.Server.Data;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Profiles;

/// <summary>
/// The child-facing screen-time status, and the parent-controlled daily limit +
/// bedtime window for managed profiles. Times travel in the **server's** local timezone — a
/// school/bedtime rule means the server's wall clock.
/// </summary>
public static class ScreenTimeEndpoints
{
    // ---------------------------------------------------------------- child
    public static IResult BlockedResult(ScreenTimeStatus s) => Results.Json(new
    {
        blocked = "screen_time",
        reason = s?.Blocked,
        allowedAgainLocal = s?.AllowedAgainLocal is { } a ? Local(a) : null,
    }, statusCode: 403);

    /// <summary>
    /// The offset is taken for that local time itself, so a time on the far side of a
    /// daylight-saving change carries its own offset (e.g. 21:00 with +01:00).
    /// </summary>
    private static string Local(DateTime local) =>
        new DateTimeOffset(local, TimeZoneInfo.Local.GetUtcOffset(local)).ToString("yyyy-MM-ddTHH:mm:sszzz",
            CultureInfo.InvariantCulture);

    internal static object Dto(ScreenTimeStatus s) => new
    {
        limited = s.Limited,
        limitMinutes = s.LimitMinutes,
        usedMinutes = s.UsedMinutes,
        remainingMinutes = s.RemainingMinutes,
        blocked = s.Blocked,
        allowedAgainLocal = s.AllowedAgainLocal is { } a1 ? Local(a1) : null,
        stopsAtLocal = s.StopsAtLocal is { } st ? Local(st) : null,
        bedtimeStartsLocal = s.BedtimeStartsLocal is { } bt ? Local(bt) : null,
        extraMinutes = s.ExtraMinutes,
    };

    /// <summary>"HH:mm" from the stored <see cref="TimeOnly"/>, for the parent's edit form.</summary>
    internal static object Settings(Profile p) => new
    {
        weekdayLimitMinutes = p.WeekdayLimitMinutes,
        weekendLimitMinutes = p.WeekendLimitMinutes,
        bedtimeFrom = p.BedtimeFrom?.ToString("HH:mm", CultureInfo.InvariantCulture),
        bedtimeUntil = p.BedtimeUntil?.ToString("HH:mm", CultureInfo.InvariantCulture),
        weekendBedtimeFrom = p.WeekendBedtimeFrom?.ToString("HH:mm", CultureInfo.InvariantCulture),
    };

    /// <summary>The servings the child's "Want more?" ladder offers.</summary>
    public static readonly int[] ExtraChoices = { 15, 30, 60 };

    /// <summary>
    /// What to change for a managed profile: the limits (weekday + weekend) and the bedtime
    /// window (with a separate weekend start).
    /// </summary>
    public sealed record ScreenTimeSettings(int? WeekdayLimitMinutes, int? WeekendLimitMinutes,
        string? BedtimeFrom, string? BedtimeUntil, string? WeekendBedtimeFrom);

    /// <summary>
    /// A screen-time change is a parent taking a decision out of a child's hands — the parent's
    /// PIN is required, the same as unlocking a more-mature session (<see cref="AuthEndpoints"/>).
    /// Either a lift (<paramref name="Bedtime"/>, for tonight) or a granted extra
    /// (<paramref name="Minutes"/>, today only).
    /// </summary>
    public sealed record ExtraRequest(int? Minutes, bool Bedtime, string? Pin);

    // ---------------------------------------------------------------- routes
    public static void MapScreenTimeEndpoints(this RouteGroupBuilder api)
    {
        // the child's own status
        api.MapGet("/screen-time", async (ClaimsPrincipal principal, ScreenTimeService screen, CancellationToken ct) =>
        {
            // This assumes the route requires a signed-in profile; a missing claim throws here.
            var pid = AuthHelpers.ProfileId(principal)!.Value;
            return Results.Ok(Dto(await screen.StatusAsync(pid, ct)));
        });

        // "Want more?" — a child asking for a bit more, PIN-approved by the parent.
        api.MapPost("/screen-time/extra", async (ExtraRequest req, ClaimsPrincipal principal,
                MarqueeDb db, ScreenTimeService screen, CancellationToken ct) =>
        {
            var userId = AuthHelpers.UserId(principal)!.Value;
            var profile = await db.Profiles.FirstAsync(p => p.Id == AuthHelpers.ProfileId(principal), ct);
            var user = await db.Profiles.AsNoTracking().FirstAsync(p => p.Id == userId, ct); // owner
            if (user.PinHash is null) return Results.BadRequest(new { error = "parent_pin_missing" });

            var key = $"profile:{user.Id:N}";
            // The retry check comes before the PIN check, so a throttled key can't test another
            // PIN. The key is the PIN owner's, so failures from every child's request count
            // together.
            if (PinAttempts.RetryAfter(key) is { } wait and > 0) return PinAttempts.TooMany(wait);
            if (!AuthHelpers.VerifyPin(user, req.Pin))
            {
                PinAttempts.Failed(key);
                return Results.Json(new { error = "invalid_pin" }, statusCode: 403);
            }
            // The counter is reset once the PIN matches, even if Grant then rejects the request.
            PinAttempts.Clear(key);

            // Nothing changes on the profile until the PIN has been verified.
            if (Grant(profile, req) is { } problem) return Results.BadRequest(new { error = problem });
            await db.SaveChangesAsync(ct);
            return Results.Ok(Dto(await screen.StatusAsync(profile, ct)));
        }).RequireRateLimiting("auth");

        // settings for the edit form: the limits and the bedtime window
        api.MapGet("/profiles/{id:guid}/screen-time", async (Guid id, HttpContext http, MarqueeDb db,
                ScreenTimeService screen, CancellationToken ct) =>
        {
            var (profile, error) = await ManagedAsync(id, http, db, ct);
            if (error is not null) return error;
            return Results.Ok(new { settings = Settings(profile!), status = Dto(await screen.StatusAsync(profile!, ct)) });
        });

        // the limit and the bedtime window are a parent taking a decision away from the child
        api.MapPut("/profiles/{id:guid}/screen-time", async (Guid id, ScreenTimeSettings req, HttpContext http,
                MarqueeDb db, ScreenTimeService screen, CancellationToken ct) =>
        {
            var (profile, error) = await ManagedAsync(id, http, db, ct);
            if (error is not null) return error;
            // The main profile can never carry a limit or bedtime.
            if (profile!.IsMain) return Results.BadRequest(new { error = "main_profile_unrestricted" });

            // a limit below a few minutes is a lockout, not a limit; up to a full day
            if ((req.WeekdayLimitMinutes is { } m && (m is < 5 or > 1440)) ||
                (req.WeekendLimitMinutes is { } w && (w is < 5 or > 1440)))
                return Results.BadRequest(new { error = "invalid_limit" });

            // There is no ordering check, so a window that crosses midnight (21:00 until 07:00) is
            // accepted.
            if (!TryTime(req.BedtimeFrom, out var from) || !TryTime(req.BedtimeUntil, out var until)
                || !TryTime(req.WeekendBedtimeFrom, out var weekendFrom) || (from is null) != (until is null)
                || (from is not null && from == until))
                return Results.BadRequest(new { error = "invalid_bedtime" });   // "hh:mm", both or neither, not equal

            // This replaces every field: a null limit in the request clears that limit rather than
            // leaving it unchanged.
            profile.WeekdayLimitMinutes = req.WeekdayLimitMinutes;
            profile.WeekendLimitMinutes = req.WeekendLimitMinutes;
            profile.BedtimeFrom = from;
            profile.BedtimeUntil = until;
            // A weekend start on its own means nothing, so it is dropped whenever the weekday
            // window is cleared.
            profile.WeekendBedtimeFrom = from is null ? null : weekendFrom;
            await db.SaveChangesAsync(ct);
            return Results.Ok(new { settings = Settings(profile), status = Dto(await screen.StatusAsync(profile, ct)) });
        });

        // a decision from a profile that may manage others: either a lift — "let them stay up
        // anyway", for tonight only — or extra minutes for today from the ladder (15/30/60)
        api.MapPost("/profiles/{id:guid}/screen-time/extra", async (Guid id, ExtraRequest req, HttpContext http,
                MarqueeDb db, ScreenTimeService screen, CancellationToken ct) =>
        {
            var (profile, error) = await ManagedAsync(id, http, db, ct);
            if (error is not null) return error;
            if (Grant(profile!, req) is { } problem) return Results.BadRequest(new { error = problem });
            await db.SaveChangesAsync(ct);
            return Results.Ok(new { settings = Settings(profile!), status = Dto(await screen.StatusAsync(profile!, ct)) });
        });
    }

    /// <summary>
    /// Applies a bedtime lift (for tonight) or extra minutes (for today) to a profile; null on
    /// success, else an error code. Extra minutes granted on the same day add up, to at most
    /// 10 hours.
    /// </summary>
    private static string? Grant(Profile p, ExtraRequest req)
    {
        // Server-local clock, matching the class rule that bedtime and "today" follow the server's
        // wall clock.
        var now = DateTime.Now;
        if (req.Bedtime)
        {
            // A lift needs a bedtime to lift, so a profile without one gets an error rather than a
            // stored date.
            if (!p.BedtimeFrom.HasValue) return "no_bedtime";
            // When the Bedtime call gives no date, the lift is stored against today's date.
            p.BedtimeLiftedDate = ScreenTimeService.Bedtime(p, now).Item4 ?? DateOnly.FromDateTime(now);
            ScreenTimeService.Forget(p.Id);
            return null;
        }

        // Only the ladder values (15, 30, 60) are accepted, so a request can't name an arbitrary
        // amount.
        if (req.Minutes is not { } minutes || !ExtraChoices.Contains(minutes)) return "invalid_extra";
        var today = DateOnly.FromDateTime(now);
        // Extras granted on the same day add up, capped at 600 minutes (10 hours); an older
        // ExtraDate is replaced, not added to. For example, 590 + 30 gives 600, and yesterday's 60
        // followed by 15 today gives 15.
        p.ExtraMinutes = p.ExtraDate == today ? Math.Min(p.ExtraMinutes + minutes, 600) : minutes;
        p.ExtraDate = today;
        ScreenTimeService.Forget(p.Id);
        return null;
    }

    /// <summary>"HH:mm" → the time of day; blank/null → none. False if it's not that shape.</summary>
    private static bool TryTime(string? value, out TimeOnly? time)
    {
        time = null;
        // Blank or null is valid and means "no time", which is how a bedtime is cleared.
        if (string.IsNullOrWhiteSpace(value)) return true;
        // The exact 24-hour "HH:mm" shape only; surrounding spaces are trimmed, while seconds or
        // am/pm are rejected.
        if (TimeOnly.TryParseExact(value.Trim(), "HH:mm", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var t)) { time = t; return true; }
        return false;
    }

    private static async Task<(Profile?, IResult?)> ManagedAsync(Guid id, HttpContext http,
        MarqueeDb db, CancellationToken ct)
    {
        var userId = AuthHelpers.UserId(http.User)!.Value;
        var user = await db.Users.FirstAsync(u => u.Id == userId, ct);
        var current = await AuthEndpoints.CurrentProfileAsync(db, http, user);
        // Filtering on the caller's UserId means another account's profile id gives 404, the same
        // as an unknown id.
        var profile = await db.Profiles.FirstOrDefaultAsync(p => p.Id == id && p.UserId == userId, ct);
        if (profile is null) return (null, Results.NotFound());
        // The permission check comes after the lookup, so it only applies to the caller's own
        // profiles.
        return AuthEndpoints.CanManageProfiles(current) ? (profile, null)
            : (null, Results.Json(new { error = "not_allowed" }, statusCode: 403));
    }
}
