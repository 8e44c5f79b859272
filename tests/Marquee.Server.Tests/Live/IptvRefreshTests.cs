/*
 * Drives the IPTV service against local playlist and guide files and a SQLite database from
 * TestDb. The first test calls RefreshAsync directly and checks the counts, the stored status
 * fields, channel reconciliation and guide matching over two passes. It also checks the error
 * results for an unknown source and a missing file. The second starts the service's timer loop and
 * polls each source's ChannelCount to see which sources a pass refreshed. It then adds a source,
 * rewrites the playlist and calls Wake to start a second pass.
 */
using System.Globalization;
using System.IO.Compression;
using Marquee.Server.Data;
using Marquee.Server.Live;
using Marquee.Server.Settings;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace Marquee.Server.Tests.Live;

public sealed class IptvRefreshTests
{
    [Fact]
    public async Task Refresh_reads_local_files_writes_the_due_fields_and_matches_the_guide()
    {
        using var t = new TestDb();
        var playlist = Path.Combine(t.Folder, "list.m3u.gz");
        // gzip is detected from the bytes, not the name.
        await using (var gz = new GZipStream(File.Create(playlist), CompressionLevel.Fastest))
        await using (var w = new StreamWriter(gz))
            await w.WriteAsync("""
                #EXTM3U
                #EXTINF:-1 tvg-id="news.uk",News HD
                http://127.0.0.1:9/news-hd
                #EXTINF:-1,News
                http://127.0.0.1:9/news
                #EXTINF:-1,Other
                http://127.0.0.1:9/other
                """);
        // Formats a time in the XMLTV form of fourteen digits plus an explicit +0000 offset.
        string Stamp(DateTime d) => d.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + " +0000";
        // Programme times are set relative to the current time, so "Now" and "Next" fall near the
        // present and "Old" lies two days back.
        var now = DateTime.UtcNow;
        var guide = Path.Combine(t.Folder, "guide.xml");
        await File.WriteAllTextAsync(guide, $"""
            <tv>
              <channel id="news.uk"><display-name>Newsroom</display-name></channel>
              <programme channel="news.uk" start="{Stamp(now.AddHours(-1))}" stop="{Stamp(now.AddHours(1))}"><title>Now</title></programme>
              <programme channel="news.uk" start="{Stamp(now.AddHours(1))}" stop="{Stamp(now.AddHours(2))}"><title>Next</title></programme>
              <programme channel="news.uk" start="{Stamp(now.AddDays(-2))}" stop="{Stamp(now.AddDays(-2).AddHours(1))}"><title>Old</title></programme>
            </tv>
            """);
        // The playlist and guide are local paths, not URLs.
        var source = new IptvSource { Name = "Local", M3uUrl = playlist, XmltvUrl = guide, RefreshHours = 6 };
        t.Db.IptvSources.Add(source);
        await t.Db.SaveChangesAsync();

        // A separate provider on the same database file gives the service its own scopes and
        // contexts.
        var services = new ServiceCollection().AddLogging()
            .AddDbContext<MarqueeDb>(o => o.UseSqlite($"Data Source={Path.Combine(t.Folder, "test.db")};Pooling=False"))
            .AddSingleton<IngestErrorRecorder>().AddHttpClient().BuildServiceProvider();
        var iptv = new IptvService(services.GetRequiredService<IServiceScopeFactory>(),
            services.GetRequiredService<IHttpClientFactory>(), NullLogger<IptvService>.Instance);

        // An unknown source id gives a "not_found" error in the result; no exception is thrown.
        Assert.Equal("not_found", (await iptv.RefreshAsync(Guid.NewGuid(), default)).Error);

        // The first pass writes the guide against the channels its playlist just added; then "News" is linked to
        // the guide id of "News HD", and the second pass gives it the programmes too.
        var first = await iptv.RefreshAsync(source.Id, default);
        // There are three channels. Only "Now" and "Next" count as programmes: both belong to
        // "News HD", and "Old" is not stored.
        Assert.Equal((3, 2, (string?)null), (first.Channels, first.Programmes, first.Error));
        var ids = await Channels();
        Assert.Equal("news.uk", ids["News"].TvgId);
        var second = await iptv.RefreshAsync(source.Id, default);
        // 4 is "Now" and "Next" for both "News HD" and "News".
        Assert.Equal(4, second.Programmes);

        // Clearing the tracker makes the following reads come from the database rather than from
        // cached entities.
        t.Db.ChangeTracker.Clear();
        var saved = await t.Db.IptvSources.SingleAsync();
        Assert.NotNull(saved.LastRefreshAtUtc);
        // A successful refresh sets both timestamps to the same value.
        Assert.Equal(saved.LastRefreshAtUtc, saved.LastSuccessAtUtc);
        Assert.Equal((3, 4, (string?)null), (saved.ChannelCount, saved.ProgrammeCount, saved.LastError));
        // Channel rows are reconciled in place, so their ids survive a refresh.
        Assert.Equal(ids.Values.Select(c => c.Id).Order(), (await Channels()).Values.Select(c => c.Id).Order());
        // "Other" has no tvg-id and matched nothing in the guide, so it stays unlinked.
        Assert.Null((await Channels())["Other"].TvgId);

        // A failure is kept on the source and reported, not thrown; the stored rows stay.
        File.Delete(playlist);
        var failed = await iptv.RefreshAsync(source.Id, default);
        Assert.NotNull(failed.Error);
        // After the failure the result still reports the stored counts of 3 and 4.
        Assert.Equal((3, 4), (failed.Channels, failed.Programmes));
        t.Db.ChangeTracker.Clear();
        Assert.Equal(failed.Error, (await t.Db.IptvSources.SingleAsync()).LastError);

        async Task<Dictionary<string, LiveChannel>> Channels()
        {
            // The tracker is cleared before every read, because the service writes through its own
            // contexts.
            t.Db.ChangeTracker.Clear();
            return await t.Db.Channels.AsNoTracking().ToDictionaryAsync(c => c.Name);
        }
    }

