/*
 * Maps the per-profile watchlist HTTP API onto a route group: listing, creating, renaming and
 * deleting lists, adding and removing titles, toggling share tokens, and reading a list by its
 * share token. Each handler takes the caller's profile from the claims principal. Owned-list
 * routes go through OwnListAsync, or filter by ProfileId directly. DefaultListIdAsync creates the
 * default list on first contact, so routes call it before they count, read or write. The legacy
 * /watchlist routes reuse AddAsync, RemoveAsync and ShareAsync against that default list. Card
 * building goes to BrowseEndpoints.WatchlistCardsAsync with the caller's access.
 */
using System.Collections.Concurrent;
using System.Security.Claims;
using Marquee.Server.Auth;
using Marquee.Server.Data;
using Marquee.Server.Groups;
using Marquee.Server.Media;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Profiles;

/// <summary>The multi-list watchlist API — now per profile (<c>/api/watchlists</c>).</summary>
public static class WatchlistEndpoints
{
    /// <summary>
    /// Counts every list the profile has, the default one included; the POST check uses &gt;=, so
    /// 49 existing lists allow one more and 50 are refused.
    /// </summary>
    public const int MaxLists = 50;
    /// <summary>
    /// Longer names are cut to this length by CleanName, not rejected.
    /// </summary>
    public const int MaxNameLength = 60;

    /// <summary>
    /// Enabled true creates a token or keeps the current one; false clears it.
    /// </summary>
    public sealed record ShareRequest(bool Enabled);

    /// <summary>
    /// Name may be null or blank; CleanName turns both into null.
    /// </summary>
    public sealed record ListRequest(string? Name);

    /// <summary>Profile watchlists keep the old single-watchlist rows: the default list's
    /// entries are the former <c>/api/watchlist</c> items. A profile with none (first
    /// contact) gets an untouched default list here.</summary>
    public static async Task<Guid> DefaultListIdAsync(MarqueeDb db, Guid profileId, CancellationToken ct)
    {
        // The cast to Guid? makes FirstOrDefaultAsync yield null, not Guid.Empty, when no default
        // list exists yet.
        var id = await db.Watchlists.Where(l => l.ProfileId == profileId && l.IsDefault)
            .Select(l => (Guid?)l.Id).FirstOrDefaultAsync(ct);
        if (id is not null) return id.Value;
        // The new default list has no Name; its Id is read after SaveChangesAsync has stored the
        // row.
        var list = new Watchlist { ProfileId = profileId, IsDefault = true };
        db.Watchlists.Add(list);
        await db.SaveChangesAsync(ct);
        return list.Id;
    }

