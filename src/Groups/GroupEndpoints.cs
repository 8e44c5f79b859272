/*
 * Exposes admin HTTP endpoints to list, create, update and delete user groups, each holding
 * library access, an age cap, profile and stream limits and a Live TV flag. Create and update both
 * run Validate and then ApplyAsync to copy a GroupRequest onto the tracked entity before saving.
 * Listing gathers groups, users and libraries in three queries and joins members to groups in
 * memory. Deleting removes the group's id from every user and invite.
 */
using Marquee.Server.Data;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Groups;

/// <summary>
/// User Groups: named bundles of per-library access + restrictions + capabilities.
/// Users and invites reference groups by id.
/// </summary>
public static class GroupEndpoints
{
    /// <summary>
    /// Request body shared by create and update; a caller may omit RemoteMaxMbps and MaxStreams,
    /// which then arrive as null.
    /// </summary>
    public sealed record GroupRequest(
        string Name,
        string? Description,
        bool AllLibraries,
        List<Guid> Libraries,
        int? MaxAge,
        int MaxProfiles,
        bool LiveTv,
        int? RemoteMaxMbps = null,
        int? MaxStreams = null);

    public static void MapGroupEndpoints(this RouteGroupBuilder admin)
    {
        // List all groups with the users who belong, plus the library list.
        admin.MapGet("/groups", async (MarqueeDb db, CancellationToken ct) =>
        {
            var groups = await db.Groups.AsNoTracking()
                .OrderBy(g => g.SortOrder).ThenBy(g => g.Name)
                .ToListAsync(ct);
            // Only users with no LinkedServerId are loaded, so users with one appear in no member
            // list and in no ungrouped count.
            var users = await db.Users.AsNoTracking()
                .Where(u => u.LinkedServerId == null)
                .Select(u => new { u.Id, u.Username, u.GroupIds, u.Role })
                .ToListAsync(ct);
            var libraries = await db.Libraries.AsNoTracking()
                .OrderBy(l => l.SortOrder).ThenBy(l => l.Name)
                .Select(l => new { l.Id, l.Name, l.Kind })
                .ToListAsync(ct);
            return Results.Ok(new
            {
                groups = groups.Select(g => new
                {
                    g.Id, g.Name, g.Description,
                    g.AllLibraries, g.Libraries, g.MaxAge, g.MaxProfiles, g.LiveTv,
                    g.RemoteMaxMbps, g.MaxStreams,
                    members = users.Where(u => u.GroupIds.Contains(g.Id))
                        .Select(u => new { u.Id, u.Username })
                }),
                libraries,
                // Non-admin users with no groups at all — handy for spotting orphans.
                ungrouped = users.Count(u => u.GroupIds.Count == 0 && u.Role != UserRole.Admin),
            });
        });

        // Create a group. Name must be non-empty.
        admin.MapPost("/groups", async (GroupRequest req, MarqueeDb db, CancellationToken ct) =>
        {
            var err = Validate(req);
            if (err is not null) return Results.BadRequest(new { error = err });

            var group = new UserGroup { Name = req.Name.Trim() };
            // Places the new group after the existing ones: with three groups stored, it gets
            // SortOrder 3.
            group.SortOrder = await db.Groups.CountAsync(ct);
            await ApplyAsync(group, req, db, ct);
            db.Groups.Add(group);
            await db.SaveChangesAsync(ct);
            return Results.Ok(new { id = group.Id });
        });

        // Update an existing group's policy.
        admin.MapPut("/groups/{id:guid}", async (Guid id, GroupRequest req, MarqueeDb db, CancellationToken ct) =>
        {
            // Existence is checked before validation, so an unknown id returns 404 even when the
            // body is invalid.
            var group = await db.Groups.FirstOrDefaultAsync(g => g.Id == id, ct);
            if (group is null) return Results.NotFound();

            var err = Validate(req);
            if (err is not null) return Results.BadRequest(new { error = err });

            await ApplyAsync(group, req, db, ct);
            await db.SaveChangesAsync(ct);
            return Results.NoContent();
        });

        // Delete a group. Strip the id from any user's and invite's GroupIds so no one's left
        // dangling.
        admin.MapDelete("/groups/{id:guid}", async (Guid id, MarqueeDb db, CancellationToken ct) =>
        {
            // Users and invites are loaded in full and filtered in memory, and the trimmed
            // GroupIds lists are assigned as new lists on the tracked entities.
            var users = await db.Users.ToListAsync(ct);
            foreach (var u in users.Where(u => u.GroupIds.Contains(id)))
                u.GroupIds = u.GroupIds.Where(g => g != id).ToList();
            var invites = await db.Invites.ToListAsync(ct);
            foreach (var i in invites.Where(i => i.GroupIds.Contains(id)))
                i.GroupIds = i.GroupIds.Where(g => g != id).ToList();
            // ExecuteDeleteAsync runs its delete at once, outside change tracking; the user and
            // invite edits are written only by the SaveChangesAsync that follows.
            await db.Groups.Where(g => g.Id == id).ExecuteDeleteAsync(ct);
            await db.SaveChangesAsync(ct);
            return Results.NoContent();
        });
    }

    private static string? Validate(GroupRequest req)
    {
        // The name limit applies to the trimmed name, while the description limit applies to its
        // untrimmed length; either failure reports invalid_name.
        if (string.IsNullOrWhiteSpace(req.Name) || req.Name.Trim().Length > 60 || req.Description?.Length > 300)
            return "invalid_name";
        // The nullable limits pass when null, because the range pattern does not match null;
        // MaxProfiles is required and must lie in 1 through GroupAccess.ProfileLimit.
        if (req.MaxAge is < 0 or > 18
            || req.MaxProfiles < 1 || req.MaxProfiles > GroupAccess.ProfileLimit
            || req.RemoteMaxMbps is < 1 or > 1000
            || req.MaxStreams is < 1 or > 50)
            return "invalid_value";
        return null;
    }

    private static async Task ApplyAsync(
        UserGroup group, GroupRequest req, MarqueeDb db, CancellationToken ct)
    {
        // The current library ids are loaded so that request ids naming no library can be filtered
        // out below.
        var libIds = await db.Libraries.Select(l => l.Id).ToListAsync(ct);
        group.Name = req.Name.Trim();
        // A blank or whitespace description is stored as null rather than as an empty string.
        group.Description = string.IsNullOrWhiteSpace(req.Description) ? null : req.Description.Trim();
        group.AllLibraries = req.AllLibraries;
        // A null list counts as empty; unknown ids are dropped and duplicates removed, so [A, A,
        // X] with X unknown becomes [A].
        group.Libraries = (req.Libraries ?? []).Where(libIds.Contains).Distinct().ToList();
        group.MaxAge = req.MaxAge;
        group.MaxProfiles = req.MaxProfiles;
        group.LiveTv = req.LiveTv;
        group.RemoteMaxMbps = req.RemoteMaxMbps;
        group.MaxStreams = req.MaxStreams;
    }
}
