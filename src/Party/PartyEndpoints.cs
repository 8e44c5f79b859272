/*
 * Maps the watch-party HTTP routes onto a route group: create, describe, update, end, list
 * invitees, send invites, and join over a WebSocket. Each route finds the party by code through
 * the injected WatchPartyManager. Where item visibility matters, it checks the caller's access
 * claims with CanSeeAsync. Host-only actions compare the party's host profile id with the caller's
 * profile id. Invites are stored as Notification rows, while live changes go to members through
 * the manager's broadcast, and the WebSocket route hands the accepted socket to the manager for
 * the rest of the request.
 */
using System.Net.WebSockets;
using System.Security.Claims;
using System.Text.Json;
using Marquee.Server.Auth;
using Marquee.Server.Data;
using Marquee.Server.Groups;
using Marquee.Server.Media;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Party;

public static class PartyEndpoints
{
    public static void MapPartyEndpoints(this RouteGroupBuilder api)
    {
        // POST /parties
        api.MapPost("/parties", async (
            CreateRequest req,
            ClaimsPrincipal principal,
            MarqueeDb db,
            WatchPartyManager parties,
            CancellationToken ct) =>
        {
            var access = AccessClaims.Access(principal);
            // A caller who cannot see the item gets the same 404 as for a missing item.
            if (!await CanSeeAsync(db, access, req.ItemId, ct))
                return Results.NotFound();
            // FirstAsync throws if no profile row matches the caller's profile id.
            var profile = await db.Profiles.AsNoTracking().FirstAsync(p => p.Id == AuthHelpers.ProfileId(principal), ct);
            try
            {
                // An InvalidOperationException from Create or SetState is reported as 503
                // too_many_parties by the catch below.
                var party = parties.Create(profile.Id, profile.Name, req.ItemId, req.Position, req.HostOnly);
                // A client that was already playing starts the party in the playing state at the
                // same position, stamped with the manager's clock.
                if (req.Playing)
                    party.SetState(true, req.Position, null, profile.Name, parties.Now);
                // canSee is passed as true because visibility was already checked above.
                return Results.Ok(Describe(party, parties.Now, canSee: true));
            }
            catch (InvalidOperationException)
            {
                return Results.Json(new { error = "too_many_parties" }, statusCode: 503);
            }
        });

        // GET /parties/{code}
        api.MapGet("/parties/{code}", async (string code, ClaimsPrincipal principal, MarqueeDb db, WatchPartyManager parties, CancellationToken ct) =>
        {
            var party = parties.Get(code);
            if (party is null) return Results.NotFound(new { error = "party_not_found" });
            var access = AccessClaims.Access(principal);
            var now = parties.Now;
            // A caller who cannot see the item still gets the party description, with canSee false
            // instead of a 404.
            var canSee = await CanSeeAsync(db, access, party.ItemId, ct);
            return Results.Ok(Describe(party, now, canSee));
        });

        // PUT /parties/{code} (host only for now: flip participation mode)
        api.MapPut("/parties/{code}", async (string code, UpdateRequest req, ClaimsPrincipal principal, WatchPartyManager parties, CancellationToken ct) =>
        {
            var party = parties.Get(code);
            if (party is null) return Results.NotFound(new { error = "party_not_found" });
            // A caller without a profile id never equals the host, so the request gets 403.
            if (party.HostProfileId != AuthHelpers.ProfileId(principal))
                return Results.Json(new { error = "party_host_only" }, statusCode: 403);
            party.HostOnly = req.HostOnly;
            await parties.BroadcastAsync(party, new { type = "settings", hostOnly = party.HostOnly }, null, ct);
            return Results.NoContent();
        });

        // DELETE /parties/{code}
        api.MapDelete("/parties/{code}", async (string code, ClaimsPrincipal principal, WatchPartyManager parties, CancellationToken ct) =>
        {
            var party = parties.Get(code);
            // An unknown or already removed code returns 204, so repeating a delete still
            // succeeds.
            if (party is null) return Results.NoContent();
            if (party.HostProfileId != AuthHelpers.ProfileId(principal))
                return Results.Json(new { error = "party_host_only" }, statusCode: 403);
            parties.End(party);
            await parties.BroadcastAsync(party, new { type = "ended" }, null, ct);
            return Results.NoContent();
        });

        // GET /parties/{code}/invitees
        api.MapGet("/parties/{code}/invitees", async (string code, ClaimsPrincipal principal, MarqueeDb db, WatchPartyManager parties, CancellationToken ct) =>
        {
            var party = parties.Get(code);
            if (party is null) return Results.NotFound(new { error = "party_not_found" });
            // present flags invitees who are already members, so the client can mark them.
            var present = party.Members.Select(m => m.ProfileId).ToHashSet();
            var result = new List<object>();
            // The ! and .Value assume the caller has a profile id; without one, .Value throws.
            var me = AuthHelpers.ProfileId(principal)!.Value;
            foreach (var (prof, user) in await InviteesAsync(db, me, party.ItemId, ct))
                result.Add(new { id = prof.Id, name = prof.Name, avatar = prof.Avatar, username = user.Username, present = present.Contains(prof.Id) });
            return Results.Ok(result);
        });

        // POST /parties/{code}/invite
        api.MapPost("/parties/{code}/invite", async (string code, InviteRequest req, ClaimsPrincipal principal, MarqueeDb db, WatchPartyManager parties, CancellationToken ct) =>
        {
            var party = parties.Get(code);
            if (party is null) return Results.NotFound(new { error = "party_not_found" });
            var me = await db.Profiles.AsNoTracking().FirstAsync(p => p.Id == AuthHelpers.ProfileId(principal), ct);
            var item = await db.Items.AsNoTracking().FirstAsync(i => i.Id == party.ItemId, ct);
            // When the item has a ShowId, the show's title prefixes the notification title and its
            // poster is preferred. If no show row is found, only the item is used.
            var show = item.ShowId is { } sid
                ? await db.Items.AsNoTracking().FirstOrDefaultAsync(i => i.Id == sid, ct)
                : null;
            var invitees = await InviteesAsync(db, me.Id, party.ItemId, ct);
            // Eligibility is recomputed on the server, so only profiles that InviteesAsync would
            // list can be invited.
            var eligible = invitees.Select(x => x.Item1.Id).ToHashSet();

            var sent = 0;
            // Duplicates are removed, ineligible ids are dropped, and at most 30 notifications are
            // queued. For example, ids [a, a, b, x] with x ineligible queue two and report sent =
            // 2.
            foreach (var id in req.ProfileIds.Distinct().Where(eligible.Contains).Take(30))
            {
                db.Notifications.Add(new Notification
                {
                    ProfileId = id,
                    Kind = "party_invite",
                    ItemId = party.ItemId,
                    Title = (show is null ? item.Title : show.Title + " · " + item.Title),
                    DataJson = JsonSerializer.Serialize(new
                    {
                        code = party.Code,
                        from = me.Name,
                        poster = show?.Poster ?? item.Poster,
                    }, WatchPartyManager.Json),
                });
                sent++;
            }
            // All queued notifications are written in one save, and an empty batch writes nothing.
            await db.SaveChangesAsync(ct);
            return Results.Ok(new { sent });
        });

        // WebSocket
        api.MapGet("/parties/{code}/ws", async (string code, HttpContext http, ClaimsPrincipal principal,
            MarqueeDb db, WatchPartyManager parties, CancellationToken ct) =>
        {
            if (!http.WebSockets.IsWebSocketRequest)
                return Results.BadRequest(new { error = "websocket_required" });
            // Cookie auth would otherwise be a CSWSH vector: a page on another
            // origin could join any party whose code it knows. Browsers always
            // send Origin on WebSocket requests; non-browser clients send none.
            if (http.Request.Headers.Origin is [{ } origin, ..] && !SameOrigin(origin, http.Request))
                return Results.Forbid();
            var party = parties.Get(code);
            if (party is null) return Results.NotFound(new { error = "party_not_found" });
            var access = AccessClaims.Access(principal);
            if (!await CanSeeAsync(db, access, party.ItemId, ct))
                return Results.Json(new { error = "party_not_allowed" }, statusCode: 403);
            var me = await db.Profiles.AsNoTracking().FirstAsync(p => p.Id == AuthHelpers.ProfileId(principal), ct);
            // The using disposes the socket once RunAsync completes, so the handler stays in this
            // call for the whole session.
            using var socket = await http.WebSockets.AcceptWebSocketAsync();
            await parties.RunAsync(party, socket, me.Id, me.Name, me.Avatar, http.RequestAborted);
            // Results.Empty is returned because the WebSocket has already taken over the response.
            return Results.Empty;
        });
    }