    public static void MapWatchlistEndpoints(this RouteGroupBuilder api)
    {
        // All this profile's lists, default first, each with entry count + newest posters.
        // The poster query runs once (not per list).
        api.MapGet("/watchlists", async (ClaimsPrincipal principal, MarqueeDb db, CancellationToken ct) =>
        {
            var profileId = principal.ProfileId()!.Value;
            // Run for its side effect, so a first-contact profile sees its default list in the
            // summaries.
            await DefaultListIdAsync(db, profileId, ct);
            return Results.Ok(await SummariesAsync(db, profileId, principal.Access(), ct));
        });

        api.MapPost("/watchlists", async (ListRequest req, ClaimsPrincipal principal, MarqueeDb db, CancellationToken ct) =>
        {
            var profileId = principal.ProfileId()!.Value;
            var name = CleanName(req.Name);
            if (name is null) return Results.BadRequest(new { error = "list_name_required" });
            await DefaultListIdAsync(db, profileId, ct); // keep the default list a list of its own
            if (await db.Watchlists.CountAsync(l => l.ProfileId == profileId, ct) >= MaxLists)
                return Results.BadRequest(new { error = "too_many_lists" });
            var list = new Watchlist { ProfileId = profileId, Name = name };
            db.Watchlists.Add(list);
            await db.SaveChangesAsync(ct);
            // Same fields as one SummariesAsync entry, with zero count and no posters, since the
            // list is new and empty.
            return Results.Ok(new { id = list.Id, name = list.Name, isDefault = false, shareToken = (string?)null, count = 0, posters = Array.Empty<string>() });
        });

        // One list with its full (visibility-filtered) cards.
        api.MapGet("/watchlists/{id:guid}", async (Guid id, ClaimsPrincipal principal, MarqueeDb db, CancellationToken ct) =>
        {
            var profileId = principal.ProfileId()!.Value;
            // The ProfileId filter makes another profile's list id return 404, like an unknown id.
            var list = await db.Watchlists.AsNoTracking()
                .FirstOrDefaultAsync(l => l.Id == id && l.ProfileId == profileId, ct);
            if (list is null) return Results.NotFound();
            // At most 1000 cards here; the legacy single-list route asks for 500.
            var items = await BrowseEndpoints.WatchlistCardsAsync(db, list.Id, profileId, principal.Access(), 1000, ct);
            return Results.Ok(new { id = list.Id, name = list.Name, isDefault = list.IsDefault,
                shareToken = list.ShareToken, items });
        });

        // The server just caps length and refuses blank custom names
        // (the default list's blank name is its stable identity).
        api.MapPut("/watchlists/{id:guid}", async (Guid id, ListRequest req, ClaimsPrincipal principal, MarqueeDb db, CancellationToken ct) =>
        {
            if (await OwnListAsync(db, principal, id, ct) is not { } list) return Results.NotFound();
            var name = CleanName(req.Name);
            // The default list may be set back to a null name; a custom list must keep a non-blank
            // one.
            if (name is null && !list.IsDefault) return Results.BadRequest(new { error = "list_name_required" });
            list.Name = name;
            await db.SaveChangesAsync(ct);
            return Results.NoContent();
        });

        api.MapDelete("/watchlists/{id:guid}", async (Guid id, ClaimsPrincipal principal, MarqueeDb db, CancellationToken ct) =>
        {
            if (await OwnListAsync(db, principal, id, ct) is not { } list) return Results.NotFound();
            // The default list refuses deletion and keeps its entries.
            if (list.IsDefault) return Results.BadRequest(new { error = "default_list" });
            // ExecuteDeleteAsync runs straight against the database, so the entries are gone
            // before the list removal is saved.
            await db.WatchlistItems.Where(w => w.ListId == id).ExecuteDeleteAsync(ct);
            db.Watchlists.Remove(list);
            await db.SaveChangesAsync(ct);
            return Results.NoContent();
        });

        api.MapPut("/watchlists/{id:guid}/items/{itemId:guid}", async (Guid id, Guid itemId, ClaimsPrincipal principal, MarqueeDb db, CancellationToken ct) =>
        {
            if (await OwnListAsync(db, principal, id, ct) is not { } list) return Results.NotFound();
            return await AddAsync(db, principal, list, itemId, ct);
        });
        api.MapDelete("/watchlists/{id:guid}/items/{itemId:guid}", async (Guid id, Guid itemId, ClaimsPrincipal principal, MarqueeDb db, CancellationToken ct) =>
        {
            if (await OwnListAsync(db, principal, id, ct) is not { } list) return Results.NotFound();
            return await RemoveAsync(db, list.Id, itemId, ct);
        });

        api.MapPost("/watchlists/{id:guid}/share", async (Guid id, ShareRequest req, ClaimsPrincipal principal, MarqueeDb db, CancellationToken ct) =>
        {
            if (await OwnListAsync(db, principal, id, ct) is not { } list) return Results.NotFound();
            return await ShareAsync(db, list, req.Enabled, ct);
        });

        api.MapGet("/watchlists/shared/{token}", Shared);

        // ---------------------------------------------------------------
        // Legacy single-watchlist API (old mobile + web builds) — the
        // same routes map onto the profile's default list.
        // ---------------------------------------------------------------
        api.MapGet("/watchlist", async (ClaimsPrincipal principal, MarqueeDb db, CancellationToken ct) =>
        {
            var profileId = principal.ProfileId()!.Value;
            var listId = await DefaultListIdAsync(db, profileId, ct);
            // FirstAsync finds a row here because DefaultListIdAsync has just ensured the default
            // list exists.
            var token = await db.Watchlists.Where(l => l.Id == listId).Select(l => l.ShareToken).FirstAsync(ct);
            var items = await BrowseEndpoints.WatchlistCardsAsync(db, listId, profileId, principal.Access(), 500, ct);
            return Results.Ok(new { token, items });
        });

        api.MapPut("/watchlist/{id:guid}", async (Guid id, ClaimsPrincipal principal, MarqueeDb db, CancellationToken ct) =>
        {
            var listId = await DefaultListIdAsync(db, principal.ProfileId()!.Value, ct);
            // The tracked Watchlist entity is loaded because AddAsync reads its Id and ProfileId.
            return await AddAsync(db, principal, await db.Watchlists.FirstAsync(l => l.Id == listId, ct), id, ct);
        });
        api.MapDelete("/watchlist/{id:guid}", async (Guid id, ClaimsPrincipal principal, MarqueeDb db, CancellationToken ct)
            => await RemoveAsync(db, await DefaultListIdAsync(db, principal.ProfileId()!.Value, ct), id, ct));

        api.MapPost("/watchlist/share", async (ShareRequest req, ClaimsPrincipal principal, MarqueeDb db, CancellationToken ct) =>
        {
            var listId = await DefaultListIdAsync(db, principal.ProfileId()!.Value, ct);
            // The list is loaded tracked so that ShareAsync's change to ShareToken is written by
            // its SaveChangesAsync.
            return await ShareAsync(db, await db.Watchlists.FirstAsync(l => l.Id == listId, ct), req.Enabled, ct);
        });

        api.MapGet("/watchlist/shared/{token}", Shared);
    }

