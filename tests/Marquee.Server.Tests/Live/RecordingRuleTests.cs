/*
 * Tests which guide programmes a recording rule picks up, which airings count as repeats of
 * earlier recordings, and which recordings a clean-up pass deletes. Prog and Rec build minimal
 * guide entries and recordings, so each case sets only the fields it checks.
 */
using Marquee.Server.Data;
using Marquee.Server.Live;

namespace Marquee.Server.Tests.Live;

public sealed class RecordingRuleTests
{
    /// <summary>
    /// Random channel ids shared by every test in the class; Rec always records on ChannelA.
    /// </summary>
    static readonly Guid ChannelA = Guid.NewGuid(), ChannelB = Guid.NewGuid();

    static EpgProgramme Prog(string title, Guid channel, string? sub = null, string? desc = null) =>
        new() { Title = title, ChannelId = channel, SubTitle = sub, Description = desc };

    /// <summary>
    /// The end time is always one hour after the start, and the finish time stays null unless it is
    /// given.
    /// </summary>
    static Recording Rec(string title, DateTime start, RecordingState state = RecordingState.Completed, Guid? rule = null,
        long size = 0, bool keep = false, string? sub = null, string? desc = null, DateTime? finished = null) =>
        new()
        {
            Title = title, ChannelName = "A", ChannelId = ChannelA, StartUtc = start, EndUtc = start.AddHours(1),
            State = state, RuleId = rule, SizeBytes = size, Keep = keep, SubTitle = sub, Description = desc,
            FinishedAtUtc = finished,
        };

    [Fact]
    public void Rules_match_titles_loosely_and_skip_only_real_repeats()
    {
        // Padding, doubled spaces and letter case make no difference, a rule without a channel
        // matches any channel, and an extra word such as the trailing 2 stops a match.
        var anyChannel = new RecordingRule { Title = "  The One   Show " };
        var onA = new RecordingRule { Title = "the one show", ChannelId = ChannelA };
        Assert.True(RecordingRules.Matches(anyChannel, Prog("The One Show", ChannelB)));
        Assert.True(RecordingRules.Matches(onA, Prog("THE ONE SHOW", ChannelA)));
        Assert.False(RecordingRules.Matches(onA, Prog("The One Show", ChannelB)));
        Assert.False(RecordingRules.Matches(anyChannel, Prog("The One Show 2", ChannelA)));

        var now = DateTime.UtcNow;
        var history = new[]
        {
            Rec("Show", now, sub: "Pilot", desc: "It begins."),
            Rec("Show", now, RecordingState.Failed, sub: "Finale", desc: "It ends."),
        };
        // Nothing to compare on is never a repeat.
        Assert.False(RecordingRules.IsRepeat(Prog("Show", ChannelA), history));
        // Subtitles compare without case, descriptions exactly.
        Assert.True(RecordingRules.IsRepeat(Prog("Show", ChannelA, "PILOT", "It begins."), history));
        // Only the description's letter case differs here, and that alone makes it a different
        // programme.
        Assert.False(RecordingRules.IsRepeat(Prog("Show", ChannelA, "Pilot", "it begins."), history));
        // A failed recording does not block a later airing.
        Assert.False(RecordingRules.IsRepeat(Prog("Show", ChannelA, "Finale", "It ends."), history));
    }

    [Fact]
    public void Clean_up_removes_by_age_then_series_length_then_size_and_spares_kept_ones()
    {
        // A fixed UTC clock keeps the age cut-offs repeatable.
        var now = new DateTime(2026, 12, 14, 12, 0, 0, DateTimeKind.Utc);
        var rule = Guid.NewGuid();
        var old = Rec("Old", now.AddDays(-40), size: 1);
        var oldKept = Rec("Old kept", now.AddDays(-40), size: 1, keep: true);
        // No finish time: ages from the scheduled end.
        var recentFinish = Rec("Late finish", now.AddDays(-40), size: 1, finished: now.AddDays(-1));
        // Four episodes of the same rule, started 9, 8, 7 and 6 days ago, so Ep1 is the oldest and
        // Ep4 the newest.
        var ep = Enumerable.Range(1, 4).Select(i => Rec($"Ep{i}", now.AddDays(-10 + i), rule: rule, size: 10)).ToList();
        var pinnedEp = Rec("Ep0", now.AddDays(-20), rule: rule, size: 10, keep: true);
        var big1 = Rec("Big1", now.AddDays(-5), size: 100);
        var big2 = Rec("Big2", now.AddDays(-4), size: 100);
        var all = new List<Recording> { old, oldKept, recentFinish, pinnedEp, big1, big2 };
        all.AddRange(ep);

        // The arguments are the per-rule episode limits, a maximum age in days, a size cap and the
        // clock; the zero size cap here and the zero age below turn that limit off, since
        // otherwise every unkept recording would go.
        var byAgeAndSeries = RecordingRules.ToRemove(all, new Dictionary<Guid, int> { [rule] = 2 }, 30, 0, now);
        // Age removes Old; the series keeps its two newest (the pinned one uses none of the two).
        Assert.Equal(new[] { "Old", "Ep1", "Ep2" }.Order(), byAgeAndSeries.Select(r => r.Title).Order());

        // Total is 3 + 40 + 10 + 200 = 253; a cap of 160 removes oldest-first until under it.
        var bySize = RecordingRules.ToRemove(all, new Dictionary<Guid, int>(), 0, 160, now);
        // Trace: 253 less Old and Late finish is 251, less the four episodes 211, which is still
        // over 160; less Big1 it is 111, under the cap, so Big2 stays.
        Assert.Equal(new[] { "Old", "Late finish", "Ep1", "Ep2", "Ep3", "Ep4", "Big1" }.Order(), bySize.Select(r => r.Title).Order());
        // Old kept and the pinned Ep0 stay even though removing them would also shrink the total.
        Assert.DoesNotContain(bySize, r => r.Keep);
    }
}
