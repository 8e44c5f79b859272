/*
 * Checks newsletter timing and content. LastDue picks the most recent daily or weekly send moment
 * that is not after a given time. NextPeriodAsync derives the reporting window from the stored
 * runs. BuildAsync gathers the playable movies, and the shows with episodes added in that window.
 * The second test builds a NewsletterService over a temporary database, adds runs and media rows
 * directly, then reads back the period and the built content.
 */
using Marquee.Server.Data;
using Marquee.Server.Infrastructure;
using Marquee.Server.Mail;
using Marquee.Server.Newsletter;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Logging.Abstractions;

namespace Marquee.Server.Tests.Core;

public sealed class NewsletterRulesTests
{
    [Fact]
    public void Due_time_is_the_last_daily_or_weekly_occurrence_at_or_before_now()
    {
        // 2026-12-16 is a Wednesday.
        var wednesday = new DateTime(2026, 12, 16, 7, 30, 0);
        // Daily at 08:00. At 07:30 on the Wednesday today's slot has not come, so the due time
        // falls back to Tuesday 08:00. At 08:00 exactly it is today's slot, so a send time equal
        // to now counts as due.
        var daily = new NewsletterSettings { Frequency = NewsletterFrequency.Daily, SendAt = "08:00" };
        Assert.Equal(new DateTime(2026, 12, 15, 8, 0, 0), NewsletterScheduler.LastDue(daily, wednesday));
        Assert.Equal(new DateTime(2026, 12, 16, 8, 0, 0), NewsletterScheduler.LastDue(daily, wednesday.AddMinutes(30)));

        // Weekly on Monday: from Wednesday morning the due time goes back two days to that week's
        // Monday at 08:00.
        var weekly = new NewsletterSettings { Frequency = NewsletterFrequency.Weekly, Day = DayOfWeek.Monday, SendAt = "08:00" };
        Assert.Equal(new DateTime(2026, 12, 14, 8, 0, 0), NewsletterScheduler.LastDue(weekly, wednesday));

        // A one-digit hour yields null rather than a time.
        Assert.Null(NewsletterScheduler.LastDue(new NewsletterSettings { SendAt = "8:00" }, wednesday));
    }

    [Fact]
    public async Task Content_lists_playable_movies_and_shows_with_their_new_episodes_since_the_last_good_run()
    {
        using var t = new TestDb();
        // The null! argument means the paths exercised here must run without touching that
        // dependency.
        var service = new NewsletterService(t.Db, t.Settings(), new MailService(t.Settings(), NullLogger<MailService>.Instance),
            new AppPaths(Path.Combine(t.Folder, "data")), null!, new Marquee.Server.Media.MetadataHealth(), new EphemeralDataProtectionProvider(),
            NullLogger<NewsletterService>.Instance);
        var o = new NewsletterSettings { Frequency = NewsletterFrequency.Weekly };

        // Without a run the period is one week; a good run moves it, a skipped one does not.
        var (from, to) = await service.NextPeriodAsync(o, default);
        // A range rather than exact equality, since the window is computed from the current clock.
        Assert.InRange((to - from).TotalDays, 6.99, 7.01);
        var lastGood = DateTime.UtcNow.AddDays(-2);
        t.Db.NewsletterRuns.Add(new NewsletterRun { PeriodToUtc = lastGood, Recipients = 3 });
        // This skipped run ends later than the good one, yet the next period must still start at
        // lastGood.
        t.Db.NewsletterRuns.Add(new NewsletterRun { PeriodToUtc = DateTime.UtcNow.AddHours(-1), Skipped = true });
        await t.Db.SaveChangesAsync();
        // Compared within one second instead of exactly.
        Assert.Equal(lastGood, (await service.NextPeriodAsync(o, default)).From, TimeSpan.FromSeconds(1));

        var library = new Library { Name = "Films" };
        var added = DateTime.UtcNow.AddDays(-1);
        // Only this movie gets a MediaFile row below, so noFile must be left out as unplayable.
        var movie = new MediaItem { LibraryId = library.Id, Type = ItemType.Movie, Title = "Playable", AddedAtUtc = added };
        var noFile = new MediaItem { LibraryId = library.Id, Type = ItemType.Movie, Title = "No file", AddedAtUtc = added };
        // The show itself was added 30 days ago, outside the window; it is listed only because of
        // its new episodes.
        var show = new MediaItem { LibraryId = library.Id, Type = ItemType.Show, Title = "Show", AddedAtUtc = added.AddDays(-30) };
        t.Db.AddRange(library, movie, noFile, show,
            new MediaFile { ItemId = movie.Id, LibraryId = library.Id, Path = "/m.mkv" });
        // Episodes 3, 5 and 7 of season 2 fall inside the window. The "Old" season 1 episode falls
        // outside it and must not be counted.
        foreach (var n in new[] { 3, 5, 7 })
            t.Db.Items.Add(new MediaItem { LibraryId = library.Id, Type = ItemType.Episode, ShowId = show.Id, Title = $"E{n}",
                SeasonNumber = 2, EpisodeNumber = n, AddedAtUtc = added });
        t.Db.Items.Add(new MediaItem { LibraryId = library.Id, Type = ItemType.Episode, ShowId = show.Id, Title = "Old",
            SeasonNumber = 1, EpisodeNumber = 1, AddedAtUtc = added.AddDays(-30) });
        await t.Db.SaveChangesAsync();

        var content = await service.BuildAsync(o, lastGood, DateTime.UtcNow, default);
        Assert.Equal(["Playable"], content.Movies.Select(m => m.Title));
        var entry = Assert.Single(content.Shows);
        // Detail packs the count, the season and the first and last episode: 3, 5 and 7 come out
        // as "3|S02 · E03–E07", so a range is shown even with gaps.
        Assert.Equal(("Show", "3|S02 · E03–E07"), (entry.Title, entry.Detail));
        // Three, not four: the old episode is outside the window.
        Assert.Equal(3, content.EpisodeCount);
    }
}
