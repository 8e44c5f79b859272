/*
 * Two admin GET endpoints report on account activity, one summarising every account and one
 * detailing a single account. Both read plays through Counted, so play counts, hours and "last
 * play" follow the same rule: Track and Extra items are left out, and so are plays shorter than a
 * minute unless they were completed. The summary groups each measure per user in the database into
 * dictionaries keyed by user id, then runs one query per account for its newest counted play. The
 * detail view loads one account's rows into memory, shapes them there, and queries the database
 * once more for posters.
 */
using Marquee.Server.Auth;
using Marquee.Server.Data;
using Marquee.Server.Infrastructure;
using Marquee.Server.Playback;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using System.Net;

namespace Marquee.Server.Stats;

public static class UserStatsEndpoints
{
    /// <summary>
    /// A play counts if it was watched for at least this many seconds or is marked completed. A
    /// 45-second play that was not completed is dropped; a 20-second play flagged Completed is
    /// kept.
    /// </summary>
    private const double MinimumSeconds = 60;

    /// <summary>
    /// Returns an untracked, still-composable query, so callers can add filters, grouping and
    /// ordering that the database runs.
    /// </summary>
    private static IQueryable<PlayRecord> Counted(MarqueeDb db) => db.Plays.AsNoTracking()
        .Where(p => p.ItemType != ItemType.Track && p.ItemType != ItemType.Extra
            && (p.WatchedSeconds >= MinimumSeconds || p.Completed));

    /// <summary>
    /// Episodes get the show, the zero-padded season and episode, and the episode title: season 2,
    /// episode 5 gives "Show · S02E05 Title". Without a show title only Title is returned.
    /// </summary>
    private static string TitleOf(PlayRecord p) => p.ShowTitle is null
        ? p.Title
        : $"{p.ShowTitle} · S{p.SeasonNumber:00}E{p.EpisodeNumber:00} {p.Title}";

    internal static bool IsRemote(string? address)
        => IPAddress.TryParse(address, out var ip) && !NetworkAddress.IsLocal(ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip);