    private static async Task<IResult> Shared(string token, ClaimsPrincipal principal, MarqueeDb db, CancellationToken ct)
    {
        // Empty tokens and tokens over 64 characters return 404 before any query runs.
        if (string.IsNullOrEmpty(token) || token.Length > 64) return Results.NotFound();
        var list = await db.Watchlists.AsNoTracking().FirstOrDefaultAsync(l => l.ShareToken == token, ct);
        var owner = list is null ? null : await db.Profiles.AsNoTracking().FirstOrDefaultAsync(p => p.Id == list.ProfileId, ct);
        // An unknown token and a list whose owner profile is missing both give the same 404 body.
        if (list is null || owner is null) return Results.NotFound(new { error = "share_invalid" });
        // The username may be null if no user row matches the owner's UserId.
        var username = await db.Users.Where(u => u.Id == owner.UserId).Select(u => u.Username).FirstOrDefaultAsync(ct);
        var viewer = principal.ProfileId()!.Value;
        // Cards are filtered by the viewer's access, not the owner's, so two viewers can see
        // different items from one list.
        var items = await BrowseEndpoints.WatchlistCardsAsync(db, list.Id, viewer, principal.Access(), 1000, ct);
        // Intersect with the viewer's own default (Watch Later) list so the client
        // can show each movie's add/remove state.
        var defaultList = await DefaultListIdAsync(db, viewer, ct);
        // ids.Contains becomes an IN query, so the intersection is a single round trip whatever
        // the card count.
        var ids = items.Select(i => i.Id).ToList();
        var mine = await db.WatchlistItems.Where(w => w.ListId == defaultList && ids.Contains(w.ItemId))
            .Select(w => w.ItemId).ToListAsync(ct);
        return Results.Ok(new
        {
            ownerName = owner.Name, username, avatar = owner.Avatar,
            name = list.Name, isDefault = list.IsDefault, own = owner.Id == viewer,
            items, mine,
        });
    }

    /// <summary>All lists, default first then oldest-first; per list the entry count
    /// and the four newest-added items' posters (for the card's thumbnail mosaic).
    /// The poster join is one query for all lists, not one per list.</summary>
    private static async Task<List<object>> SummariesAsync(MarqueeDb db, Guid profileId, Access access, CancellationToken ct)
    {
        // Lists come back unordered; the ordering is applied in memory below.
        var lists = await db.Watchlists.AsNoTracking().Where(l => l.ProfileId == profileId).ToListAsync(ct);
        // The inner join with AllowedFor drops entries whose item is missing or not allowed, so
        // count and posters reflect only visible titles.
        var all = await db.WatchlistItems.AsNoTracking().Where(w => w.ProfileId == profileId)
            .Join(db.Items.AllowedFor(db, access), w => w.ItemId, i => i.Id,
                (w, i) => new { w.ListId, w.AddedAtUtc, i.Poster })
            .ToListAsync(ct);
        // OrderByDescending on a bool puts true first, which places the default list ahead of the
        // others.
        return lists.OrderByDescending(l => l.IsDefault).ThenBy(l => l.CreatedAtUtc).Select(l =>
        {
            // Entries are grouped in memory per list from the single joined result set.
            var entries = all.Where(e => e.ListId == l.Id).OrderByDescending(e => e.AddedAtUtc).ToList();
            return (object)new
            {
                id = l.Id, name = l.Name, isDefault = l.IsDefault, shareToken = l.ShareToken,
                count = entries.Count,
                posters = entries.Where(e => e.Poster is not null).Take(4).Select(e => e.Poster),
            };
        }).ToList();
    }

