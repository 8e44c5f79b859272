using Marquee.Server.Data;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Profiles;

/// <summary>
/// One profile's screen time. **Limited** = there are caps; then
/// **Blocked** explains why ('limit' or 'bedtime') or is null when they are
/// free to watch. **UsedMinutes** and **RemainingMinutes** are for the screen.
/// **AllowedAgainLocal** and **StopsAtLocal** are local wall times so the
/// player can say "until 8:00 AM" or count down in seconds. **BedtimeStartsLocal**
/// is the start of the next bedtime window, absent during a bedtime window
/// that is already in effect. **ExtraMinutes** is today's one-day extension, zero
/// when none is in effect.
/// </summary>
public sealed record ScreenTimeStatus(
    bool Limited,
    int? LimitMinutes,
    int UsedMinutes,
    int? RemainingMinutes,
    string? Blocked,
    DateTime? AllowedAgainLocal,
    DateTime? StopsAtLocal,
    DateTime? BedtimeStartsLocal,
    int ExtraMinutes)
{
    public static readonly ScreenTimeStatus Free = new(false, null, 0, null, null, null, null, null, 0);
}

public sealed class ScreenTimeService(MarqueeDb db)
{
    /// <summary>Remembered block end per profile, so the playback endpoints
    /// can check a block without asking the database.</summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, DateTime> BlockedUntil = new();
    public static bool IsBlocked(Guid? profileId)
    {
        // A missing id or no remembered entry means not blocked.
        if (profileId is not { } id || !BlockedUntil.TryGetValue(id, out var until))
            return false;
        // The remembered time is when allowance returns. After that the entry
        // is dropped, so the next status check reads from the database.
        if (until > DateTime.UtcNow)
            return true;
        return !BlockedUntil.TryRemove(id, out _);
    }
    public static void Forget(Guid profileId) => BlockedUntil.TryRemove(profileId, out _);

    public async Task<ScreenTimeStatus> StatusAsync(Guid profileId, CancellationToken ct)
    {
        var p = await db.Profiles.AsNoTracking().FirstOrDefaultAsync(p => p.Id == profileId, ct);
        // An unknown profile id is treated as unrestricted.
        return p is null ? ScreenTimeStatus.Free : await StatusAsync(p, ct);
    }

    public async Task<ScreenTimeStatus> StatusAsync(Profile profile, CancellationToken ct)
    {
        // Profiles without screen time are exempt.
        if (!profile.HasScreenTime) { Forget(profile.Id); return ScreenTimeStatus.Free; }
        // Evaluate and Bedtime work in local wall time throughout.
        var now = DateTime.Now;
        var used = await UsedSecondsAsync(profile.Id, now, ct);
        var st = Evaluate(profile, now, used);
        // Only blocks with a known end are remembered. It is stored as UTC because IsBlocked
        // compares against DateTime.UtcNow.
        if (st.Blocked is not null && st.AllowedAgainLocal is { } until)
            BlockedUntil[profile.Id] = until.ToUniversalTime();
        else
            Forget(profile.Id);
        return st;
    }

    public async Task<double> UsedSecondsAsync(Guid profileId, DateTime nowLocal, CancellationToken ct)
    {
        // "Today" begins at midnight in the device's own timezone. We store
        // watch time under UTC, so convert the local midnight to find today's
        // records. A record counts when it was last seen today; music and
        // photos don't count.
        var midnight = nowLocal.Date.ToUniversalTime();
        return await db.Plays.AsNoTracking()
            .Where(p => p.ProfileId == profileId && p.LastSeenUtc >= midnight
                        && p.ItemType != ItemType.Track && p.ItemType != ItemType.Photo)
            .SumAsync(p => p.WatchedSeconds, ct);
    }

