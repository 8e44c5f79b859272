/*
 * Deletes the file record matching an item id, answering 404 when no record matches and 204 once
 * PodcastService has removed it.
 */
using System.Security.Claims;
using Marquee.Server.Groups;
using Marquee.Server.Data;
using Marquee.Server.Media;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Listen;

public static partial class ListenEndpoints
{
    public static async Task<IResult> RemoveFile(
        Guid id, MarqueeDb db, CancellationToken ct)
    {
        // Looks up by ItemId, not the file's own key, and takes the first match if several records
        // share that item.
        var file = await db.Files.AsNoTracking()
            .FirstOrDefaultAsync(f => f.ItemId == id, ct);
        if (file is null) return Results.NotFound();
        await PodcastService.DeleteFileAsync(db, file, ct);
        return Results.NoContent();
    }
}
