/*
 * Maps admin endpoints for live server load, current sessions, stopping playback, sampled load
 * history, per-play history with CSV export, an aggregate report and the in-memory server log,
 * plus a user endpoint for the signed-in profile's own history. Both methods extend a
 * RouteGroupBuilder, so every route is relative to the group the caller passes in. Play queries
 * share one rule: tracks and extras are excluded, and a play counts only if it was watched for at
 * least MinimumSeconds or completed. Artwork is fetched in a second query by the collected item
 * ids and joined in memory through dictionaries.
 */
using System.Globalization;
using System.Security.Claims;
using System.Text;
using Marquee.Server.Auth;
using Marquee.Server.Data;
using Marquee.Server.Infrastructure;
using Marquee.Server.Live;
using Marquee.Server.Playback;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Stats;

/// <summary>
/// Viewing statistics. One play is one record, updated in place while it
/// reports progress. Plays shorter than a minute that were not completed are
/// left out of history and reports.
/// </summary>
public static class StatsEndpoints
{
    /// <summary>
    /// Threshold in seconds shared by the admin history, the report and the user history filters; a
    /// 59-second unfinished play is hidden from all three, while a 10-second completed one is kept.
    /// </summary>
    private const double MinimumSeconds = 60;

    // –– Server admin: live load + who is watching –––––––––––––––––––––––

