using System.Diagnostics;

namespace Marquee.Server.Stats;

/// <summary>Records an API request that took longer than <see cref="SlowRequests.ThresholdMs"/>.</summary>
/// <remarks>
/// Only what answered on the API: anything else is handled in the request and a
/// periodic sample, which say what load is; this is about particular requests,
/// and can hold its record for the life of the process.
/// </remarks>
public sealed class SlowRequestMiddleware(RequestDelegate next, SlowRequests log)
{
    public async Task InvokeAsync(HttpContext context)
    {
        // Excluded paths and web sockets pass straight through, with no stopwatch.
        if (!SlowRequests.Measured(context.Request.Path)
            || context.WebSockets.IsWebSocketRequest)
        {
            await next(context);
            return;
        }

        var watch = Stopwatch.StartNew();
        try
        {
            // The finally block times a request even when it throws.
            await next(context);
        }
        finally
        {
            // The content type is read after the pipeline has run, so it is the one the response
            // actually got. A missing content type, as on a 204 response, still counts.
            var elapsed = (int)watch.ElapsedMilliseconds;
            // The request cancelled is the client leaving, not the server being slow.
            if (elapsed >= SlowRequests.ThresholdMs
                && !context.RequestAborted.IsCancellationRequested
                && SlowRequests.Counts(context.Response.ContentType))
            {
                // The route is the pattern, not the path: /api/albums/{id} is what
                // different requests have in common, and grouping by the path would
                // make every album a separate row.
                var route = (context.GetEndpoint() as Microsoft.AspNetCore.Routing.RouteEndpoint)
                    ?.RoutePattern.RawText;
                // Path.Value is null for an empty path, which is recorded as "".
                log.Add(new SlowRequest(DateTime.UtcNow, context.Request.Method,
                    context.Request.Path.Value ?? "", route, context.Response.StatusCode, elapsed));
            }
        }
    }
}