    // Same-origin check (behind the app's own reverse proxy).
    internal static bool SameOrigin(string origin, HttpRequest request)
    {
        // An Origin that does not parse as an absolute URI counts as cross-origin and is refused
        // by the caller.
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var o)) return false;
        // Authority drops a scheme's default port but keeps any other port. An Origin on port 8443
        // therefore matches only a Host or X-Forwarded-Host value that also carries :8443. The
        // comparison ignores case.
        return string.Equals(o.Authority, request.Host.Value, StringComparison.OrdinalIgnoreCase)
            || request.Headers["X-Forwarded-Host"].Any(h =>
                string.Equals(h, o.Authority, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The anonymous object is what clients receive, with the party state evaluated at the given
    /// now.
    /// </summary>
    private static object Describe(WatchParty party, long now, bool canSee)
        => new
        {
            code = party.Code,
            itemId = party.ItemId,
            host = party.HostProfileId,
            hostName = party.HostName,
            hostOnly = party.HostOnly,
            members = party.MemberList(),
            state = party.State(now),
            canSee,
        };

    /// <summary>
    /// An item counts as visible when it survives AgeFilter for this access, checked as a single
    /// existence query.
    /// </summary>
    private static Task<bool> CanSeeAsync(MarqueeDb db, Access access, Guid itemId, CancellationToken ct)
        => AgeFilter.AllowedFor(db.Items.AsNoTracking(), db, access).AnyAsync(i => i.Id == itemId, ct);

    // Other profiles of enabled, non-linked users that may see this item under
    // their user's library groups, with every lock applied and the stricter of
    // the profile's and the group's age limit.
    private static async Task<List<(Profile Prof, User User)>> InviteesAsync(MarqueeDb db, Guid me, Guid itemId, CancellationToken ct)
    {
        var result = new List<(Profile, User)>();
        // All enabled, non-linked users and all other profiles are loaded first and matched in
        // memory. GroupAccess and CanSeeAsync then query once per user and once per profile.
        var users = await db.Users.AsNoTracking().Where(u => !u.Disabled && u.LinkedServerId == null).ToListAsync(ct);
        var profiles = await db.Profiles.AsNoTracking()
            .Where(p => p.Id != me).OrderBy(p => p.Name).ToListAsync(ct);
        foreach (var user in users)
        {
            var group = await GroupAccess.ForUserAsync(db, user, ct);
            foreach (var p in profiles.Where(p => p.UserId == user.Id))
            {
                // Each candidate's access uses the stricter age limit and the group's libraries
                // with all locks applied. This keeps invitees to profiles that could open the item
                // under their strictest settings.
                var access = new Access(GroupAccess.StricterAge(p.MaxAge, group.MaxAge),
                    group.Libraries, null).WithAllLocked();
                if (await CanSeeAsync(db, access, itemId, ct))
                    result.Add((p, user));
            }
        }
        return result;
    }

    /// <summary>
    /// Playing defaults to false, so clients may leave it out.
    /// </summary>
    public sealed record CreateRequest(Guid ItemId, double Position, bool HostOnly, bool Playing = false);
    public sealed record UpdateRequest(bool HostOnly);
    public sealed record InviteRequest(List<Guid> ProfileIds);
}
