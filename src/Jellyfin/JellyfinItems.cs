using System.Linq.Expressions;
using System.Security.Claims;
using Marquee.Server.Auth;
using Marquee.Server.Data;
using Marquee.Server.Groups;
using Marquee.Server.Infrastructure;
using Marquee.Server.Media;
using Marquee.Server.Profiles;
using Marquee.Server.Settings;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Jellyfin;

/// <summary>
/// The item handlers of the Jellyfin API: queries, one item, resume, latest, next up, seasons and episodes, similar,
/// search hints, genres, ancestors, filters, artwork, and the favourite and played marks. Everything is read per
/// profile: favourites are the profile's watchlist entries, played is its progress row's Watched.
/// </summary>
public static class JellyfinItems
{
    /// <summary>The items the caller may see: its libraries and its age limit.</summary>
    private static IQueryable<MediaItem> Visible(MarqueeDb db, ClaimsPrincipal principal)
        => db.Items.AsNoTracking().AllowedFor(db, principal.Access());

    /// <summary>Jellyfin lists arrive comma-separated (genres pipe-separated); blanks are skipped.</summary>
    public static string[] List(string? value)
        => (value ?? "").Split([',', '|'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// The item types a list of Jellyfin type names stands for. Null when no names are given (no filter); names
    /// that stand for nothing here are skipped, so a list of only such names gives an empty array and no items.
    /// </summary>
    public static ItemType[]? Types(string? names)
    {
        var list = List(names);
        return list.Length == 0 ? null
            : list.SelectMany(n => JellyfinDtos.TypesFor(n) ?? []).Distinct().ToArray();
    }

    public static Guid? ParseId(string? id) => Guid.TryParse(id, out var g) ? g : null;

    /// <summary>
    /// One page: StartIndex items are skipped (a negative start counts as 0), and Limit items are taken when it is
    /// above 0; no limit or 0 takes the rest.
    /// </summary>
    public static IQueryable<T> Page<T>(IQueryable<T> q, int? startIndex, int? limit)
    {
        q = q.Skip(Math.Max(0, startIndex ?? 0));
        return limit is > 0 ? q.Take(limit.Value) : q;
    }

    /// <summary>
    /// The order of the first sort name this server knows (SortName when none), descending when SortOrder starts
    /// with "Descending"; ties always fall back to the sort title. DatePlayed is the profile's last play.
    /// </summary>
    public static IQueryable<MediaItem> Order(IQueryable<MediaItem> q, string? sortBy, string? sortOrder, MarqueeDb db, Guid profileId)
    {
        Expression<Func<MediaItem, DateTime?>> played = i => db.Progress
            .Where(p => p.ProfileId == profileId && p.ItemId == i.Id).Select(p => (DateTime?)p.UpdatedAtUtc).FirstOrDefault();
        var desc = List(sortOrder).FirstOrDefault()?.StartsWith("Desc", StringComparison.OrdinalIgnoreCase) == true;
        var key = List(sortBy).Select(s => s.ToLowerInvariant()).FirstOrDefault(s => s is "sortname" or "name"
            or "datecreated" or "premieredate" or "productionyear" or "communityrating" or "criticrating"
            or "runtime" or "random" or "indexnumber" or "parentindexnumber" or "dateplayed" or "datelastcontentadded");
        IOrderedQueryable<MediaItem> o = key switch
        {
            "datecreated" => desc ? q.OrderByDescending(i => i.AddedAtUtc) : q.OrderBy(i => i.AddedAtUtc),
            "datelastcontentadded" => desc ? q.OrderByDescending(i => i.LastEpisodeAddedAtUtc ?? i.AddedAtUtc)
                : q.OrderBy(i => i.LastEpisodeAddedAtUtc ?? i.AddedAtUtc),
            "premieredate" => desc ? q.OrderByDescending(i => i.ReleaseDate) : q.OrderBy(i => i.ReleaseDate),
            "productionyear" => desc ? q.OrderByDescending(i => i.Year) : q.OrderBy(i => i.Year),
            "communityrating" => desc ? q.OrderByDescending(i => i.TmdbRating) : q.OrderBy(i => i.TmdbRating),
            "criticrating" => desc ? q.OrderByDescending(i => i.RottenTomatoes) : q.OrderBy(i => i.RottenTomatoes),
            "runtime" => desc ? q.OrderByDescending(i => i.RuntimeMinutes) : q.OrderBy(i => i.RuntimeMinutes),
            "dateplayed" => desc ? q.OrderByDescending(played) : q.OrderBy(played),
            "random" => q.OrderBy(i => EF.Functions.Random()),
            "indexnumber" or "parentindexnumber" => desc
                ? q.OrderByDescending(i => i.SeasonNumber).ThenByDescending(i => i.EpisodeNumber)
                : q.OrderBy(i => i.SeasonNumber).ThenBy(i => i.EpisodeNumber),
            _ => desc ? q.OrderByDescending(i => i.SortTitle) : q.OrderBy(i => i.SortTitle),
        };
        return o.ThenBy(i => i.SortTitle).ThenBy(i => i.Title);
    }

    /// <summary>Describes a batch of items for the caller's profile, in the order given.</summary>
    private static async Task<List<Dictionary<string, object?>>> DescribeAsync(
        MarqueeDb db, SettingsService settings, ClaimsPrincipal principal, IReadOnlyCollection<MediaItem> items, CancellationToken ct)
    {
        var ctx = await JellyfinDtos.Context.LoadAsync(
            db, await JellyfinEndpoints.ServerIdAsync(settings, ct), principal.ProfileId()!.Value, items, ct);
        return items.Select(i => JellyfinDtos.Item(i, ctx)).ToList();
    }

    private static async Task<IResult> PagedAsync(IQueryable<MediaItem> q, int? startIndex, int? limit,
        MarqueeDb db, SettingsService settings, ClaimsPrincipal principal, CancellationToken ct)
    {
        var total = await q.CountAsync(ct);
        var items = await Page(q, startIndex, limit).ToListAsync(ct);
        return JellyfinDtos.Ok(JellyfinDtos.Page(
            await DescribeAsync(db, settings, principal, items, ct), total, Math.Max(0, startIndex ?? 0)));
    }

    /// <summary>
    /// GET /Items: a library or folder's children (ParentId), or everything (Recursive), narrowed by type, search
    /// term, ids, genres and the favourite, played and resumable filters, then sorted and paged.
    /// </summary>
    public static async Task<IResult> Query(ClaimsPrincipal principal, MarqueeDb db, SettingsService settings,
        string? parentId, string? includeItemTypes, string? excludeItemTypes, string? mediaTypes, bool? recursive,
        string? searchTerm, string? nameStartsWith, string? ids, string? genres, string? genreIds, string? years,
        string? filters, bool? isFavorite, bool? isPlayed, string? sortBy, string? sortOrder,
        int? startIndex, int? limit, CancellationToken ct)
    {
        var profileId = principal.ProfileId()!.Value;
        var q = Visible(db, principal).Where(i => i.Type != ItemType.Extra);
        var idList = List(ids).Select(ParseId).OfType<Guid>().ToList();
        if (idList.Count > 0) q = q.Where(i => idList.Contains(i.Id));

        if (ParseId(parentId) is { } parent)
        {
            if (await db.Libraries.AnyAsync(l => l.Id == parent, ct))
                q = recursive == true ? q.Where(i => i.LibraryId == parent)
                    : q.Where(i => i.LibraryId == parent && i.ParentId == null && i.ShowId == null);
            else
                // A show's recursive children are its seasons and episodes; otherwise the direct children.
                q = recursive == true ? q.Where(i => i.ParentId == parent || i.ShowId == parent)
                    : q.Where(i => i.ParentId == parent);
        }
        else if (recursive != true && idList.Count == 0)
            q = q.Where(i => i.ParentId == null && i.ShowId == null);

        if (Types(includeItemTypes) is { } include) q = q.Where(i => include.Contains(i.Type));
        if (Types(excludeItemTypes) is { } exclude) q = q.Where(i => !exclude.Contains(i.Type));
        var media = List(mediaTypes).Select(m => m.ToLowerInvariant()).ToList();
        if (media.Count > 0)
            q = q.Where(i => (media.Contains("audio") && i.Type == ItemType.Track)
                || (media.Contains("photo") && i.Type == ItemType.Photo)
                || (media.Contains("video") && (i.Type == ItemType.Movie || i.Type == ItemType.Episode
                    || i.Type == ItemType.MusicVideo || i.Type == ItemType.Video)));

        if (!string.IsNullOrWhiteSpace(searchTerm))
        {
            var pattern = "%" + searchTerm.Trim() + "%";
            q = q.Where(i => EF.Functions.Like(i.Title, pattern)
                || (i.OriginalTitle != null && EF.Functions.Like(i.OriginalTitle, pattern)));
        }
        if (!string.IsNullOrEmpty(nameStartsWith))
        {
            var prefix = nameStartsWith + "%";
            q = q.Where(i => EF.Functions.Like(i.SortTitle, prefix) || EF.Functions.Like(i.Title, prefix));
        }
        var yearList = List(years).Select(y => int.TryParse(y, out var n) ? n : (int?)null).OfType<int>().ToList();
        if (yearList.Count > 0) q = q.Where(i => i.Year != null && yearList.Contains(i.Year.Value));

        var genreNames = List(genres).ToList();
        var genreGuids = List(genreIds).Select(ParseId).OfType<Guid>().ToHashSet();
        if (genreGuids.Count > 0)
            genreNames.AddRange((await GenreNamesAsync(Visible(db, principal), ct))
                .Where(g => genreGuids.Contains(JellyfinDtos.NameId("genre", g))));
        if (genreNames.Count > 0 || genreGuids.Count > 0)
            q = q.Where(i => i.Genres.Any(g => genreNames.Contains(g)));

        var flags = List(filters).Select(f => f.ToLowerInvariant()).ToHashSet();
        if (isFavorite == true || flags.Contains("isfavorite"))
            q = q.Where(i => db.WatchlistItems.Any(w => w.ProfileId == profileId && w.ItemId == i.Id));
        if (isPlayed == true || flags.Contains("isplayed"))
            q = q.Where(i => db.Progress.Any(p => p.ProfileId == profileId && p.ItemId == i.Id && p.Watched));
        if (isPlayed == false || flags.Contains("isunplayed"))
            q = q.Where(i => !db.Progress.Any(p => p.ProfileId == profileId && p.ItemId == i.Id && p.Watched));
        if (flags.Contains("isresumable"))
            q = q.Where(i => db.Progress.Any(p => p.ProfileId == profileId && p.ItemId == i.Id
                && !p.Watched && p.PositionSeconds > 0));

        return await PagedAsync(Order(q, sortBy, sortOrder, db, profileId), startIndex, limit, db, settings, principal, ct);
    }

    /// <summary>GET /Items/{id}: one item with its files as media sources; full paths for admins only.</summary>
    public static async Task<IResult> Single(Guid id, ClaimsPrincipal principal, MarqueeDb db, SettingsService settings,
        CancellationToken ct)
    {
        var item = await Visible(db, principal).FirstOrDefaultAsync(i => i.Id == id, ct);
        if (item is null) return Results.NotFound();
        var files = JellyfinDtos.IsPlayable(item.Type)
            ? await db.Files.AsNoTracking().Where(f => f.ItemId == id).OrderByDescending(f => f.Height).ToListAsync(ct)
            : null;
        var ctx = await JellyfinDtos.Context.LoadAsync(
            db, await JellyfinEndpoints.ServerIdAsync(settings, ct), principal.ProfileId()!.Value, [item], ct);
        return JellyfinDtos.Ok(JellyfinDtos.Item(item, ctx, files, principal.IsInRole("Admin")));
    }

    /// <summary>GET /UserItems/Resume: started, unfinished titles of the profile, the most recent first.</summary>
    public static async Task<IResult> Resume(ClaimsPrincipal principal, MarqueeDb db, SettingsService settings,
        string? parentId, string? includeItemTypes, string? mediaTypes, int? startIndex, int? limit, CancellationToken ct)
    {
        var profileId = principal.ProfileId()!.Value;
        var q = Visible(db, principal).Where(i => i.Type != ItemType.Extra);
        if (ParseId(parentId) is { } parent) q = q.Where(i => i.LibraryId == parent || i.ShowId == parent);
        if (Types(includeItemTypes) is { } include) q = q.Where(i => include.Contains(i.Type));
        if (List(mediaTypes).Any(m => m.Equals("Audio", StringComparison.OrdinalIgnoreCase)))
            q = q.Where(i => i.Type == ItemType.Track);
        else q = q.Where(i => i.Type != ItemType.Track);
        var resumed = from i in q
            join p in db.Progress.AsNoTracking() on i.Id equals p.ItemId
            where p.ProfileId == profileId && !p.Watched && p.PositionSeconds > 0 && !p.HiddenFromContinue
            orderby p.UpdatedAtUtc descending
            select i;
        return await PagedAsync(resumed, startIndex, limit, db, settings, principal, ct);
    }

    /// <summary>
    /// GET /Items/Latest: a library's newest top-level titles (a show counts from its newest episode), as a plain
    /// array. Limit defaults to 16.
    /// </summary>
    public static async Task<IResult> Latest(ClaimsPrincipal principal, MarqueeDb db, SettingsService settings,
        string? parentId, string? includeItemTypes, int? limit, CancellationToken ct)
    {
        // Albums stand for a music library's titles, as shows stand for their episodes.
        var q = Visible(db, principal).Where(i => (i.ParentId == null && i.ShowId == null && i.Type != ItemType.Artist
            || i.Type == ItemType.MusicAlbum) && i.Type != ItemType.Extra);
        if (ParseId(parentId) is { } parent) q = q.Where(i => i.LibraryId == parent);
        if (Types(includeItemTypes) is { } include)
        {
            // Episodes and tracks asked for are shown as their shows and albums, the way the latest row groups them.
            ItemType[] types = [.. include,
                .. include.Contains(ItemType.Episode) ? [ItemType.Show] : Array.Empty<ItemType>(),
                .. include.Contains(ItemType.Track) ? [ItemType.MusicAlbum] : Array.Empty<ItemType>()];
            q = q.Where(i => types.Contains(i.Type));
        }
        var items = await q.OrderByDescending(i => i.LastEpisodeAddedAtUtc ?? i.AddedAtUtc)
            .Take(limit is > 0 ? limit.Value : 16).ToListAsync(ct);
        return JellyfinDtos.Ok(await DescribeAsync(db, settings, principal, items, ct));
    }

    /// <summary>
    /// GET /Shows/NextUp: per show the profile has watched, the first unwatched episode after the last one it
    /// watched, the most recently watched show first. SeriesId narrows it to one show.
    /// </summary>
    public static async Task<IResult> NextUp(ClaimsPrincipal principal, MarqueeDb db, SettingsService settings,
        string? seriesId, string? parentId, int? startIndex, int? limit, CancellationToken ct)
    {
        var profileId = principal.ProfileId()!.Value;
        var watched = await (from p in db.Progress.AsNoTracking()
                join e in db.Items.AsNoTracking() on p.ItemId equals e.Id
                where p.ProfileId == profileId && p.Watched && e.Type == ItemType.Episode && e.ShowId != null
                select new { ShowId = e.ShowId!.Value, e.Id, e.SeasonNumber, e.EpisodeNumber, p.UpdatedAtUtc })
            .ToListAsync(ct);
        if (ParseId(seriesId) is { } only) watched = watched.Where(w => w.ShowId == only).ToList();
        var showIds = watched.Select(w => w.ShowId).Distinct().ToList();
        var episodes = await Visible(db, principal)
            .Where(e => e.Type == ItemType.Episode && e.ShowId != null && showIds.Contains(e.ShowId.Value))
            .ToListAsync(ct);
        if (ParseId(parentId) is { } lib) episodes = episodes.Where(e => e.LibraryId == lib).ToList();
        var seen = watched.Select(w => w.Id).ToHashSet();

        var next = new List<MediaItem>();
        foreach (var show in watched.GroupBy(w => w.ShowId).OrderByDescending(g => g.Max(w => w.UpdatedAtUtc)))
        {
            var last = show.OrderByDescending(w => w.UpdatedAtUtc).First();
            var candidate = NextEpisode(episodes.Where(e => e.ShowId == show.Key), last.SeasonNumber, last.EpisodeNumber, seen);
            if (candidate is not null) next.Add(candidate);
        }
        var page = next.Skip(Math.Max(0, startIndex ?? 0)).Take(limit is > 0 ? limit.Value : int.MaxValue).ToList();
        return JellyfinDtos.Ok(JellyfinDtos.Page(
            await DescribeAsync(db, settings, principal, page, ct), next.Count, Math.Max(0, startIndex ?? 0)));
    }

    /// <summary>
    /// The first episode after season/episode in airing order (specials, season 0, left out) that is not in seen.
    /// </summary>
    public static MediaItem? NextEpisode(IEnumerable<MediaItem> episodes, int? season, int? episode, IReadOnlySet<Guid> seen)
        => episodes.Where(e => e.SeasonNumber is > 0)
            .OrderBy(e => e.SeasonNumber).ThenBy(e => e.EpisodeNumber)
            .FirstOrDefault(e => !seen.Contains(e.Id)
                && (e.SeasonNumber > (season ?? 0)
                    || (e.SeasonNumber == (season ?? 0) && (e.EpisodeNumber ?? 0) > (episode ?? 0))));

    /// <summary>GET /Shows/{id}/Seasons: the show's seasons in order.</summary>
    public static async Task<IResult> Seasons(Guid id, ClaimsPrincipal principal, MarqueeDb db, SettingsService settings,
        CancellationToken ct)
    {
        var seasons = await Visible(db, principal)
            .Where(s => s.Type == ItemType.Season && (s.ShowId == id || s.ParentId == id))
            .OrderBy(s => s.SeasonNumber).ToListAsync(ct);
        return JellyfinDtos.Ok(JellyfinDtos.Page(
            await DescribeAsync(db, settings, principal, seasons, ct), seasons.Count, 0));
    }

    /// <summary>
    /// GET /Shows/{id}/Episodes: the show's episodes in order, narrowed to one season by SeasonId or Season
    /// (its number); StartItemId starts the list at that episode.
    /// </summary>
    public static async Task<IResult> Episodes(Guid id, ClaimsPrincipal principal, MarqueeDb db, SettingsService settings,
        string? seasonId, int? season, string? startItemId, int? startIndex, int? limit, CancellationToken ct)
    {
        var q = Visible(db, principal).Where(e => e.Type == ItemType.Episode && e.ShowId == id);
        if (ParseId(seasonId) is { } sid) q = q.Where(e => e.ParentId == sid);
        else if (season is { } number) q = q.Where(e => e.SeasonNumber == number);
        var list = await q.OrderBy(e => e.SeasonNumber).ThenBy(e => e.EpisodeNumber).ToListAsync(ct);
        if (ParseId(startItemId) is { } from && list.FindIndex(e => e.Id == from) is var at and >= 0)
            list = list.Skip(at).ToList();
        var page = list.Skip(Math.Max(0, startIndex ?? 0)).Take(limit is > 0 ? limit.Value : int.MaxValue).ToList();
        return JellyfinDtos.Ok(JellyfinDtos.Page(
            await DescribeAsync(db, settings, principal, page, ct), list.Count, Math.Max(0, startIndex ?? 0)));
    }

    /// <summary>GET /Items/{id}/Similar: titles of the same type sharing the most genres, 12 by default.</summary>
    public static async Task<IResult> Similar(Guid id, ClaimsPrincipal principal, MarqueeDb db, SettingsService settings,
        int? limit, CancellationToken ct)
    {
        var item = await Visible(db, principal).FirstOrDefaultAsync(i => i.Id == id, ct);
        if (item is null) return Results.NotFound();
        var genres = item.Genres;
        var candidates = await Visible(db, principal)
            .Where(i => i.Type == item.Type && i.Id != id && i.Genres.Any(g => genres.Contains(g)))
            .ToListAsync(ct);
        var similar = candidates
            .OrderByDescending(i => i.Genres.Count(genres.Contains)).ThenByDescending(i => i.TmdbRating)
            .Take(limit is > 0 ? limit.Value : 12).ToList();
        return JellyfinDtos.Ok(JellyfinDtos.Page(
            await DescribeAsync(db, settings, principal, similar, ct), similar.Count, 0));
    }

    /// <summary>GET /Search/Hints: titles matching the search term, as the short hints the search box lists.</summary>
    public static async Task<IResult> SearchHints(ClaimsPrincipal principal, MarqueeDb db, SettingsService settings,
        string? searchTerm, string? includeItemTypes, int? startIndex, int? limit, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(searchTerm))
            return JellyfinDtos.Ok(new { SearchHints = Array.Empty<object>(), TotalRecordCount = 0 });
        var pattern = "%" + searchTerm.Trim() + "%";
        var q = Visible(db, principal).Where(i => i.Type != ItemType.Extra && i.Type != ItemType.Season
            && (EF.Functions.Like(i.Title, pattern) || (i.OriginalTitle != null && EF.Functions.Like(i.OriginalTitle, pattern))));
        if (Types(includeItemTypes) is { } include) q = q.Where(i => include.Contains(i.Type));
        var total = await q.CountAsync(ct);
        var items = await Page(q.OrderBy(i => i.SortTitle), startIndex, limit is > 0 ? limit : 20).ToListAsync(ct);
        var hints = (await DescribeAsync(db, settings, principal, items, ct)).Select(d => new Dictionary<string, object?>
        {
            ["ItemId"] = d["Id"], ["Id"] = d["Id"], ["Name"] = d["Name"], ["MatchedTerm"] = searchTerm,
            ["IndexNumber"] = d.GetValueOrDefault("IndexNumber"), ["ParentIndexNumber"] = d.GetValueOrDefault("ParentIndexNumber"),
            ["ProductionYear"] = d["ProductionYear"], ["Type"] = d["Type"], ["IsFolder"] = d["IsFolder"],
            ["MediaType"] = d["MediaType"], ["RunTimeTicks"] = d["RunTimeTicks"],
            ["PrimaryImageTag"] = ((Dictionary<string, string>)d["ImageTags"]!).GetValueOrDefault("Primary"),
            ["ThumbImageTag"] = ((Dictionary<string, string>)d["ImageTags"]!).GetValueOrDefault("Thumb"),
            ["Series"] = d.GetValueOrDefault("SeriesName"), ["Album"] = d.GetValueOrDefault("Album"),
            ["AlbumArtist"] = d.GetValueOrDefault("AlbumArtist"), ["Artists"] = d.GetValueOrDefault("Artists") ?? Array.Empty<string>(),
        });
        return JellyfinDtos.Ok(new { SearchHints = hints, TotalRecordCount = total });
    }

    /// <summary>The distinct genre names of the given items, sorted, case-insensitively.</summary>
    private static async Task<List<string>> GenreNamesAsync(IQueryable<MediaItem> q, CancellationToken ct)
        => (await q.Select(i => i.Genres).ToListAsync(ct)).SelectMany(g => g)
            .Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToList();

    private static IQueryable<MediaItem> Scoped(IQueryable<MediaItem> q, string? parentId, string? includeItemTypes)
    {
        if (ParseId(parentId) is { } parent) q = q.Where(i => i.LibraryId == parent || i.ParentId == parent || i.ShowId == parent);
        if (Types(includeItemTypes) is { } include) q = q.Where(i => include.Contains(i.Type));
        return q;
    }

    /// <summary>GET /Genres: the genres of a library (or all), as pseudo-items with a stable id.</summary>
    public static async Task<IResult> Genres(ClaimsPrincipal principal, MarqueeDb db, SettingsService settings,
        string? parentId, string? includeItemTypes, string? searchTerm, int? startIndex, int? limit, CancellationToken ct)
    {
        var serverId = await JellyfinEndpoints.ServerIdAsync(settings, ct);
        var names = await GenreNamesAsync(Scoped(Visible(db, principal), parentId, includeItemTypes), ct);
        if (!string.IsNullOrWhiteSpace(searchTerm))
            names = names.Where(n => n.Contains(searchTerm.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
        var page = Page(names.AsQueryable(), startIndex, limit).Select(n => (object)new
        {
            Name = n, ServerId = JellyfinDtos.Id(serverId), Id = JellyfinDtos.Id(JellyfinDtos.NameId("genre", n)),
            Type = "Genre", IsFolder = true, SortName = n.ToLowerInvariant(),
            ImageTags = new Dictionary<string, string>(), BackdropImageTags = Array.Empty<string>(),
            LocationType = "FileSystem", MediaType = "Unknown",
        }).ToList();
        return JellyfinDtos.Ok(JellyfinDtos.Page(page, names.Count, Math.Max(0, startIndex ?? 0)));
    }

    /// <summary>GET /Items/{id}/Ancestors: the parents up to the library (season, show, album...), nearest first.</summary>
    public static async Task<IResult> Ancestors(Guid id, ClaimsPrincipal principal, MarqueeDb db, SettingsService settings,
        CancellationToken ct)
    {
        var item = await Visible(db, principal).FirstOrDefaultAsync(i => i.Id == id, ct);
        if (item is null) return Results.NotFound();
        var chain = new List<MediaItem>();
        // The parent first, then the show when it is not that parent; at most a few steps.
        for (var next = item.ParentId ?? item.ShowId; next is { } pid && chain.Count < 10;)
        {
            var parent = await db.Items.AsNoTracking().FirstOrDefaultAsync(i => i.Id == pid, ct);
            if (parent is null) break;
            chain.Add(parent);
            next = parent.ParentId ?? parent.ShowId;
        }
        if (item.ShowId is { } show && chain.All(c => c.Id != show)
            && await db.Items.AsNoTracking().FirstOrDefaultAsync(i => i.Id == show, ct) is { } s)
            chain.Add(s);
        var list = new List<object>(await DescribeAsync(db, settings, principal, chain, ct));
        var library = await db.Libraries.AsNoTracking().FirstOrDefaultAsync(l => l.Id == item.LibraryId, ct);
        if (library is not null)
            list.Add(JellyfinDtos.View(library, await JellyfinEndpoints.ServerIdAsync(settings, ct), 0));
        return JellyfinDtos.Ok(list);
    }

    /// <summary>GET /Items/Filters(2): the genres, ratings and years a library's titles hold, for the filter menu.</summary>
    public static async Task<IResult> Filters(ClaimsPrincipal principal, MarqueeDb db,
        string? parentId, string? includeItemTypes, CancellationToken ct)
    {
        var q = Scoped(Visible(db, principal), parentId, includeItemTypes);
        var genres = await GenreNamesAsync(q, ct);
        var ratings = await q.Where(i => i.ContentRating != null).Select(i => i.ContentRating!).Distinct().OrderBy(r => r).ToListAsync(ct);
        var years = await q.Where(i => i.Year != null).Select(i => i.Year!.Value).Distinct().OrderBy(y => y).ToListAsync(ct);
        return JellyfinDtos.Ok(new { Genres = genres, Tags = Array.Empty<string>(), OfficialRatings = ratings, Years = years });
    }

    /// <summary>
    /// GET /Items/{id}/Images/{type}: the artwork file behind the item's image tag: local artwork from the artwork
    /// folder, any other file from the image host's cache. Primary, Thumb, Backdrop and Logo; anything else 404.
    /// </summary>
    public static async Task<IResult> Image(Guid id, string type, MarqueeDb db, AppPaths paths,
        IHttpClientFactory httpFactory, MetadataHealth health, LocalArtwork local, CancellationToken ct)
    {
        var item = await db.Items.AsNoTracking().FirstOrDefaultAsync(i => i.Id == id, ct);
        if (item is null) return Results.NotFound();
        var image = type.ToLowerInvariant() switch
        {
            "primary" => JellyfinDtos.PrimaryImage(item),
            "thumb" => item.Backdrop ?? item.Still,
            "backdrop" => item.Backdrop,
            "logo" => item.Logo,
            _ => null,
        };
        if (string.IsNullOrEmpty(image)) return Results.NotFound();
        var file = image.TrimStart('/');
        string? path;
        if (LocalArtwork.IsLocal(file)) path = Path.Combine(local.Folder, file);
        else
        {
            // The image host's sizes: stills and backdrops have their own, posters and logos w500.
            var size = image == item.Backdrop ? "w1280" : image == item.Still ? "w300" : "w500";
            try { path = await BrowseEndpoints.CachedImageAsync(paths, httpFactory, health, size, file, ct); }
            catch (HttpRequestException) { path = null; }
        }
        if (path is null || !File.Exists(path)) return Results.NotFound();
        return Results.File(path, path.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg");
    }

    /// <summary>
    /// Marks or unmarks a favourite: on adds the item to the profile's default watchlist, off takes it out of every
    /// list of the profile (any entry reads as a favourite). Answers the item's user data.
    /// </summary>
    public static async Task<IResult> SetFavorite(Guid id, bool on, ClaimsPrincipal principal, MarqueeDb db, CancellationToken ct)
    {
        var profileId = principal.ProfileId()!.Value;
        if (!await Visible(db, principal).AnyAsync(i => i.Id == id, ct)) return Results.NotFound();
        if (on)
        {
            var listId = await WatchlistEndpoints.DefaultListIdAsync(db, profileId, ct);
            if (!await db.WatchlistItems.AnyAsync(w => w.ListId == listId && w.ItemId == id, ct))
            {
                db.WatchlistItems.Add(new WatchlistEntry { ListId = listId, ProfileId = profileId, ItemId = id });
                await db.SaveChangesAsync(ct);
            }
        }
        else await db.WatchlistItems.Where(w => w.ProfileId == profileId && w.ItemId == id).ExecuteDeleteAsync(ct);
        var progress = await db.Progress.AsNoTracking().FirstOrDefaultAsync(p => p.ProfileId == profileId && p.ItemId == id, ct);
        return JellyfinDtos.Ok(JellyfinDtos.UserData(id, progress, on));
    }

    /// <summary>
    /// Marks an item played or unplayed for the profile. A show or season marks all its episodes. Played clears
    /// the resume position and counts a play; unplayed keeps the play count.
    /// </summary>
    public static async Task<IResult> SetPlayed(Guid id, bool on, ClaimsPrincipal principal, MarqueeDb db, CancellationToken ct)
    {
        var profileId = principal.ProfileId()!.Value;
        var item = await Visible(db, principal).FirstOrDefaultAsync(i => i.Id == id, ct);
        if (item is null) return Results.NotFound();
        var folder = item.Type is ItemType.Show or ItemType.Season;
        var ids = folder
            ? await Visible(db, principal).Where(e => e.Type == ItemType.Episode && (e.ShowId == id || e.ParentId == id))
                .Select(e => e.Id).ToListAsync(ct)
            : [id];
        var rows = await db.Progress.Where(p => p.ProfileId == profileId && ids.Contains(p.ItemId)).ToListAsync(ct);
        foreach (var itemId in ids)
        {
            var p = rows.FirstOrDefault(r => r.ItemId == itemId);
            if (p is null)
            {
                if (!on) continue;
                db.Progress.Add(p = new PlaybackProgress { ProfileId = profileId, ItemId = itemId });
            }
            if (on && !p.Watched) p.PlayCount++;
            p.Watched = on;
            p.PositionSeconds = 0;
            p.UpdatedAtUtc = DateTime.UtcNow;
        }
        await db.SaveChangesAsync(ct);
        var own = await db.Progress.AsNoTracking().FirstOrDefaultAsync(p => p.ProfileId == profileId && p.ItemId == id, ct);
        var favorite = await db.WatchlistItems.AnyAsync(w => w.ProfileId == profileId && w.ItemId == id, ct);
        // A show or season answers with its episodes' state: no unplayed ones when played.
        return JellyfinDtos.Ok(JellyfinDtos.UserData(id, own, favorite, folder ? (on ? 0 : ids.Count) : null));
    }
}
