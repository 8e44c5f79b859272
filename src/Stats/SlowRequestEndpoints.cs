/*
 * Exposes the slow-request log to an admin route group. A GET reads the shared SlowRequests buffer
 * and summarizes it per endpoint, and a DELETE empties that same buffer.
 */
namespace Marquee.Server.Stats;

/// <summary>The slow-request list, for the Management Streams page.</summary>
public static class SlowRequestEndpoints
{
    public static void MapSlowRequestEndpoints(this RouteGroupBuilder admin)
    {
        admin.MapGet("/slow-requests", (SlowRequests log) =>
        {
            var all = log.Recent();
            // Rows group on the method plus the route pattern, or the raw path when no pattern was
            // recorded, as in "GET /api/albums/{id}". They sort by how often they occurred, with
            // ties broken by the worst time.
            var groups = (from r in all
                          group r by r.Method + " " + (r.Route ?? r.Path) into g
                          select new
                          {
                              key = g.Key,
                              count = g.Count(),
                              avgMs = (int)g.Average(r => r.Ms),
                              maxMs = g.Max(r => r.Ms),
                              lastAt = g.Max(r => r.AtUtc)
                          })
                         .OrderByDescending(x => x.count)
                         .ThenByDescending(x => x.maxMs)
                         .ToList();
            // Recent() is newest first, so items holds the 50 latest entries while groups covers
            // the whole buffer.
            return Results.Ok(new
            {
                thresholdMs = SlowRequests.ThresholdMs,
                groups,
                items = all.Take(50)
            });
        });

        admin.MapDelete("/slow-requests", (SlowRequests log) =>
        {
            log.Clear();
            return Results.NoContent();
        });
    }
}