    public static void MapStatsEndpoints(this RouteGroupBuilder admin)
    {
        // A snapshot of live load: the collector's samples and RAM total (rounded to whole
        // megabytes), the core count, the now-playing list, the count of streams not yet exited
        // and the active transcodes.
        admin.MapGet("/stats/live", (StatsCollector collector, NowPlaying nowPlaying,
            StreamSessionManager sessions) =>
        {
            return Results.Ok(new
            {
                samples = collector.Live(),
                totalRamMb = Math.Round(collector.TotalRamMb),
                cpuCores = Environment.ProcessorCount,
                nowPlaying = nowPlaying.Current(),
                // Streams whose process has not exited yet.
                streams = sessions.Sessions.Count(s => !s.Exited),
                encoding = sessions.ActiveTranscodes,
            });
        });

        // –– Sessions ––––––––––––––––––––––––––––––––––––––––––––––––––––––
        // Who is watching what right now, with the artwork of each item.

        admin.MapGet("/sessions", async (NowPlaying nowPlaying, StreamSessionManager sessions,
            LiveSessionManager live, MarqueeDb db, CancellationToken ct) =>
        {
            // The now-playing list is read once here, so the counts and rows below all describe
            // the same snapshot.
            var current = nowPlaying.Current();

            // Live entries are left out because their ItemId is a channel id (the stop endpoint
            // matches it against ChannelId), not a library item.
            var ids = current.Where(e => !e.Live).Select(e => e.ItemId).Distinct().ToList();
            // One query fetches the fields needed for kind and artwork for all listed items,
            // instead of one query per session.
            var items = await db.Items.AsNoTracking()
                .Where(i => ids.Contains(i.Id))
                .Select(i => new { i.Id, i.Type, i.ShowId, i.Poster, i.Backdrop, i.Year })
                .ToListAsync(ct);
            // Episodes point to their show, whose artwork is loaded in a second query and keyed by
            // id.
            var showIds = items
                .Where(i => i.ShowId != null).Select(i => i.ShowId!.Value).Distinct().ToList();
            var shows = await db.Items.AsNoTracking()
                .Where(i => showIds.Contains(i.Id))
                .Select(i => new { i.Id, i.Poster, i.Backdrop })
                .ToDictionaryAsync(i => i.Id, ct);
            // Items that are missing from the library simply have no key here, and their sessions
            // get null artwork.
            var byId = items.ToDictionary(i => i.Id);

            // Each entry looks up its item and, if the item has a ShowId that was found, its show.
            var active = current.Select(e =>
            {
                byId.TryGetValue(e.ItemId, out var item);
                // Only a show that both is referenced and exists is used; otherwise show stays
                // null and the item's own artwork is used.
                var show = item?.ShowId is { } showId && shows.TryGetValue(showId, out var found) ? found : null;
                // Poster prefers the show's, so episodes show the series poster, while Backdrop
                // prefers the item's own, falling back to the show's.
                return new
                {
                    e.UserId, e.Username, e.ItemId, e.Title,
                    e.Method, e.Position, e.Duration, e.State,
                    e.Device, e.Reason, e.Address, e.Remote, e.Quality, e.Subtitles,
                    e.Client, e.Live, e.StartedAtUtc, e.UpdatedAtUtc,
                    Kind = e.Live ? "Live" : item?.Type.ToString(),
                    item?.ShowId,
                    Poster = show?.Poster ?? item?.Poster,
                    Backdrop = item?.Backdrop ?? show?.Backdrop,
                };
            }).ToList();

            // Playing counts only entries whose State is exactly "playing"; transcodes add the
            // stream and live-channel managers together.
            return Results.Ok(new
            {
                total = active.Count,
                playing = active.Count(e => e.State == "playing"),
                transcodes = sessions.ActiveTranscodes + live.ActiveTranscodes,
                remote = active.Count(e => e.Remote),
                sessions = active,
            });
        });

        // Stop a user's playback of an item with an optional message: the
        // player is told to stop, and the streams still serving it are ended.
        admin.MapPost("/sessions/stop", (StopSessionRequest req, NowPlaying nowPlaying,
            StreamSessionManager sessions, LiveSessionManager live) =>
        {
            // The message is trimmed and cut to 300 characters: "  hi  " becomes "hi", a
            // 400-character text keeps its first 300, and blank or null becomes null.
            string? msg = string.IsNullOrWhiteSpace(req.Message)
                ? null : req.Message.Trim()[..Math.Min(req.Message.Trim().Length, 300)];
            // The player is told to stop first; the loops below then end the streams still serving
            // that user and item.
            nowPlaying.RequestStop(req.UserId, req.ItemId, msg);
            // The matches are copied with ToList before stopping, so the loop does not walk a
            // collection that Stop may change.
            foreach (var s in sessions.Sessions.Where(s => s.UserId == req.UserId && s.ItemId == req.ItemId).ToList())
                sessions.Stop(s.Id);
            // A live channel: the user leaves every session of that channel.
            foreach (var session in live.Sessions.Where(s => s.ChannelId == req.ItemId).ToList())
                foreach (var viewer in session.Viewers.Where(v => v.Value.UserId == req.UserId).Select(v => v.Key).ToList())
                    live.Leave(session, viewer);
            // Returns 204 even when no session matched.
            return Results.NoContent();
        });

        // History is range + bucket: the long ranges read the per-minute
        // buckets rather than raw samples.

        admin.MapGet("/stats/history", async (MarqueeDb db, CancellationToken ct, string range = "24h") =>
        {
            (var span, var bucket) = range switch
            {
                "6h" => (TimeSpan.FromHours(6), 1),
                "7d" => (TimeSpan.FromDays(7), 60),
                "30d" => (TimeSpan.FromDays(30), 60),
                "90d" => (TimeSpan.FromDays(90), 60),
                "1y" => (TimeSpan.FromDays(365), 60),
                _ => (TimeSpan.FromHours(24), 1),
            };
            // Samples are read from now minus the range; the bucket (1 or 60) selects the row
            // granularity stored in Samples.
            var from = DateTime.UtcNow - span;
            // Any unknown range falls back to 24 hours at bucket 1, but the range string is echoed
            // back as given, so "abc" returns "abc" with 24-hour data.
            var samples = await db.Samples.AsNoTracking()
                .Where(s => s.Bucket == bucket && s.AtUtc >= from)
                .OrderBy(s => s.AtUtc)
                .ToListAsync(ct);
            return Results.Ok(new { range, bucket, samples });
        });

        // Per-session history for inspection and CSV export. Bounded by design:
        // filters, skip, take, and an optional csv format.
        admin.MapGet("/stats/sessions", async (MarqueeDb db, CancellationToken ct,
            DateTime? from = null, DateTime? to = null, Guid? user = null,
            Marquee.Server.Playback.PlaybackMethod? method = null, bool? remote = null,
            string? q = null, int skip = 0, int take = 50, string? format = null) =>
        {
            // The base filter matches the report and the user history, so all three agree on which
            // plays count.
            var query = db.Plays.AsNoTracking()
                .Where(p => p.ItemType != ItemType.Track && p.ItemType != ItemType.Extra
                    && (p.WatchedSeconds >= MinimumSeconds || p.Completed));

            // A play is included when it overlaps the window: last seen at or after from and
            // started before to. Both bounds are converted to UTC first.
            if (from is { } f) query = query.Where(p => p.LastSeenUtc >= f.ToUniversalTime());
            if (to is { } t) query = query.Where(p => p.StartedAtUtc < t.ToUniversalTime());
            if (user is { } u) query = query.Where(p => p.UserId == u);
            if (method is { } m) query = query.Where(p => p.Method == m);
            if (remote is { } r) query = query.Where(p => p.Remote == r);
            if (!string.IsNullOrWhiteSpace(q))
            {
                // The trimmed text is wrapped in % so it matches anywhere within title, show
                // title, device, IP address or client.
                var like = $"%{q.Trim()}%";
                query = query.Where(p => EF.Functions.Like(p.Title, like)
                    || (p.ShowTitle != null && EF.Functions.Like(p.ShowTitle, like))
                    || EF.Functions.Like(p.Device, like)
                    || (p.IpAddress != null && EF.Functions.Like(p.IpAddress, like))
                    || (p.Client != null && EF.Functions.Like(p.Client, like)));
            }

            // The total is counted before paging, so it is the full match count the pager needs.
            var total = await query.CountAsync(ct);
            // CSV ignores skip and take and returns up to 100,000 newest rows; JSON clamps skip to
            // at least 0 and take to 1–500, so take=0 gives 1 and take=1000 gives 500.
            var csv = format == "csv";
            var rows = await query.OrderByDescending(p => p.StartedAtUtc)
                .Skip(csv ? 0 : Math.Max(0, skip))
                .Take(csv ? 100_000 : Math.Clamp(take, 1, 500))
                .ToListAsync(ct);

            // All users and profiles are loaded into dictionaries; a play whose user is gone shows
            // "?", and a missing profile gives null.
            var users = await db.Users.AsNoTracking().Select(x => new { x.Id, x.Username })
                .ToDictionaryAsync(x => x.Id, x => x.Username, ct);
            var profiles = await db.Profiles.AsNoTracking().Select(x => new { x.Id, x.Name })
                .ToDictionaryAsync(x => x.Id, x => x.Name, ct);

            // Minutes uses Math.Round, which rounds halves to even: 90 seconds gives 2 and 150
            // seconds also gives 2. Progress is a whole percent, so 1800 of 3600 seconds gives 50,
            // and 0 when the duration is unknown.
            var rowsOut = rows.Select(p => new
            {
                p.Id, p.StartedAtUtc, EndedAtUtc = p.LastSeenUtc,
                p.UserId, Username = users.GetValueOrDefault(p.UserId, "?"),
                // Only attached when it says something beyond the account.
                Profile = p.ProfileId == p.UserId ? null : profiles.GetValueOrDefault(p.ProfileId),
                p.ItemId, p.ItemType,
                Title = p.ShowTitle == null ? p.Title : $"{p.ShowTitle} · S{p.SeasonNumber:00}E{p.EpisodeNumber:00} {p.Title}",
                Minutes = Math.Round(p.WatchedSeconds / 60),
                Progress = p.DurationSeconds > 0 ? Math.Round(100 * p.PositionSeconds / p.DurationSeconds) : 0,
                p.Completed, p.Method, p.Reason, p.Quality, p.Subtitles, p.Device, p.Client, p.IpAddress, p.Remote,
            }).ToList();

            // The CSV path reuses the shaped rows, so both formats carry the same values.
            if (csv)
            {
                // The header order must match the argument order of AppendJoin below; each row
                // ends with a bare newline.
                var sb = new StringBuilder(
                    "started_utc,ended_utc,user,profile,title,type,minutes,progress_percent,completed,method,reason,quality,subtitles,device,client,ip,remote\n");
                // Free-text fields go through Csv for quoting, numbers use the invariant culture
                // so decimals never turn into commas, and booleans become yes/no.
                foreach (var row in rowsOut)
                    sb.AppendJoin(',',
                        row.StartedAtUtc.ToString("u"),
                        row.EndedAtUtc.ToString("u"),
                        Csv(row.Username), Csv(row.Profile), Csv(row.Title),
                        row.ItemType.ToString(), row.Minutes.ToString(CultureInfo.InvariantCulture),
                        row.Progress.ToString(CultureInfo.InvariantCulture),
                        row.Completed ? "yes" : "no",
                        row.Method.ToString(), Csv(row.Reason), Csv(row.Quality), row.Subtitles ? "yes" : "no",
                        Csv(row.Device), Csv(row.Client), Csv(row.IpAddress), row.Remote ? "yes" : "no")
                      .Append('\n');
                // The UTF-8 byte-order mark is prepended to the encoded text so readers that look
                // for it detect the encoding; the file name carries the UTC date.
                return Results.File(Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(sb.ToString())).ToArray(),
                    "text/csv", $"noflix-history-{DateTime.UtcNow:yyyyMMdd}.csv");
            }

            // The JSON answer also lists every user sorted by name, for the user filter.
            return Results.Ok(new
            {
                total,
                rows = rowsOut,
                // The user filter's choices travel with the data they filter.
                users = users.Select(x => new { id = x.Key, username = x.Value }).OrderBy(x => x.username),
            });
        });

