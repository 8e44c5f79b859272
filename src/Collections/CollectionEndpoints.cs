/*
 * Serves the HTTP routes for reading and managing collections: three read routes on the api group,
 * and admin routes under /collections. The read handlers load a collection and its library, check
 * library access from the caller's claims, and ask CollectionService.Items for an item query
 * scoped to that access and profile. They then count that query, page it and turn the page into
 * cards through BrowseEndpoints. Write handlers change tracked MarqueeDb entities and save once at
 * the end. Create and AddItems share AddAsync, which appends CollectionItem rows with rising Order
 * values, and Create and Update share Validate. Any hand edit of a shelf's contents turns its Kind
 * into Manual, and almost every lookup skips rows flagged Dismissed.
 */
using System.Security.Claims;
using System.Text.Json.Serialization;
using Marquee.Server.Auth;
using Marquee.Server.Data;
using Marquee.Server.Groups;
using Marquee.Server.Media;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Collections;

/// <summary>Collections: named sets of a library's top-level items. Manual ones are filled by hand;
/// smart ones by rules; saga ones follow a film's TMDb series. Signed-in members read; admins manage.</summary>
public static class CollectionEndpoints
{
    /// <summary>
    /// The only sort names Validate accepts; "custom" is further refused for smart collections.
    /// </summary>
    private static readonly string[] Sorts = ["custom", "release", "title", "added", "rating", "year"];

    public static void MapCollectionEndpoints(this RouteGroupBuilder api)
    {
        api.MapGet("/libraries/{id:guid}/collections", LibraryCollections);
        api.MapGet("/collections/{id:guid}", Get);
        api.MapGet("/items/{id:guid}/collections", ForItem);
    }

    public static void MapCollectionAdminEndpoints(this RouteGroupBuilder admin)
    {
        var g = admin.MapGroup("/collections");
        g.MapGet("", Editable);
        g.MapPost("", Create);
        g.MapPut("/{id:guid}", Update);
        g.MapDelete("/{id:guid}", Delete);
        g.MapPost("/{id:guid}/items", AddItems);
        g.MapDelete("/{id:guid}/items/{itemId:guid}", RemoveItem);
        g.MapPut("/{id:guid}/order", Reorder);
        g.MapPost("/preview", Preview);
        // Reports the count returned by SyncSagasAsync as "added".
        g.MapPost("/sync", async (CollectionService collections, CancellationToken ct) =>
            Results.Ok(new { added = await collections.SyncSagasAsync(ct: ct) }));
    }

    // --- the library's shelves ------------------------------------------------------------------------

    private static async Task<IResult> LibraryCollections(Guid id, ClaimsPrincipal principal, MarqueeDb db,
        CollectionService collections, CancellationToken ct)
    {
        var lib = await db.Libraries.AsNoTracking().FirstOrDefaultAsync(l => l.Id == id, ct);
        // A missing library and one the caller may not open both give 404, so the two cannot be
        // told apart.
        if (lib is null || !principal.Access().AllowsLibrary(id)) return Results.NotFound();

        var cols = await db.Collections.AsNoTracking().Where(c => c.LibraryId == id && !c.Dismissed)
            .OrderBy(c => c.SortTitle).ToListAsync(ct);

        // TopType picks the item type shown for this library kind, and CardsAsync drops shelves
        // the caller would see as empty.
        return Results.Ok(await CardsAsync(cols, BrowseEndpoints.TopType(lib.Kind), principal, collections, ct));
    }

    /// <summary>Cards for a row of shelves, each with what the caller may see of it; empty ones are left out.</summary>
    internal static async Task<List<CollectionCard>> CardsAsync(List<Collection> list, ItemType type,
        ClaimsPrincipal principal, CollectionService collections, CancellationToken ct)
    {
        var access = principal.Access();
        // Value is read without a check, so this requires a principal that carries a profile id.
        var profile = principal.ProfileId()!.Value;
        var cards = new List<CollectionCard>();
        foreach (var c in list)
        {
            // The same scoped query is run twice per shelf, once to count and once for posters, so
            // the count and the posters follow the same access rules.
            var q = collections.Items(c, type, access, profile);
            var count = await q.CountAsync(ct);
            if (count == 0) continue;
            // A shelf reads better with posters beside the name than a row of letters.
            var posters = await q.Where(i => i.Poster != null).Select(i => i.Poster!).Take(4).ToListAsync(ct);
            // The card holds the shelf's own poster and backdrop as stored, plus up to four item
            // posters as a fallback collage.
            cards.Add(new CollectionCard(c.Id, c.Name, c.Kind, count, c.Poster, c.Backdrop, posters));
        }
        return cards;
    }

