/*
 * Lists the libraries the caller may see, each with its item count, whether the user hid it and
 * its lock state. The user's layout row with no section supplies the hidden set and manual order;
 * a user without one gets an empty default layout.
 */
using System.Security.Claims;
using Marquee.Server.Auth;
using Marquee.Server.Data;
using Marquee.Server.Groups;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Media;

/// <summary>Browse-self API: libraries → items → item detail.</summary>
public static partial class BrowseEndpoints
{
    [HttpGet("/internal/browse/libraries"), Authorize]
    public static async Task<IResult> Libraries(MarqueeDb db, Groups.Access access,
        HttpContext http, CancellationToken ct)
    {
        var userId = http.User.UserId();
        var layout = await db.UserHomeLayouts.FirstOrDefaultAsync(x => x.UserId == userId && x.Section == null, ct) ?? new UserHomeLayout();

        // Per-user ordering first, then kind, then name.
        var counts = await db.ItemCounts(access.WhereByLibrary(), ct);
        // All libraries are loaded, then filtered in memory by access. Listed ones follow
        // LibraryOrder, and unlisted ones get int.MaxValue so they come after, by kind then name:
        // order [B, A] with C unlisted gives B, A, C.
        var libs = (await db.Libraries.ToListAsync(ct))
            .Where(l => access.SeesLibrary(l.Id))
            .Select(l => new
            {
                id = l.Id,
                name = l.Name,
                kind = l.Kind,
                items = counts.GetValueOrDefault(l.Id),
                hidden = layout.HiddenLibraries.Contains(l.Id),
                // Lock state rides along so the client can paint a padlock.
                // Null = no PIN = no lock.
                locked = l.PinHash == null ? null : (bool?)access.IsLocked(l.Id),
            })
            .OrderBy(l => layout.LibraryOrder.IndexOf(l.id) is var i && i < 0 ? int.MaxValue : i)
            .ThenBy(l => l.kind)
            .ThenBy(l => l.name)
            .ToList();
        return Results.Ok(new { libraries = libs });
    }

}