        // Growth, who, what, when.
        admin.MapGet("/stats/report", async (MarqueeDb db, CancellationToken ct, int days = 30) =>
        {
            // The window is kept between 1 and 3650 days, so 0 becomes 1 and 5000 becomes 3650.
            days = Math.Clamp(days, 1, 3650);
            var from = DateTime.UtcNow.AddDays(-days);
            // Every qualifying play in the window is loaded, and all grouping below runs in
            // memory.
            var plays = await db.Plays.AsNoTracking()
                .Where(p => p.StartedAtUtc >= from && p.ItemType != ItemType.Track && p.ItemType != ItemType.Extra
                    && (p.WatchedSeconds >= MinimumSeconds || p.Completed))
                .ToListAsync(ct);

            var users = await db.Users.AsNoTracking().Select(u => new { u.Id, u.Username })
                .ToDictionaryAsync(u => u.Id, u => u.Username, ct);
            // UserId is selected but only the profile name is kept as the value.
            var profiles = await db.Profiles.AsNoTracking().Select(x => new { x.Id, x.UserId, x.Name })
                .ToDictionaryAsync(x => x.Id, x => x.Name, ct);

            // The account, followed by the profile when it is not the account's own.
            string who(Marquee.Server.Data.PlayRecord p)
            {
                // A profile name is added only when the play's profile is not the account itself
                // and still exists, giving "account · profile"; otherwise just the account name.
                if (p.ProfileId != p.UserId
                    && profiles.TryGetValue(p.ProfileId, out var pr))
                    return users.GetValueOrDefault(p.UserId, "?") + " · " + pr;
                return users.GetValueOrDefault(p.UserId, "?");
            }

            // Top movies are grouped per item, titled from the first record, ranked by play count
            // with ties broken by hours, and cut to 10.
            var topMovies = plays.Where(p => p.ItemType == ItemType.Movie).GroupBy(p => p.ItemId)
                .Select(g => new { Id = g.Key, g.First().Title, Plays = g.Count(),
                    Users = g.Select(p => p.UserId).Distinct().Count(),
                    Hours = g.Sum(p => p.WatchedSeconds) / 3600 })
                .OrderByDescending(x => x.Plays).ThenByDescending(x => x.Hours).Take(10).ToList();
            // Shows are grouped by ShowId, so every episode adds to its show; the title falls back
            // to the episode title when ShowTitle is null.
            var topShows = plays.Where(p => p.ShowId != null).GroupBy(p => p.ShowId!.Value)
                .Select(g => new { Id = g.Key, Title = g.First().ShowTitle ?? g.First().Title,
                    Plays = g.Count(), Users = g.Select(p => p.UserId).Distinct().Count(),
                    Hours = g.Sum(p => p.WatchedSeconds) / 3600 })
                .OrderByDescending(x => x.Plays).ThenByDescending(x => x.Hours).Take(10).ToList();

            // Artwork for the titles the cards show.
            var ids = topMovies.Select(m => m.Id).Concat(topShows.Select(s => s.Id)).ToList();
            // One query covers both lists; an id missing from the library gets null poster and
            // year and known=false in titled.
            var art = await db.Items.AsNoTracking().Where(i => ids.Contains(i.Id))
                .Select(i => new { i.Id, i.Poster, i.Year })
                .ToDictionaryAsync(i => i.Id, ct);

            // Daily buckets compare UTC dates against UTC today, while hourly and weekday below
            // use server local time.
            var today = DateTime.UtcNow.Date;
            // Hour and weekday are counted in the server's local time.
            var local = plays.Select(p => TimeZoneInfo.ConvertTimeFromUtc(
                DateTime.SpecifyKind(p.StartedAtUtc, DateTimeKind.Utc), TimeZoneInfo.Local)).ToList();

            // Shapes one card for a top movie or show, rounding hours to one decimal.
            object titled(Guid id, string title, int count, int people, double hours) =>
                new { id, title, poster = art.GetValueOrDefault(id)?.Poster, year = art.GetValueOrDefault(id)?.Year,
                      count, people, hours = Math.Round(hours, 1), known = art.ContainsKey(id) };

            // Weekday maps DayOfWeek with (d + 6) % 7, so Monday is 0 and Sunday 6. Daily spans at
            // most 366 days, oldest first; with days=30 it lists today-29 through today. People
            // are grouped per profile and named from their first play.
            return Results.Ok(new
            {
                days,
                totals = new
                {
                    plays = plays.Count,
                    hours = Math.Round(plays.Sum(p => p.WatchedSeconds) / 3600, 1),
                    people = plays.Select(p => p.UserId).Distinct().Count(),
                    items = plays.Select(p => p.ShowId ?? p.ItemId).Distinct().Count(),
                },
                topMovies = topMovies.Select(m => titled(m.Id, m.Title, m.Plays, m.Users, m.Hours)),
                topShows = topShows.Select(s => titled(s.Id, s.Title, s.Plays, s.Users, s.Hours)),
                people = plays.GroupBy(p => p.ProfileId)
                    .Select(g => new { name = who(g.First()), plays = g.Count(),
                        hours = Math.Round(g.Sum(p => p.WatchedSeconds) / 3600, 1),
                        lastSeenUtc = g.Max(p => p.LastSeenUtc) })
                    .OrderByDescending(u => u.plays),
                devices = plays.GroupBy(p => p.Device)
                    .Select(g => new { device = g.Key, plays = g.Count() }).OrderByDescending(d => d.plays).Take(10),
                methods = plays.GroupBy(p => p.Method)
                    .Select(g => new { method = g.Key, plays = g.Count() }),
                clients = plays.GroupBy(p => p.Client ?? p.Device)
                    .Select(g => new { client = g.Key, plays = g.Count() }).OrderByDescending(c => c.plays).Take(10),
                hourly = Enumerable.Range(0, 24).Select(h => local.Count(x => x.Hour == h)),
                weekday = Enumerable.Range(0, 7).Select(d => local.Count(x => (((int)x.DayOfWeek + 6) % 7) == d)),
                daily = Enumerable.Range(0, Math.Min(days, 366)).Select(i => today.AddDays(-i)).Reverse()
                    .Select(d => new { date = d.ToString("yyyy-MM-dd"),
                        plays = plays.Count(p => p.StartedAtUtc.Date == d),
                        hours = Math.Round(plays.Where(p => p.StartedAtUtc.Date == d).Sum(p => p.WatchedSeconds) / 3600, 1) }),
                recent = plays.OrderByDescending(p => p.LastSeenUtc).Take(15)
                    .Select(p => new
                    {
                        who = who(p),
                        title = p.ShowTitle == null ? p.Title : $"{p.ShowTitle} · S{p.SeasonNumber:00}E{p.EpisodeNumber:00}",
                        device = p.Device,
                        method = p.Method,
                        started = p.StartedAtUtc,
                        minutes = Math.Round(p.WatchedSeconds / 60),
                        completed = p.Completed,
                    }),
            });
        });