    /// <summary>A shelf and what's on it.</summary>
    /// <remarks>An anonymous caller and a member with parental controls also ask about collections, and
    /// "not yours" is all they should hear — not that there's a shelf they can't see.</remarks>
    private static async Task<IResult> Get(Guid id, ClaimsPrincipal principal, MarqueeDb db,
        CollectionService collections, CancellationToken ct, int skip = 0, int take = 120)
    {
        var c = await db.Collections.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id && !x.Dismissed, ct);
        var lib = c is null ? null
            : await db.Libraries.AsNoTracking().FirstOrDefaultAsync(l => l.Id == c.LibraryId, ct);
        // Missing, dismissed, orphaned and inaccessible shelves all give the same 404.
        if (c is null || lib is null || !principal.Access().AllowsLibrary(lib.Id)) return Results.NotFound();

        var profile = principal.ProfileId()!.Value;
        var q = collections.Items(c, BrowseEndpoints.TopType(lib.Kind), principal.Access(), profile);
        var total = await q.CountAsync(ct);

        // An admin previewing an unfilled shelf still needs to see it — it's the thing they're making —
        // where the same shelf behind the screens would simply not be there.
        if (total == 0 && !principal.IsInRole("Admin")) return Results.NotFound();

        // Negative skip becomes 0 and take is held to 1–500; for example take=0 reads 1 item, and
        // take=1000 reads 500.
        var page = await q.Skip(Math.Max(0, skip)).Take(Math.Clamp(take, 1, 500)).ToListAsync(ct);
        // The collage is built only when the shelf has no poster of its own, and only from items
        // on the current page.
        var posters = c.Poster is null ? page.Where(i => i.Poster != null).Select(i => i.Poster!).Take(4).ToList() : [];