    private static async Task<Watchlist?> OwnListAsync(MarqueeDb db, ClaimsPrincipal principal, Guid id, CancellationToken ct)
    {
        var profileId = principal.ProfileId()!.Value;
        // No AsNoTracking, so callers can change the returned list and persist it with
        // SaveChangesAsync.
        return await db.Watchlists.FirstOrDefaultAsync(l => l.Id == id && l.ProfileId == profileId, ct);
    }

    /// <summary>An episode or season adds as its show. 204 covers an
    /// already-listed item.</summary>
    private static async Task<IResult> AddAsync(MarqueeDb db, ClaimsPrincipal principal, Watchlist list, Guid id, CancellationToken ct)
    {
        // An item the caller's access does not allow returns 404, just like an unknown id.
        if (await db.Items.AsNoTracking().AllowedFor(db, principal.Access())
                .FirstOrDefaultAsync(i => i.Id == id, ct) is not { } item) return Results.NotFound();
        // A movie or show keeps its own id; an episode or season with ShowId S is stored as S; one
        // with no ShowId falls back to its own id.
        var itemId = item.Type is ItemType.Movie or ItemType.Show ? item.Id : item.ShowId ?? item.Id;
        // When the resolved id is already on the list, nothing is added and the result is still
        // 204.
        if (!await db.WatchlistItems.AnyAsync(w => w.ListId == list.Id && w.ItemId == itemId, ct))
        {
            // ProfileId is copied from the list because SummariesAsync selects entries by
            // ProfileId, not by list.
            db.WatchlistItems.Add(new WatchlistEntry { ListId = list.Id, ProfileId = list.ProfileId, ItemId = itemId });
            await db.SaveChangesAsync(ct);
        }
        return Results.NoContent();
    }

    /// <summary>Remove by item — passing an episode or season targets the show entry.</summary>
    private static async Task<IResult> RemoveAsync(MarqueeDb db, Guid listId, Guid id, CancellationToken ct)
    {
        // showId is null for a movie, a show, or an unknown id; then only the direct ItemId match
        // can delete anything.
        var showId = await db.Items.Where(i => i.Id == id).Select(i => i.ShowId).FirstOrDefaultAsync(ct);
        // Passing an episode deletes both an entry for the episode itself and the entry for its
        // show.
        await db.WatchlistItems.Where(w => w.ListId == listId && (w.ItemId == id || w.ItemId == showId)).ExecuteDeleteAsync(ct);
        return Results.NoContent();
    }

    private static async Task<IResult> ShareAsync(MarqueeDb db, Watchlist list, bool enabled, CancellationToken ct)
    {
        // Enabling keeps an existing token, so links already handed out stay valid; disabling
        // nulls it, so Shared no longer finds the list, and enabling again makes a new token.
        list.ShareToken = enabled ? list.ShareToken ?? Auth.AuthHelpers.NewToken() : null;
        await db.SaveChangesAsync(ct);
        return Results.Ok(new { token = list.ShareToken });
    }

    /// <summary>Trimmed + capped; null for names that are blank after trimming.</summary>
    private static string? CleanName(string? name)
    {
        // Example: "  My Picks  " becomes "My Picks"; null or all-whitespace input becomes null.
        var trimmed = name?.Trim();
        if (string.IsNullOrEmpty(trimmed)) return null;
        // A 75-character trimmed name keeps only its first 60 characters.
        return trimmed.Length <= MaxNameLength ? trimmed : trimmed[..MaxNameLength];
    }
}
