using Marquee.Server.Data;
using Marquee.Server.Profiles;

namespace Marquee.Server.Tests.Core;

public sealed class ScreenTimeRulesTests
{
    // 2026-12-14 is a Monday, 2026-12-19 a Saturday.
    private static readonly DateTime Monday = new(2026, 12, 14, 0, 0, 0, DateTimeKind.Local);

    private static Profile Child() => new()
    {
        Name = "Kid", UserId = Guid.NewGuid(), WeekdayLimitMinutes = 60, WeekendLimitMinutes = 120,
        BedtimeFrom = new TimeOnly(21, 0), BedtimeUntil = new TimeOnly(7, 0), WeekendBedtimeFrom = new TimeOnly(22, 30),
    };

    [Fact]
    public void Limit_counts_whole_minutes_plus_todays_extra_and_blocks_until_bedtime_ends()
    {
        var p = Child();
        var afternoon = Monday.AddHours(15);

        var s = ScreenTimeService.Evaluate(p, afternoon, 45 * 60 + 59);
        Assert.Null(s.Blocked);
        Assert.Equal(15, s.RemainingMinutes);
        Assert.Equal(afternoon.AddMinutes(15), s.StopsAtLocal);

        // Used up: blocked until tonight's window ends at 07:00, not at midnight.
        s = ScreenTimeService.Evaluate(p, afternoon, 60 * 60);
        Assert.Equal("limit", s.Blocked);
        Assert.Equal(Monday.AddDays(1).AddHours(7), s.AllowedAgainLocal);

        // Today's extra stretches the cap; yesterday's does not.
        p.ExtraDate = DateOnly.FromDateTime(afternoon); p.ExtraMinutes = 30;
        s = ScreenTimeService.Evaluate(p, afternoon, 60 * 60);
        Assert.Equal((90, 30), (s.LimitMinutes!.Value, s.RemainingMinutes!.Value));
        p.ExtraDate = DateOnly.FromDateTime(afternoon.AddDays(-1));
        Assert.Equal("limit", ScreenTimeService.Evaluate(p, afternoon, 60 * 60).Blocked);

        // The weekend cap applies on Saturday.
        Assert.Equal(120, ScreenTimeService.Evaluate(p, afternoon.AddDays(5), 0).LimitMinutes);
    }

    [Fact]
    public void Bedtime_spans_midnight_has_a_weekend_start_and_can_be_lifted_for_one_night()
    {
        var p = Child();
        p.WeekdayLimitMinutes = null; p.WeekendLimitMinutes = null;

        var s = ScreenTimeService.Evaluate(p, Monday.AddHours(6).AddMinutes(30), 0);
        Assert.Equal("bedtime", s.Blocked);
        Assert.Equal(Monday.AddHours(7), s.AllowedAgainLocal);

        // Before the window the stop time is the window's start.
        s = ScreenTimeService.Evaluate(p, Monday.AddHours(20), 0);
        Assert.Null(s.Blocked);
        Assert.Equal(Monday.AddHours(21), s.StopsAtLocal);

        // Friday night starts at 22:30.
        var friday = Monday.AddDays(4);
        Assert.Null(ScreenTimeService.Evaluate(p, friday.AddHours(22), 0).Blocked);
        Assert.Equal("bedtime", ScreenTimeService.Evaluate(p, friday.AddHours(23), 0).Blocked);

        // Lifting Monday night also clears its after-midnight part on Tuesday, but not Tuesday night.
        p.BedtimeLiftedDate = DateOnly.FromDateTime(Monday);
        Assert.Null(ScreenTimeService.Evaluate(p, Monday.AddHours(23), 0).Blocked);
        Assert.Null(ScreenTimeService.Evaluate(p, Monday.AddDays(1).AddHours(3), 0).Blocked);
        Assert.Equal("bedtime", ScreenTimeService.Evaluate(p, Monday.AddDays(1).AddHours(22), 0).Blocked);
    }
}