        // The backdrop falls back to the first item on this page that has one, and rules are
        // returned only for smart shelves.
        return Results.Ok(new
        {
            c.Id, c.Name, c.Overview, c.Kind, c.Sort, c.OnHome,
            c.Poster, backdrop = c.Backdrop ?? page.FirstOrDefault(i => i.Backdrop != null)?.Backdrop, posters,
            rules = c.Kind == CollectionKind.Smart ? SmartRules.Parse(c.RulesJson) : null,
            libraryId = lib.Id, libraryName = lib.Name, libraryKind = lib.Kind,
            total, items = await BrowseEndpoints.ToCardsAsync(db, profile, page, ct),
        });
    }

    /// <summary>Which shelves this item is on, film series first, each with a few of its titles.</summary>
    /// <remarks>A shelf where the caller can see no more than this one title is left out.</remarks>
    private static async Task<IResult> ForItem(Guid id, ClaimsPrincipal principal, MarqueeDb db,
        CollectionService collections, CancellationToken ct)
    {
        // The item is looked up through the age filter, so a title hidden from this caller gives
        // 404 like a missing one.
        var item = await AgeFilter.AllowedFor(db.Items.AsNoTracking(), db, principal.Access())
            .FirstOrDefaultAsync(i => i.Id == id, ct);
        if (item is null) return Results.NotFound();

        // Only stored membership rows are checked, so smart shelves are excluded. Sorting
        // descending on the Saga test puts film series before the rest. Take(4) runs before
        // visibility is checked, so fewer than four shelves may come back.
        var shelves = await db.Collections.AsNoTracking()
            .Where(c => !c.Dismissed && c.Kind != CollectionKind.Smart &&
                db.CollectionItems.Any(ci => ci.CollectionId == c.Id && ci.ItemId == id))
            .OrderByDescending(c => c.Kind == CollectionKind.Saga)
            .ThenBy(c => c.SortTitle)
            .Take(4)
            .ToListAsync(ct);

        var profile = principal.ProfileId()!.Value;
        var result = new List<object>();
        foreach (var c in shelves)
        {
            // Items are listed using this item's own type, capped at 40 per shelf.
            var items = await collections.Items(c, item.Type, principal.Access(), profile).Take(40).ToListAsync(ct);
            if (items.Count <= 1) continue;
            result.Add(new { c.Id, c.Name, c.Kind, items = await BrowseEndpoints.ToCardsAsync(db, profile, items, ct) });
        }
        return Results.Ok(result);
    }

    // --- maintaining the shelves ----------------------------------------------------------------------

    /// <summary>The shelves that can be filled by hand, with their size and whether they already hold
    /// the given item.</summary>
    private static async Task<IResult> Editable(MarqueeDb db, CancellationToken ct, Guid? libraryId = null, Guid? itemId = null)
    {
        // The count is the raw number of membership rows, not filtered by who is asking, and
        // contains is always false when no itemId is given.
        var lists = await db.Collections.AsNoTracking()
            .Where(c => !c.Dismissed && c.Kind != CollectionKind.Smart &&
                (libraryId == null || c.LibraryId == libraryId))
            .OrderBy(c => c.SortTitle)
            .Select(c => new
            {
                id = c.Id, name = c.Name, kind = c.Kind, libraryId = c.LibraryId,
                count = db.CollectionItems.Count(ci => ci.CollectionId == c.Id),
                contains = itemId != null && db.CollectionItems.Any(ci => ci.CollectionId == c.Id && ci.ItemId == itemId),
            })
            .ToListAsync(ct);
        return Results.Ok(lists);
    }

    /// <summary>
    /// A null name or sort means "leave as is" and passes, which Update relies on. The first
    /// failing check's message is returned, or null if all pass; for example a name of "   " gives
    /// the naming error.
    /// </summary>
    private static string? Validate(string? name, string? sort, CollectionKind kind)
    {
        if (name != null && string.IsNullOrWhiteSpace(name)) return "Give the collection a name.";
        if (name != null && name.Length > 120) return "The name is too long.";
        if (sort != null && Array.IndexOf(Sorts, sort) < 0) return "Unknown sort order.";
        if (sort == "custom" && kind == CollectionKind.Smart) return "A smart collection can't be ordered by hand.";
        return null;
    }

    private static async Task<IResult> Create(CollectionRequest req, MarqueeDb db, CancellationToken ct)
    {
        var lib = await db.Libraries.AsNoTracking().FirstOrDefaultAsync(l => l.Id == req.LibraryId, ct);
        // Only movie, series and music video libraries can hold collections.
        if (lib is null || lib.Kind is not (LibraryKind.Movies or LibraryKind.Shows or LibraryKind.MusicVideos))
            return Results.BadRequest(new { error = "Collections are for movie, series and music video libraries." });
        if (req.Kind == CollectionKind.Saga)
            return Results.BadRequest(new { error = "Film series are made by themselves." });

        // When no sort is given, smart shelves default to "added" and others to "custom", which
        // keeps the default clear of Validate's smart-plus-custom check.
        var sort = req.Sort ?? (req.Kind == CollectionKind.Smart ? "added" : "custom");
        // A missing name is checked as "", so it fails the blank-name test; this is what makes
        // req.Name! below non-null.
        var bad = Validate(req.Name ?? "", sort, req.Kind);
        if (bad != null) return Results.BadRequest(new { error = bad });

        var rules = req.Rules?.Normalized();
        // A smart shelf must keep at least one filter after normalizing.
        if (req.Kind == CollectionKind.Smart && (rules == null || rules.IsEmpty))
            return Results.BadRequest(new { error = "Choose at least one filter." });

        var name = req.Name!.Trim();
        // Rules are stored only for smart shelves; any rules sent with a manual one are dropped.
        var c = new Collection
        {
            LibraryId = lib.Id, Kind = req.Kind, Name = name, SortTitle = FilenameParser.SortTitle(name),
            Overview = string.IsNullOrWhiteSpace(req.Overview) ? null : req.Overview.Trim(),
            RulesJson = req.Kind == CollectionKind.Smart ? rules!.ToJson() : null,
            Sort = sort, OnHome = req.OnHome,
        };
        db.Collections.Add(c);
        // AddAsync only stages rows in the same change set, so the shelf and its first items are
        // written by the single save below.
        if (req.Kind == CollectionKind.Manual && req.ItemIds is { Count: > 0 })
            await AddAsync(db, c, req.ItemIds, ct);
        await db.SaveChangesAsync(ct);
        return Results.Ok(new { id = c.Id });
    }

    private static async Task<IResult> Update(Guid id, CollectionUpdate req, MarqueeDb db, CancellationToken ct)
    {
        // The entity is tracked, so the property changes below are written by SaveChangesAsync.
        var c = await db.Collections.FirstOrDefaultAsync(x => x.Id == id && !x.Dismissed, ct);
        if (c is null) return Results.NotFound();
        // Validated against the stored kind, because Kind cannot be changed through this route.
        var bad = Validate(req.Name, req.Sort, c.Kind);
        if (bad != null) return Results.BadRequest(new { error = bad });

        if (req.Name != null) { c.Name = req.Name.Trim(); c.SortTitle = FilenameParser.SortTitle(c.Name); }
        if (req.Overview != null) c.Overview = string.IsNullOrWhiteSpace(req.Overview) ? null : req.Overview.Trim();
        // Rules sent for a non-smart shelf are ignored. Returning on empty rules skips the save,
        // so the name and overview already set above are not stored either.
        if (req.Rules != null && c.Kind == CollectionKind.Smart)
        {
            var rules = req.Rules.Normalized();
            if (rules.IsEmpty) return Results.BadRequest(new { error = "Choose at least one filter." });
            c.RulesJson = rules.ToJson();
        }
        // A null sort or OnHome keeps the stored value.
        c.Sort = req.Sort ?? c.Sort;
        c.OnHome = req.OnHome ?? c.OnHome;
        c.UpdatedAtUtc = DateTime.UtcNow;
        await db.SaveChangesAsync(ct);
        return Results.NoContent();
    }

    private static async Task<IResult> Delete(Guid id, MarqueeDb db, CancellationToken ct)
    {
        var c = await db.Collections.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (c is null) return Results.NotFound();
        // ExecuteDeleteAsync runs in the database at once, apart from the save below, so the
        // membership rows are gone even if that save then fails.
        await db.CollectionItems.Where(ci => ci.CollectionId == id).ExecuteDeleteAsync(ct);
        // A shelf linked to a TMDb series keeps its row, flagged Dismissed, set back to Saga and
        // taken off the home screen; lookups that filter on Dismissed no longer see it. Any other
        // shelf is removed outright.
        if (c.TmdbCollectionId != null) { c.Dismissed = true; c.Kind = CollectionKind.Saga; c.OnHome = false; }
        else db.Collections.Remove(c);
        await db.SaveChangesAsync(ct);
        return Results.NoContent();
    }

    // --- maintaining a shelf's contents ---------------------------------------------------------------

    private static async Task<IResult> AddItems(Guid id, CollectionItemsRequest req, MarqueeDb db, CancellationToken ct)
    {
        var c = await db.Collections.FirstOrDefaultAsync(x => x.Id == id && !x.Dismissed, ct);
        // A missing or dismissed shelf gives 404, and a smart one gives 400.
        if (c is null || c.Kind == CollectionKind.Smart)
            return c is null ? Results.NotFound() : Results.BadRequest(new { error = "A smart collection fills itself." });
        var added = await AddAsync(db, c, req.ItemIds, ct);
        await db.SaveChangesAsync(ct);
        return Results.Ok(new { added });
    }

    private static async Task<int> AddAsync(MarqueeDb db, Collection c, List<Guid> ids, CancellationToken ct)
    {
        // FirstAsync throws if the shelf's library row is gone.
        var lib = await db.Libraries.AsNoTracking().FirstAsync(l => l.Id == c.LibraryId, ct);
        var type = BrowseEndpoints.TopType(lib.Kind);
        // Duplicates are dropped and at most 500 ids are used; 600 distinct ids keep only the
        // first 500.
        var wanted = ids.Distinct().Take(500).ToList();
        // Only items from the shelf's own library with its top item type count, so ids from other
        // libraries, or episodes, are ignored.
        var real = await db.Items.Where(i => wanted.Contains(i.Id) && i.LibraryId == c.LibraryId && i.Type == type)
            .Select(i => i.Id).ToListAsync(ct);
        var have = await db.CollectionItems.Where(ci => ci.CollectionId == c.Id)
            .Select(ci => new { ci.ItemId, ci.Order }).ToListAsync(ct);
        // New items go after the current highest position; with orders 0, 1 and 5 already stored,
        // new rows take 6, 7 and so on.
        var order = have.Count == 0 ? 0 : have.Max(h => h.Order) + 1;

        // Request order is kept, while unknown ids and items already on the shelf are skipped.
        var added = wanted.Where(real.Contains).Where(i => have.All(h => h.ItemId != i)).ToList();
        foreach (var iid in added)
            db.CollectionItems.Add(new CollectionItem { CollectionId = c.Id, ItemId = iid, Order = order++ });
        // Adding anything turns a saga or manual shelf into Manual; if nothing was added, the
        // shelf is left unchanged.
        if (added.Count > 0) { c.Kind = CollectionKind.Manual; c.UpdatedAtUtc = DateTime.UtcNow; }
        return added.Count;
    }

    private static async Task<IResult> RemoveItem(Guid id, Guid itemId, MarqueeDb db, CancellationToken ct)
    {
        var c = await db.Collections.FirstOrDefaultAsync(x => x.Id == id && !x.Dismissed, ct);
        if (c is null || c.Kind == CollectionKind.Smart) return Results.NotFound();
        // The delete runs in the database at once, and the route returns 204 even when the item
        // was not on the shelf.
        var n = await db.CollectionItems.Where(ci => ci.CollectionId == id && ci.ItemId == itemId).ExecuteDeleteAsync(ct);
        // Kind and timestamp change only when a row was actually removed, and only then is the
        // tracked shelf saved.
        if (n > 0) { c.Kind = CollectionKind.Manual; c.UpdatedAtUtc = DateTime.UtcNow; await db.SaveChangesAsync(ct); }
        return Results.NoContent();
    }

    /// <summary>Reorder by id: every passed item gets the position it now holds, in the order given;
    /// the rest follow in their old order.</summary>
    private static async Task<IResult> Reorder(Guid id, CollectionItemsRequest req, MarqueeDb db, CancellationToken ct)
    {
        var c = await db.Collections.FirstOrDefaultAsync(x => x.Id == id && !x.Dismissed, ct);
        if (c is null || c.Kind == CollectionKind.Smart) return Results.NotFound();
        var rows = await db.CollectionItems.Where(ci => ci.CollectionId == id).ToListAsync(ct);
        // Ids not on the shelf are harmless, since only existing rows are visited.
        var order = req.ItemIds.Distinct().ToList();
        foreach (var r in rows)
        {
            var at = order.IndexOf(r.ItemId);
            // Unlisted rows are shifted past the listed ones and keep their relative order. For
            // example, with A=0, B=1, C=2 and the ids [C, A], the result is C=0, A=1 and B=2+1=3.
            // Gaps are fine, because the order is only used for sorting.
            r.Order = at >= 0 ? at : order.Count + r.Order;
        }
        // Reordering by hand switches the shelf to custom sort, so the new order is what gets
        // shown.
        c.Sort = "custom";
        c.Kind = CollectionKind.Manual;
        c.UpdatedAtUtc = DateTime.UtcNow;
        await db.SaveChangesAsync(ct);
        return Results.NoContent();
    }

    /// <summary>How many items a set of rules matches right now, and a few to look at.</summary>
    /// <remarks>Scoped to who's asking, like everything else here: tuning a rule needs to say how many
    /// films <i>you</i> would collect, and an adult's preview must not confirm that the children's
    /// library holds some. The preview is a picture of what saving would produce for this caller.</remarks>
    private static async Task<IResult> Preview(PreviewRequest req, ClaimsPrincipal principal,
        MarqueeDb db, CancellationToken ct)
    {
        var lib = await db.Libraries.AsNoTracking().FirstOrDefaultAsync(l => l.Id == req.LibraryId, ct);
        // Only a missing library gives 404 here; scoping the items to the caller is left to
        // TopItems.
        if (lib is null) return Results.NotFound();
        var type = BrowseEndpoints.TopType(lib.Kind);
        // Missing rules are treated as a fresh SmartRules and go through the same Normalized step
        // as on save.
        var rules = (req.Rules ?? new SmartRules()).Normalized();
        var profile = principal.ProfileId()!.Value;

        // The caller-scoped top items are filtered by the rules and then sorted by the requested
        // sort, before any limit is applied.
        var q = SmartRules.Sort(rules.Apply(BrowseEndpoints.TopItems(db, principal, lib.Id, type), db, lib.Id, type, profile), req.Sort, type);
        // The rule's limit is applied before counting, so total never goes past it.
        if (rules.Limit is { } n) q = q.Take(n);
        var total = await q.CountAsync(ct);
        // Only the first 12 matches are sent back as sample cards.
        var items = await q.Take(12).ToListAsync(ct);
        return Results.Ok(new { total, items = await BrowseEndpoints.ToCardsAsync(db, profile, items, ct) });
    }
}

/// <summary>
/// Body for Create; Rules is used only for smart shelves and ItemIds only for manual ones.
/// </summary>
public sealed record CollectionRequest(string? Name, string? Sort, string? Overview,
    CollectionKind Kind, SmartRules? Rules, List<Guid>? ItemIds, bool OnHome, Guid LibraryId);

/// <summary>
/// Body for Update; every null field leaves the stored value unchanged.
/// </summary>
public sealed record CollectionUpdate(string? Name, string? Sort, string? Overview,
    SmartRules? Rules, bool? OnHome);

/// <summary>
/// Shared by AddItems, where the list is the items to add, and Reorder, where it is the new order.
/// </summary>
public sealed record CollectionItemsRequest(List<Guid> ItemIds);

/// <summary>
/// Body for Preview; Sort goes straight to SmartRules.Sort.
/// </summary>
public sealed record PreviewRequest(Guid LibraryId, SmartRules? Rules, string? Sort);
