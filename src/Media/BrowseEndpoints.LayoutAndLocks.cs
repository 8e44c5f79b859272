using System.Linq.Expressions;
using System.Security.Claims;
using System.Text.Json;
using Marquee.Server.Auth;
using Marquee.Server.Data;
using Marquee.Server.Groups;
using Marquee.Server.Settings;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Media;

public static partial class BrowseEndpoints
{
    internal static async Task<List<(Library Library, RecommendationRow Row)>> HomeRowsAsync(
        MarqueeDb db, SettingsService settings, ClaimsPrincipal principal, IEnumerable<Library> libraries, CancellationToken ct)
    {
        var config = await settings.GetAsync<RecommendationSettings>(ct);
        var userId = AuthHelpers.UserId(principal);
        // A user id with no matching row counts as non-admin.
        var admin = await db.Users.AsNoTracking().AnyAsync(u => u.Id == userId && u.Role == UserRole.Admin, ct);
        // Admins get rows marked Home; other users only rows marked SharedHome.
        return libraries.SelectMany(l => config.For(l)
            .Where(r => admin ? r.Home : r.SharedHome)
            .Select(r => (Library: l, Row: r)))
            .ToList();
    }

    // The stored layout merged with what's currently available: saved sections that no longer
    // exist are dropped, and rows/collections a profile hasn't saved yet are added after their
    // library's last section (or at the end), so a new row shows for everyone without
    // overriding existing order.
    internal static List<HomeSection> MergeSections(
        string? json, IEnumerable<(Library Library, RecommendationRow Row)> rows, IEnumerable<Collection> collections)
    {
        // A stored "null" gives an empty list, so every available section is then added in default
        // order.
        var sections = JsonSerializer.Deserialize<List<HomeSection>>(json ?? "null", LibraryScanner.Json) ?? [];
        var available = new List<(string id, Guid? library)>
        {
            ("continue", null),
            ("watchlist", null),
        };
        available.AddRange(rows.Select(r => (Recommendations.SectionId(r.Library.Id, r.Row.Type), (Guid?)r.Library.Id)));
        available.AddRange(collections.Select(c => ($"collection:{c.Id}", (Guid?)c.LibraryId)));

        // Keeps the saved order and each section's saved flag. Sections whose row or collection is
        // no longer available are dropped.
        var result = sections.Where(s => available.Any(a => a.id == s.Id)).ToList();
        // The filter reads result lazily while the loop adds to it, so an id listed twice in
        // available is added only once.
        foreach (var (id, library) in available.Where(a => !result.Any(s => s.Id == a.id)))
        {
            // Finds the last kept section that is one of this library's rows or collections. A new
            // section goes right after it, so it stays with its library. Sections with no library
            // (continue, watchlist), or whose library has nothing kept, go at the end.
            var index = library is null ? -1 : result.FindLastIndex(s => available.Any(a => a.id == s.Id && a.library == library));
            if (index >= 0) result.Insert(index + 1, new HomeSection(id, true));
            else result.Add(new HomeSection(id, true));
        }
        return result;
    }

    private static async Task<IResult> GetLayout(
        ClaimsPrincipal principal, MarqueeDb db, SettingsService settings, CancellationToken ct)
    {
        var layout = await LoadLayoutAsync(db, AuthHelpers.ProfileId(principal)!.Value, ct);
        var libs = await db.Libraries.AsNoTracking().OrderBy(l => l.SortOrder).ThenBy(l => l.Name).ToListAsync(ct);
        var allowed = libs.Where(l => principal.Access().AllowsLibrary(l.Id)).ToList();
        var onHome = await OnHomeCollectionsAsync(db, allowed, ct);
        var rows = await HomeRowsAsync(db, settings, principal, allowed, ct);
        return Results.Ok(new
        {
            sections = MergeSections(layout.SectionsJson, rows, onHome),
            rows = rows.Select(r => new
            {
                id = Recommendations.SectionId(r.Library.Id, r.Row.Type),
                libraryId = r.Library.Id,
                type = Recommendations.TypeName(r.Row.Type),
            }),
            collections = onHome.Select(c => new { id = c.Id, name = c.Name, libraryId = c.LibraryId }),
            hidden = layout.HiddenLibraries,
            libraries = allowed.Select(l => new { id = l.Id, name = l.Name, kind = l.Kind }),
        });
    }