        // The server-log viewer: the recent in-memory entries, filtered by
        // level and text.
        admin.MapGet("/logs", (LogBook book, string? level = null, string? q = null) =>
        {
            // The level must equal the entry's level ignoring case; q is matched against message
            // or category.
            IEnumerable<LogEntry> entries = book.Recent();
            if (level is not null) entries = entries.Where(e => e.Level.Equals(level, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(q))
                entries = entries.Where(e => e.Message.Contains(q, StringComparison.OrdinalIgnoreCase)
                    || e.Category.Contains(q, StringComparison.OrdinalIgnoreCase));
            // At most 500 entries are returned, in the order Recent gives them.
            return Results.Ok(entries.Take(500));
        });

        // Reports the running log book's setting, not the file's.
        admin.MapGet("/logs/settings", (LogBook book) => Results.Ok(new { detailed = book.Detailed }));
        // Updates the live log book, the in-memory config and the saved config file.
        admin.MapPut("/logs/settings", (LogSettingsRequest req, LogBook book, ServerConfig config, AppPaths paths) =>
        {
            // Applied to the running log book and written to the config file, so it also holds
            // after a restart. The file is read fresh, so network settings saved there for the
            // next restart are kept.
            book.Detailed = req.Detailed;
            config.DetailedLog = req.Detailed;
            // Loading the file again before saving means only DetailedLog changes there; other
            // saved values are written back as read.
            var saved = ServerConfig.Load(paths);
            saved.DetailedLog = req.Detailed;
            saved.Save(paths);
            return Results.Ok(new { detailed = book.Detailed });
        });

        // The log files of the last days as one zip.
        admin.MapGet("/logs/download", (LogBook book, int? days) =>
        {
            // The number of days defaults to 7 and is clamped to 1–30, so 90 gives 30.
            var files = book.Files(Math.Clamp(days ?? 7, 1, 30));
            // The archive is built in memory; leaveOpen keeps the buffer usable after the
            // ZipArchive is disposed.
            var buffer = new MemoryStream();
            // Disposing the archive at the end of this using block writes the zip's closing
            // directory; without it the returned bytes would not be a complete zip.
            using (var zip = new System.IO.Compression.ZipArchive(buffer, System.IO.Compression.ZipArchiveMode.Create, leaveOpen: true))
                foreach (var file in files)
                {
                    var entry = zip.CreateEntry(Path.GetFileName(file), System.IO.Compression.CompressionLevel.Optimal);
                    using var stream = entry.Open();
                    // FileShare.ReadWrite and Delete let the file be read while it is still open
                    // for writing or being removed elsewhere.
                    using var log = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    log.CopyTo(stream);
                }
            // The buffer is rewound so the response reads the zip from its first byte.
            buffer.Position = 0;
            return Results.File(buffer, "application/zip", $"no-flix-logs-{DateTime.UtcNow:yyyy-MM-dd-HHmm}.zip");
        });

        // Returns 204 after the log book is cleared.
        admin.MapDelete("/logs", (LogBook book) => { book.Clear(); return Results.NoContent(); });
    }

