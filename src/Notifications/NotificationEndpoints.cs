/*
 * Serves profile-scoped HTTP routes for following shows and for listing, marking read and clearing
 * an in-app notification inbox. Each handler takes the profile id from the caller's claims and
 * filters every follow and notification query by it. Follow and unfollow first turn the given item
 * into its show: a show maps to itself, and any other item maps to its ShowId. The inbox list
 * returns a newest-first page, then fetches posters for the referenced items in one extra query.
 */
using System.Security.Claims;
using System.Text.Json;
using Marquee.Server.Auth;
using Marquee.Server.Data;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Notifications;

/// <summary>
/// Series follows and the in-app inbox. A follow rides on the item the user
/// tapped, but is always recorded against the show (see <see cref="SeriesFollow"/>),
/// which is what lets following any episode or season feed the inbox.
/// </summary>
public static class NotificationEndpoints
{
    public static void MapNotificationEndpoints(this RouteGroupBuilder api)
    {
        // Following is per-profile, not per-account: each household member gets
        // their own inbox, so one person's follows never fill another's.
        api.MapPut("/items/{id:guid}/follow", async (Guid id, ClaimsPrincipal principal, MarqueeDb db, CancellationToken ct) =>
        {
            // The null-forgiving .Value throws when ProfileId yields null, so a request without a
            // profile claim fails here instead of acting on no profile.
            var profileId = principal.ProfileId()!.Value;
            var item = await db.Items.AsNoTracking().FirstOrDefaultAsync(i => i.Id == id, ct);
            // Tapping an episode whose ShowId is S yields S, and tapping show X yields X. An
            // unknown id, or a non-show item without a ShowId, yields null and a 404.
            var showId = item?.Type == ItemType.Show ? item.Id : item?.ShowId;
            if (showId is null) return Results.NotFound();

            // Checking first keeps the route idempotent: a repeated PUT returns 204 without adding
            // a second row.
            var exists = await db.Follows.AnyAsync(f => f.ProfileId == profileId && f.ShowId == showId, ct);
            if (!exists)
            {
                db.Follows.Add(new SeriesFollow { ProfileId = profileId, ShowId = showId.Value });
                await db.SaveChangesAsync(ct);
            }
            return Results.NoContent();
        });

        api.MapDelete("/items/{id:guid}/follow", async (Guid id, ClaimsPrincipal principal, MarqueeDb db, CancellationToken ct) =>
        {
            var profileId = principal.ProfileId()!.Value;
            var showId = await db.Items.Where(i => i.Id == id)
                .Select(i => i.Type == ItemType.Show ? i.Id : i.ShowId)
                .FirstOrDefaultAsync(ct);
            // When the item is missing or has no ShowId, the raw id is matched instead. The route
            // returns 204 whether or not a row was deleted.
            await db.Follows
                .Where(f => f.ProfileId == profileId && f.ShowId == (showId ?? id))
                .ExecuteDeleteAsync(ct);
            return Results.NoContent();
        });

        api.MapGet("/follows", async (ClaimsPrincipal principal, MarqueeDb db, CancellationToken ct) =>
        {
            var profileId = principal.ProfileId()!.Value;
            var follows = db.Follows.AsNoTracking().Where(f => f.ProfileId == profileId);
            // The inner join drops any follow whose show row no longer exists in Items.
            var rows = await follows
                .Join(db.Items.AsNoTracking(), f => f.ShowId, i => i.Id,
                    (f, i) => new { id = i.Id, title = i.Title, poster = i.Poster, year = i.Year, since = f.CreatedAtUtc })
                .OrderBy(x => x.title)
                .ToListAsync(ct);
            return Results.Ok(rows);
        });

        api.MapGet("/notifications", async (ClaimsPrincipal principal, MarqueeDb db, int? take, CancellationToken ct) =>
        {
            var profileId = principal.ProfileId()!.Value;
            // Unread is counted across the whole inbox, not just the page returned below.
            var unread = await db.Notifications.CountAsync(n => n.ProfileId == profileId && n.ReadAtUtc == null, ct);
            // Take defaults to 30 and is clamped to 0..100, so take=500 returns 100 rows and
            // take=-5 returns none.
            var items = await db.Notifications.AsNoTracking()
                .Where(n => n.ProfileId == profileId)
                .OrderByDescending(n => n.CreatedAtUtc)
                .Take(Math.Clamp(take ?? 30, 0, 100))
                .ToListAsync(ct);

            // Collecting the distinct item ids lets one query load every needed poster instead of
            // one query per notification.
            var ids = items.Where(n => n.ItemId is not null).Select(n => n.ItemId!.Value).Distinct().ToList();
            var posters = await db.Items.AsNoTracking()
                .Where(i => ids.Contains(i.Id))
                .ToDictionaryAsync(i => i.Id, i => i.Poster, ct);

            // Poster is null when a notification has no item or its item is gone. DataJson is
            // parsed so it is sent as nested JSON, not as a string.
            return Results.Ok(new
            {
                unread,
                items = items.Select(n => new
                {
                    id = n.Id,
                    kind = n.Kind,
                    itemId = n.ItemId,
                    title = n.Title,
                    poster = n.ItemId is { } iid ? posters.GetValueOrDefault(iid) : null,
                    data = JsonDocument.Parse(n.DataJson).RootElement,
                    createdAt = n.CreatedAtUtc,
                    read = n.ReadAtUtc != null,
                }),
            });
        });

        // Mark read: a list of ids, or everything at once when the list is empty
        // or absent. Scoped to the caller's profile either way.
        api.MapPost("/notifications/read", async (ReadRequest req, ClaimsPrincipal principal, MarqueeDb db, CancellationToken ct) =>
        {
            var profileId = principal.ProfileId()!.Value;
            var query = db.Notifications.Where(n => n.ProfileId == profileId && n.ReadAtUtc == null);
            // With ids, only those unread rows change; without them, every unread row does.
            // Already-read rows keep their original ReadAtUtc.
            if (req.Ids is { Count: > 0 } ids) query = query.Where(n => ids.Contains(n.Id));
            await query.ExecuteUpdateAsync(u => u.SetProperty(n => n.ReadAtUtc, DateTime.UtcNow), ct);
            return Results.NoContent();
        });

        api.MapDelete("/notifications", async (ClaimsPrincipal principal, MarqueeDb db, CancellationToken ct) =>
        {
            var profileId = principal.ProfileId()!.Value;
            // Clears the whole inbox, read and unread alike, in one set-based delete.
            await db.Notifications.Where(n => n.ProfileId == profileId).ExecuteDeleteAsync(ct);
            return Results.NoContent();
        });
    }

    /// <summary>
    /// A null or empty Ids list means mark everything read.
    /// </summary>
    public sealed record ReadRequest(List<Guid>? Ids);
}