    private static async Task<IResult> SaveLayout(
        HomeLayoutRequest req, ClaimsPrincipal principal, MarqueeDb db, CancellationToken ct)
    {
        var userId = AuthHelpers.ProfileId(principal)!.Value;
        var layout = await db.HomeLayouts.FirstOrDefaultAsync(l => l.ProfileId == userId, ct);
        if (layout is null)
        {
            layout = new UserHomeLayout { ProfileId = userId };
            db.HomeLayouts.Add(layout);
        }
        // Both lists are capped at 100 entries to bound what one request can store.
        layout.SectionsJson = JsonSerializer.Serialize(req.Sections.Take(100).ToList(), LibraryScanner.Json);
        layout.HiddenLibraries = req.HiddenLibraries.Take(100).ToList();
        await db.SaveChangesAsync(ct);
        return Results.NoContent();
    }

    internal static IResult LockedResult() => Results.Json(new { error = "library_locked" }, statusCode: 403);

    // Confirms the library PIN and records an unlock for this session. Failed attempts are
    // throttled per client and library, falling back to the session (Groups.LibraryLocks), so a
    // 4-digit PIN can't be guessed one request at a time.
    private static async Task<IResult> Unlock(
        Guid id, UnlockRequest req, ClaimsPrincipal principal, HttpContext http, MarqueeDb db, CancellationToken ct)
    {
        var lib = await db.Libraries.AsNoTracking().FirstOrDefaultAsync(l => l.Id == id, ct);
        // An unseen library gets the same 404 as a missing one, so its existence isn't revealed.
        if (lib is null || !principal.Access().SeesLibrary(id)) return Results.NotFound();
        // A library without a PIN needs no unlock.
        if (lib.PinHash is null) return Results.NoContent();
        var session = LibraryLocks.KeyFor(http, true);
        if (session is null) return Results.Unauthorized();
        // Without a per-client key, attempts count against the session itself.
        var key = LibraryLocks.AttemptKey(http, id) ?? session;
        var retry = LibraryLocks.RetryAfter(key);
        // Throttling is checked before the PIN, so even a correct PIN is refused until the wait
        // ends.
        if (retry > 0) return Results.Json(new { error = "too_many_attempts", seconds = retry }, statusCode: 429);
        if (string.IsNullOrEmpty(req.Pin) || !LibraryLocks.Verify(lib, req.Pin))
        {
            LibraryLocks.Failed(key);
            return Results.Json(new { error = "invalid_pin" }, statusCode: 403);
        }
        LibraryLocks.ClearFailures(key);
        LibraryLocks.Unlock(session, id);
        // The cast truncates, e.g. 90.5 minutes reports 90.
        return Results.Ok(new { minutes = (int)LibraryLocks.UnlockFor.TotalMinutes });
    }

    private static IResult Lock(Guid id, HttpContext http)
    {
        var session = LibraryLocks.KeyFor(http, false);
        // Locking with no session still returns 204, so the call can be repeated.
        if (session is not null) LibraryLocks.Lock(session, id);
        return Results.NoContent();
    }

    // The show-or-movie level of a library: navigable items, the watch-state aggregation
    // roots, and the genre/watch scope of the library query.
    internal static ItemType TopType(LibraryKind kind) => kind switch
    {
        LibraryKind.Shows => ItemType.Show,
        LibraryKind.MusicVideos => ItemType.MusicVideo,
        LibraryKind.Photos or LibraryKind.OtherVideos => ItemType.Album,
        LibraryKind.Music => ItemType.MusicAlbum,
        LibraryKind.Audiobooks => ItemType.Audiobook,
        LibraryKind.Podcasts => ItemType.Podcast,
        _ => ItemType.Movie,
    };

    private static IQueryable<MediaItem> LibraryQuery(
        MarqueeDb db, ClaimsPrincipal principal, Library lib, SmartRules rules, string sort, Guid userId, bool reverse = false)
    {
        var type = TopType(lib.Kind);
        // Smart rules filter the top-level items before sorting.
        return SortLibrary(db, rules.Apply(TopItems(db, principal, lib.Id, type), db, lib.Id, type, userId), sort, type, userId, reverse);
    }
}