    /// <summary>
    /// The routes are relative to whatever group builder is passed in and take that group's prefix
    /// and conventions.
    /// </summary>
    public static void MapUserStatsEndpoints(this RouteGroupBuilder admin)
    {
        // The overview every account gets: who they are, when they were last seen
        // and from where, and what they have been doing in the window.
        admin.MapGet("/stats/users", async (MarqueeDb db, CancellationToken ct, int days = 30) =>
        {
            // Keeps the query value between 1 and 3650 days: 0 or a negative number becomes 1, and
            // 5000 becomes 3650.
            days = Math.Clamp(days, 1, 3650);
            var from = DateTime.UtcNow.AddDays(-days);
            // Fixed 30-day cut-off for plays30d and hours30d, independent of days. With the
            // default days of 30, both play dictionaries hold the same figures.
            var from30 = DateTime.UtcNow.AddDays(-30);

            // Only accounts whose LinkedServerId is null are listed.
            var users = await db.Users.AsNoTracking()
                .Where(u => u.LinkedServerId == null)
                .ToListAsync(ct);
            // This map is keyed by profile id but read with the account id. An account therefore
            // shows an avatar only when one of the profiles has the same Id as the account;
            // otherwise it gets the type's default.
            var avatarById = await db.Profiles.AsNoTracking()
                .Select(p => new { p.Id, p.Avatar })
                .ToDictionaryAsync(p => p.Id, p => p.Avatar, ct);
            // Sums run in the database. Accounts with no counted plays have no entry, so their
            // lookups return null and the `?? 0` fallbacks below apply.
            var watchedById = await Counted(db).Where(p => p.StartedAtUtc >= from30)
                .GroupBy(p => p.UserId)
                .Select(g => new { Key = g.Key, Plays = g.Count(), Seconds = g.Sum(p => p.WatchedSeconds) })
                .ToDictionaryAsync(x => x.Key, x => new { x.Plays, x.Seconds }, ct);
            var watchedWindowById = await Counted(db).Where(p => p.StartedAtUtc >= from)
                .GroupBy(p => p.UserId)
                .Select(g => new { Key = g.Key, Plays = g.Count(), Seconds = g.Sum(p => p.WatchedSeconds) })
                .ToDictionaryAsync(x => x.Key, x => new { x.Plays, x.Seconds }, ct);
            // Accounts without devices are absent here, and GetValueOrDefault gives 0 for them.
            // The profile counts below work the same way.
            var devicesById = await db.Devices.AsNoTracking()
                .GroupBy(d => d.UserId)
                .Select(g => new { Key = g.Key, Count = g.Count() })
                .ToDictionaryAsync(x => x.Key, x => x.Count, ct);
            var profilesById = await db.Profiles.AsNoTracking()
                .GroupBy(p => p.UserId)
                .Select(g => new { Key = g.Key, Count = g.Count() })
                .ToDictionaryAsync(x => x.Key, x => x.Count, ct);
            // Counts failed sign-ins tied to an account since `from`, so this count follows the
            // days window even though the output field is called failed30d.
            var loginsById = await db.Logins.AsNoTracking()
                .Where(l => !l.Success && l.UserId != null && l.AtUtc >= from)
                .GroupBy(l => l.UserId!.Value)
                .Select(g => new { Key = g.Key, Count = g.Count() })
                .ToDictionaryAsync(x => x.Key, x => x.Count, ct);

            var overview = new List<object>();
            // Each account costs one extra query for its newest counted play, which supplies the
            // fallback address and client and the lastPlay block.
            foreach (var u in users)
            {
                // A newer watch can postdate the last sign-in record, so take
                // whichever is the freshest of the three.
                var last = await Counted(db).Where(p => p.UserId == u.Id)
                    .OrderByDescending(p => p.LastSeenUtc).FirstOrDefaultAsync(ct);
                // The latest of the three timestamps that are set. If all three are null the
                // filtered sequence is empty and the nullable Max returns null instead of
                // throwing.
                var lastSeen = new[] { u.LastSeenAtUtc, u.LastLoginAtUtc, last?.LastSeenUtc }
                    .Where(x => x.HasValue).Max();
                // The address stored on the account wins; otherwise the newest play's IP address
                // is used, and it may also be null.
                var address = u.LastSeenAddress ?? last?.IpAddress;

                overview.Add(new
                {
                    u.Id,
                    u.Username,
                    u.Email,
                    u.Role,
                    u.Disabled,
                    u.ImportedFrom,
                    hasPassword = !string.IsNullOrEmpty(u.PasswordHash),
                    avatar = avatarById.GetValueOrDefault(u.Id),
                    createdAtUtc = u.CreatedAtUtc,
                    lastLoginAtUtc = u.LastLoginAtUtc,
                    lastSeenAtUtc = lastSeen,
                    lastSeenAddress = address,
                    lastSeenRemote = IsRemote(address),
                    lastSeenClient = u.LastSeenClient ?? last?.Client ?? last?.Device,
                    lastPlay = last is null ? null : new
                    {
                        itemId = last.ItemId,
                        title = TitleOf(last),
                        at = last.LastSeenUtc,
                        device = last.Device,
                        client = last.Client,
                        method = last.Method
                    },
                    plays = watchedWindowById.GetValueOrDefault(u.Id)?.Plays ?? 0,
                    playHours = Math.Round((watchedWindowById.GetValueOrDefault(u.Id)?.Seconds ?? 0) / 3600.0, 1),
                    plays30d = watchedById.GetValueOrDefault(u.Id)?.Plays ?? 0,
                    hours30d = Math.Round((watchedById.GetValueOrDefault(u.Id)?.Seconds ?? 0) / 3600.0, 1),
                    devices = devicesById.GetValueOrDefault(u.Id),
                    profiles = profilesById.GetValueOrDefault(u.Id),
                    failed30d = loginsById.GetValueOrDefault(u.Id)
                });
            }

            // Returns the clamped days value so the caller knows which window the plays and
            // playHours figures cover.
            return Results.Ok(new { days, users = overview });
        });

        // One account, drilled into.
        admin.MapGet("/stats/users/{id:guid}", async (Guid id, MarqueeDb db, CancellationToken ct) =>
        {
            // This lookup has no LinkedServerId filter, so accounts left out of the list can still
            // be opened by id.
            var user = await db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == id, ct);
            // An unknown id returns 404 before any other query runs.
            if (user is null) return Results.NotFound();

            // Every counted play for the account is loaded. The address, device, recent,
            // top-title, window and histogram figures below are all computed in memory from this
            // one list.
            var plays = await Counted(db).Where(p => p.UserId == id).ToListAsync(ct);
            var profiles = await db.Profiles.AsNoTracking().Where(p => p.UserId == id)
                .OrderBy(p => p.SortOrder).ToListAsync(ct);
            var devices = await db.Devices.AsNoTracking().Where(d => d.UserId == id).ToListAsync(ct);
            // Only the newest 500 sign-ins are loaded, so address login counts and the succeeded
            // and failed totals cover at most those 500.
            var recentLogins = await db.Logins.AsNoTracking()
                .Where(l => l.UserId == id).OrderByDescending(l => l.AtUtc).Take(500)
                .ToListAsync(ct);
            // Read once so every window below measures from the same instant.
            var now = DateTime.UtcNow;

            // Every address the account has been seen at: from its watches, its
            // sign-ins, the last address each device reported and its last visit.
            var addresses = plays
                .Where(p => p.IpAddress is not null)
                .Select(p => (Address: p.IpAddress!, AtUtc: p.LastSeenUtc, Client: p.Client ?? p.Device, Plays: 1, Logins: 0))
                .Concat(recentLogins.Where(l => l.IpAddress is not null)
                    .Select(l => (Address: l.IpAddress!, AtUtc: l.AtUtc, Client: l.Client ?? l.Device ?? "", Plays: 0, Logins: 1)))
                .Concat(devices.Where(d => d.LastAddress is not null)
                    .Select(d => (Address: d.LastAddress!, AtUtc: d.LastSeenAtUtc, Client: LoginLog.AppClient(d.Platform, d.AppVersion, d.Method), Plays: 0, Logins: 0)))
                .Concat(user.LastSeenAddress is not null && user.LastSeenAtUtc is { } seen
                    ? [(Address: user.LastSeenAddress, AtUtc: seen, Client: user.LastSeenClient ?? "", Plays: 0, Logins: 0)]
                    : Enumerable.Empty<(string Address, DateTime AtUtc, string Client, int Plays, int Logins)>())
                .GroupBy(x => x.Address)
                .Select(g =>
                {
                    // A group is never empty, so MaxBy cannot return null here. The client comes
                    // from the newest source for that address. Device and last-visit entries add 0
                    // plays and 0 logins, so they only move the first and last seen times. For
                    // example, an address with 3 plays and 2 sign-ins reports plays 3 and logins
                    // 2.
                    var newest = g.MaxBy(x => x.AtUtc)!;
                    return new
                    {
                        address = g.Key,
                        remote = IsRemote(g.Key),
                        firstSeenAtUtc = g.Min(x => x.AtUtc),
                        lastSeenAtUtc = newest.AtUtc,
                        client = newest.Client,
                        plays = g.Sum(x => x.Plays),
                        logins = g.Sum(x => x.Logins)
                    };
                })
                .OrderByDescending(x => x.lastSeenAtUtc)
                .ToList();

            // What it was watched on.
            var byDevice = plays.GroupBy(p => new { Client = p.Client ?? "", p.Device })
                .Select(g => new
                {
                    client = g.Key.Client.Length > 0 ? g.Key.Client : null,
                    device = g.Key.Device,
                    plays = g.Count(),
                    hours = Math.Round(g.Sum(p => p.WatchedSeconds) / 3600.0, 1),
                    lastSeenAtUtc = g.Max(p => p.LastSeenUtc)
                })
                .OrderByDescending(d => d.plays).ToList();

            // Sorted newest first, so DistinctBy on show id (or item id for films) keeps only the
            // latest episode of each show. At most 12 entries are kept.
            var recent = plays.OrderByDescending(p => p.LastSeenUtc)
                .DistinctBy(p => p.ShowId ?? p.ItemId).Take(12).ToList();
            // Ranked by play count, with total hours breaking ties. The title comes from the first
            // play in each group. Hours stay unrounded here and are rounded to one decimal in
            // Title.
            var topMovies = plays.Where(p => p.ItemType == ItemType.Movie).GroupBy(p => p.ItemId)
                .Select(g => new { id = g.Key, title = g.First().Title, plays = g.Count(),
                    hours = g.Sum(p => p.WatchedSeconds) / 3600.0 })
                .OrderByDescending(x => x.plays).ThenByDescending(x => x.hours).Take(5).ToList();
            // Grouped by show, so every episode play adds to its show's total. The title falls
            // back to the play's own Title when ShowTitle is null.
            var topShows = plays.Where(p => p.ShowId is not null).GroupBy(p => p.ShowId!.Value)
                .Select(g => new { id = g.Key, title = g.First().ShowTitle ?? g.First().Title,
                    plays = g.Count(), hours = g.Sum(p => p.WatchedSeconds) / 3600.0 })
                .OrderByDescending(x => x.plays).ThenByDescending(x => x.hours).Take(5).ToList();

            // Posters for everything the user has touched, so they read as something
            // recognisable rather than a list of ids.
            var ids = recent.Select(p => p.ShowId ?? p.ItemId).Concat(recent.Select(p => p.ItemId))
                .Concat(topMovies.Select(m => m.id)).Concat(topShows.Select(s => s.id)).Distinct().ToList();
            // The id list becomes an IN query. Ids with no item row have no poster and report
            // titleExists false.
            var art = await db.Items.AsNoTracking().Where(i => ids.Contains(i.Id))
                .Select(i => new { i.Id, i.Poster, i.Year })
                .ToDictionaryAsync(i => i.Id, ct);

            // Start times are shifted into the server's local time zone for the hour and weekday
            // charts. SpecifyKind forces Utc, because ConvertTimeFromUtc rejects a value whose
            // Kind is Local.
            var local = plays.Select(p => TimeZoneInfo.ConvertTimeFromUtc(
                DateTime.SpecifyKind(p.StartedAtUtc, DateTimeKind.Utc), TimeZoneInfo.Local)).ToList();
            // A null span means all plays. Otherwise a play is included when its start falls
            // within the span before now, so "7d" covers the last 168 hours.
            object Window(string key, TimeSpan? span)
            {
                var windowed = span is null ? plays : plays.Where(p => p.StartedAtUtc >= now - span).ToList();
                return new { key, plays = windowed.Count,
                    hours = Math.Round(windowed.Sum(p => p.WatchedSeconds) / 3600.0, 1) };
            }
            // copies is always 1. Poster and Year are null when the item has no row in art.
            object Title(Guid itemId, string title, int count, double hours)
                => new { itemId, title, poster = art.GetValueOrDefault(itemId)?.Poster,
                    art.GetValueOrDefault(itemId)?.Year, plays = count, copies = 1,
                    hours = Math.Round(hours, 1), titleExists = art.ContainsKey(itemId) };

            // Null when the account has no counted plays. Every use below goes through `?.`.
            var lastPlay = plays.MaxBy(p => p.LastSeenUtc);
            // byHour has 24 buckets in local time. byWeekday maps DayOfWeek through (dow + 6) % 7,
            // so Monday (1) becomes index 0 and Sunday (0) becomes index 6.
            return Results.Ok(new
            {
                user = new
                {
                    user.Id,
                    user.Username,
                    user.Email,
                    user.Role,
                    user.Disabled,
                    user.ImportedFrom,
                    hasPassword = !string.IsNullOrEmpty(user.PasswordHash),
                    avatar = profiles.FirstOrDefault(p => p.Id == user.Id)?.Avatar ?? 0,
                    createdAtUtc = user.CreatedAtUtc,
                    lastLoginAtUtc = user.LastLoginAtUtc,
                    lastSeenAtUtc = new[] { user.LastSeenAtUtc, user.LastLoginAtUtc, lastPlay?.LastSeenUtc }
                        .Where(x => x.HasValue).Max(),
                    lastSeenAddress = user.LastSeenAddress ?? lastPlay?.IpAddress,
                    lastSeenRemote = IsRemote(user.LastSeenAddress ?? lastPlay?.IpAddress),
                    lastSeenClient = user.LastSeenClient ?? lastPlay?.Client ?? lastPlay?.Device
                },
                windows = new[] { Window("24h", TimeSpan.FromDays(1)), Window("7d", TimeSpan.FromDays(7)),
                    Window("30d", TimeSpan.FromDays(30)), Window("all", null) },
                profiles = profiles.Select(pr =>
                {
                    // Plays whose ProfileId matches none of the listed profiles are not counted
                    // under any profile.
                    var mine = plays.Where(p => p.ProfileId == pr.Id).ToList();
                    return new
                    {
                        pr.Id,
                        pr.Name,
                        pr.Avatar,
                        pr.IsKids,
                        plays = mine.Count,
                        hours = Math.Round(mine.Sum(p => p.WatchedSeconds) / 3600.0, 1),
                        lastSeenAtUtc = mine.Count == 0 ? (DateTime?)null : mine.Max(p => p.LastSeenUtc)
                    };
                }),
                watches = byDevice,
                devices = devices.OrderByDescending(d => d.LastSeenAtUtc).Select(d => new
                {
                    d.Id,
                    d.Name,
                    d.Platform,
                    d.AppVersion,
                    d.Method,
                    d.CreatedAtUtc,
                    d.LastSeenAtUtc,
                    d.LastAddress,
                    remote = IsRemote(d.LastAddress)
                }),
                addresses,
                recentLogins = recentLogins.Take(50).Select(l => new
                {
                    l.AtUtc,
                    l.Success,
                    l.Failure,
                    l.Kind,
                    l.Client,
                    l.Device,
                    l.IpAddress,
                    l.Remote
                }),
                loginsSucceeded = recentLogins.Count(l => l.Success),
                loginsFailed = recentLogins.Count(l => !l.Success),
                recent = recent.Select(p =>
                {
                    // For episodes the id and poster are the show's, not the episode's. Progress
                    // is position divided by duration, capped at 1: 5400 of 3600 seconds gives 1.
                    // A duration of 0 gives 0 instead of dividing.
                    var itemId = p.ShowId ?? p.ItemId;
                    return new
                    {
                        itemId,
                        title = p.ShowTitle ?? p.Title,
                        subtitle = p.ShowTitle is null ? null : $"S{p.SeasonNumber:00}E{p.EpisodeNumber:00} · {p.Title}",
                        poster = art.GetValueOrDefault(itemId)?.Poster,
                        at = p.LastSeenUtc,
                        progress = p.DurationSeconds > 0 ? Math.Min(1d, p.PositionSeconds / p.DurationSeconds) : 0d,
                        completed = p.Completed,
                        titleExists = art.ContainsKey(itemId)
                    };
                }),
                topMovies = topMovies.Select(m => Title(m.id, m.title, m.plays, m.hours)),
                topShows = topShows.Select(s => Title(s.id, s.title, s.plays, s.hours)),
                byHour = Enumerable.Range(0, 24).Select(h => local.Count(x => x.Hour == h)),
                byWeekday = Enumerable.Range(0, 7).Select(d =>
                    local.Count(x => (int)x.DayOfWeek is var dow && (dow + 6) % 7 == d)),
                byMethod = plays.GroupBy(p => p.Method)
                    .Select(g => new { method = g.Key, plays = g.Count() })
            });
        });
    }
}