    /// <summary>
    /// Body of the stop request; Message is optional and is trimmed and shortened by the endpoint.
    /// </summary>
    public sealed record StopSessionRequest(Guid UserId, Guid ItemId, string? Message);

    // –– User history –––––––––––––––––––––––––––––––––––––––––––––––––––––

    public static void MapHistoryEndpoints(this RouteGroupBuilder api)
    {
        // The signed-in profile's own watch history, newest first, with the
        // hours watched this week and this month.
        api.MapGet("/history", async (ClaimsPrincipal principal, MarqueeDb db, CancellationToken ct,
            int skip = 0, int take = 50) =>
        {
            // History is scoped to the profile from the caller's claims, not the account.
            var profileId = AuthHelpers.ProfileId(principal).Value;
            // Same base filter as the admin views, limited to this profile.
            var query = db.Plays.AsNoTracking()
                .Where(p => p.ProfileId == profileId && p.ItemType != ItemType.Track && p.ItemType != ItemType.Extra
                    && (p.WatchedSeconds >= MinimumSeconds || p.Completed));

            // The total is counted before paging.
            var total = await query.CountAsync(ct);
            // The newest activity comes first, ordered by last seen, not start; take is clamped to
            // 1–200 and skip to at least 0.
            var rows = await query.OrderByDescending(p => p.LastSeenUtc)
                .Skip(Math.Max(0, skip))
                .Take(Math.Clamp(take, 1, 200))
                .ToListAsync(ct);

            // Item and show ids are merged so one query fetches artwork for both.
            var ids = rows.Select(p => p.ItemId).Concat(rows
                .Where(p => p.ShowId != null).Select(p => p.ShowId!.Value)).Distinct().ToList();
            var art = await db.Items.AsNoTracking().Where(i => ids.Contains(i.Id))
                .Select(i => new { i.Id, i.Poster, i.Still, i.Backdrop, i.Year })
                .ToDictionaryAsync(i => i.Id, ct);

            // Month start is the first day of the current UTC month; the week starts on Monday,
            // since (DayOfWeek + 6) % 7 gives 0 for Monday and 6 for Sunday.
            var monthStart = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1, 0, 0, 0, DateTimeKind.Utc);
            var weekStart = DateTime.UtcNow.Date.AddDays(-(((int)DateTime.UtcNow.DayOfWeek + 6) % 7));
            // The week can begin in the previous month.
            var since = weekStart < monthStart ? weekStart : monthStart;
            // One query from the earlier of the two starts feeds both sums; on a Wednesday the
            // 2nd, the week began two days back in the previous month.
            var recent = await query.Where(p => p.StartedAtUtc >= since).ToListAsync(ct);
            // The month's plays are kept apart for both the hours and the play count.
            var month = recent.Where(p => p.StartedAtUtc >= monthStart).ToList();

            return Results.Ok(new
            {
                total,
                weekHours = Math.Round(recent.Where(p => p.StartedAtUtc >= weekStart).Sum(p => p.WatchedSeconds) / 3600, 1),
                monthHours = Math.Round(month.Sum(p => p.WatchedSeconds) / 3600, 1),
                monthPlays = month.Count,
                items = rows.Select(p =>
                {
                    // A play whose item no longer exists keeps its stored titles but gets
                    // available=false and no item artwork.
                    var item = art.GetValueOrDefault(p.ItemId);
                    // Poster prefers the show's and year falls back to the show's, while the still
                    // comes from the item's still or backdrop only.
                    var show = p.ShowId is { } showId ? art.GetValueOrDefault(showId) : null;
                    // Progress here is a fraction capped at 1, unlike the whole percent in the
                    // admin export.
                    return new
                    {
                        p.Id, p.ItemId, p.ShowId, p.ItemType, p.Title, p.ShowTitle,
                        p.SeasonNumber, p.EpisodeNumber,
                        year = item?.Year ?? show?.Year,
                        poster = show?.Poster ?? item?.Poster,
                        still = item?.Still ?? item?.Backdrop,
                        available = item != null,
                        p.StartedAtUtc, p.LastSeenUtc,
                        minutes = Math.Round(p.WatchedSeconds / 60),
                        p.Completed, p.Device,
                        progress = p.DurationSeconds > 0 ? Math.Min(1, p.PositionSeconds / p.DurationSeconds) : 0,
                    };
                }),
            });
        });
    }

    /// <summary>
    /// Escapes one CSV field: null becomes an empty field, plain text passes through, and text with
    /// a comma, quote or line break is quoted with inner quotes doubled, so a"b becomes "a""b".
    /// </summary>
    private static string Csv(string? value)
    {
        if (value == null) return "";
        if (value.IndexOfAny([',', '"', '\n', '\r']) < 0) return value;
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