    [Fact]
    public async Task The_timer_pass_refreshes_only_sources_that_are_due()
    {
        using var t = new TestDb();
        var playlist = Path.Combine(t.Folder, "list.m3u");
        // The one-channel playlist makes ChannelCount 1 for any source a pass refreshed; it stays
        // 0 otherwise.
        await File.WriteAllTextAsync(playlist, "#EXTINF:-1,One\nhttp://127.0.0.1:9/one\n");
        var now = DateTime.UtcNow;
        IptvSource Add(string name, DateTime? last, int hours, bool enabled = true)
        {
            var s = new IptvSource { Name = name, M3uUrl = playlist, LastRefreshAtUtc = last, RefreshHours = hours, Enabled = enabled };
            t.Db.IptvSources.Add(s);
            return s;
        }
        // With no last refresh, this source is due.
        var never = Add("never", null, 6);
        // Two hours is less than six, so this source is not due.
        var recent = Add("recent", now.AddHours(-2), 6);
        // Seven hours is more than six, so this source is due.
        var overdue = Add("overdue", now.AddHours(-7), 6);
        var zeroHours = Add("zero", now.AddMinutes(-30), 0);   // counts as 1 hour: not due yet
        // A disabled source is skipped even though it has never been refreshed.
        var disabled = Add("disabled", null, 6, enabled: false);
        await t.Db.SaveChangesAsync();
        // The LiveTv module is saved as on before the loop starts.
        await t.Settings().SaveAsync(new ModuleSettings { LiveTv = true }, default);

        // Unlike the first test, this provider also registers data protection and SettingsService.
        var services = new ServiceCollection().AddLogging()
            .AddDbContext<MarqueeDb>(o => o.UseSqlite($"Data Source={Path.Combine(t.Folder, "test.db")};Pooling=False"))
            .AddSingleton<IDataProtectionProvider>(new EphemeralDataProtectionProvider())
            .AddScoped<SettingsService>()
            .AddSingleton<IngestErrorRecorder>().AddHttpClient().BuildServiceProvider();
        var iptv = new IptvService(services.GetRequiredService<IServiceScopeFactory>(),
            services.GetRequiredService<IHttpClientFactory>(), NullLogger<IptvService>.Instance);

        await iptv.StartAsync(default);
        try
        {
            // The loop waits 20 seconds before its first pass.
            for (var i = 0; i < 120 && (await Counted(overdue.Id) == 0 || await Counted(never.Id) == 0); i++) await Task.Delay(500);
            // Polling stops after at most 120 × 500 ms = 60 seconds. The extra half second lets
            // the rest of the pass finish before the zero counts are checked.
            await Task.Delay(500);
            Assert.Equal(1, await Counted(never.Id));
            Assert.Equal(1, await Counted(overdue.Id));
            Assert.Equal(0, await Counted(recent.Id));
            Assert.Equal(0, await Counted(zeroHours.Id));
            Assert.Equal(0, await Counted(disabled.Id));

            // A woken second pass: what the first pass refreshed is no longer due, so the longer
            // playlist reaches only the new source.
            await File.WriteAllTextAsync(playlist, "#EXTINF:-1,One\nhttp://127.0.0.1:9/one\n#EXTINF:-1,Two\nhttp://127.0.0.1:9/two\n");
            var added = Add("added", null, 6);
            await t.Db.SaveChangesAsync();
            // Wake starts a pass without waiting for the next timer tick.
            iptv.Wake();
            for (var i = 0; i < 60 && await Counted(added.Id) == 0; i++) await Task.Delay(500);
            await Task.Delay(500);
            // Only the added source reads the two-channel playlist. "never" and "overdue" keep 1
            // because they were refreshed moments ago and are no longer due.
            Assert.Equal(2, await Counted(added.Id));
            Assert.Equal(1, await Counted(never.Id));
            Assert.Equal(1, await Counted(overdue.Id));
        }
        finally { await iptv.StopAsync(default); }

        async Task<int> Counted(Guid id)
        {
            t.Db.ChangeTracker.Clear();
            return (await t.Db.IptvSources.AsNoTracking().SingleAsync(s => s.Id == id)).ChannelCount;
        }
    }
}