    /// <summary>
    /// Pure and database-free, so the same inputs always give the same status.
    /// </summary>
    public static ScreenTimeStatus Evaluate(Profile p, DateTime now, double usedSeconds)
    {
        var today = DateOnly.FromDateTime(now);
        var weekend = now.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;
        // The extension counts only on the date it was granted.
        var grant = p.ExtraDate == today ? p.ExtraMinutes : 0;   // today's extension
        int? limit = weekend ? p.WeekendLimitMinutes : p.WeekdayLimitMinutes;
        // An extension only stretches an existing cap; a null limit stays unlimited.
        if (limit is not null) limit += grant;
        // Partial minutes are dropped. For example, 4530 seconds is 75 minutes, so a 60-minute
        // limit with a 15-minute extension leaves 0.
        var used = (int)Math.Floor(usedSeconds / 60.0);
        int? remaining = limit is null ? null : Math.Max(0, limit.Value - used);

        var (inBedtime, windowEnds, nextBedtime, _) = Bedtime(p, now);

        // Bedtime is checked before the limit, so a profile that is both out of minutes and inside
        // a window reports 'bedtime' and may resume when the window ends.
        if (inBedtime)
            return new ScreenTimeStatus(true, limit, used, remaining, "bedtime",
                AllowedAgainLocal: windowEnds, StopsAtLocal: null, BedtimeStartsLocal: null, ExtraMinutes: grant);

        // Zero minutes left blocks for the rest of the day; only an absent
        // limit means free.
        if (remaining == 0)
        {
            // Unblocking at midnight while inside that night's bedtime
            // window would unlock the device early, so count from after
            // the window.
            var tomorrow = now.Date.AddDays(1);
            // Asking at exactly midnight tells whether tonight's window covers that moment.
            var (tomorrowBedtime, tomorrowEnds, _, _) = Bedtime(p, tomorrow);
            return new ScreenTimeStatus(true, limit, used, 0, "limit",
                // When midnight falls in a bedtime window, allowance returns
                // when that window ends.
                AllowedAgainLocal: tomorrowBedtime ? tomorrowEnds : tomorrow,
                StopsAtLocal: null, BedtimeStartsLocal: nextBedtime, ExtraMinutes: grant);
        }

        DateTime? stopsAt = remaining is null ? null : now.AddMinutes(remaining.Value);

        // The next window, when it starts before the budget runs out.
        if (nextBedtime is not null && (stopsAt is null || nextBedtime.Value < stopsAt))
            stopsAt = nextBedtime.Value;

        return new ScreenTimeStatus(true, limit, used, remaining, null,
            AllowedAgainLocal: null, StopsAtLocal: stopsAt, BedtimeStartsLocal: nextBedtime, ExtraMinutes: grant);
    }

    // The window may span midnight, so the check looks at three nights
    // around now. A night whose date is the lifted date is skipped for that
    // one day. The schedule is arithmetic; it costs no database round trip.
    internal static (bool InWindow, DateTime? WindowEnds, DateTime? NextStart, DateOnly? BedLifted) Bedtime(Profile p, DateTime now)
    {
        if (p.BedtimeFrom is not { } from || p.BedtimeUntil is not { } until)
            return (false, null, null, null);
        DateTime? nextStart = null;
        // Three nights around now, because the window may span midnight.
        for (var offset = -1; offset <= 1; offset++)
        {
            // Offset -1 catches last night's window still running, for example 06:30 inside 21:00
            // to 07:00. Offset +1 finds tomorrow's start once today's has passed.
            var date = now.Date.AddDays(offset);
            // Friday and Saturday nights have their own start when one is set.
            var dayFrom = date.DayOfWeek is DayOfWeek.Friday or DayOfWeek.Saturday
                          && p.WeekendBedtimeFrom is { } weFrom ? weFrom : p.BedtimeFrom.Value;
            var start = date.Add(dayFrom.ToTimeSpan());
            // The window ends the same day when 'until' is later than the
            // start, otherwise the day after.
            var end = (until > dayFrom ? date : date.AddDays(1)).Add(until.ToTimeSpan());
            // The waiver matches the night's start date, so lifting Friday also clears that
            // window's after-midnight part on Saturday morning.
            var lifted = p.BedtimeLiftedDate == DateOnly.FromDateTime(date);   // a one-day waiver
            if (now >= start && now < end && !lifted)
                return (true, end, null, DateOnly.FromDateTime(date));
            // The soonest future window that isn't lifted.
            if (start > now && !lifted && nextStart is null)
                nextStart = start;
        }
        return (false, null, nextStart, null);
    }
}
