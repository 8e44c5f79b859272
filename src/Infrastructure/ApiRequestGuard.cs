namespace Marquee.Server.Infrastructure;

using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

/// <summary>
/// A global gate on the API's state-changing requests: anything under /api that is not GET, HEAD or OPTIONS must
/// carry the X-Marquee-Request header, which a plain cross-site form or link cannot send.
/// </summary>
public sealed class ApiRequestGuard
{
    private readonly RequestDelegate next;

    /// <summary>The header every browser mutation adds to become a CORS request.</summary>
    public const string HeaderName = "X-Marquee-Request";

    public ApiRequestGuard(RequestDelegate next)
    {
        this.next = next;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        HttpRequest request = context.Request;
        // StartsWithSegments matches /api and /api/..., but not /apix. GET, HEAD and OPTIONS pass
        // without the header. Only presence is checked, so an empty value also passes.
        if (request.Path.StartsWithSegments("/api")
            && !HttpMethods.IsGet(request.Method)
            && !HttpMethods.IsHead(request.Method)
            && !HttpMethods.IsOptions(request.Method)
            && !request.Headers.ContainsKey(ApiRequestGuard.HeaderName))
        {
            // The pipeline stops here with a 400 and a JSON error code, so nothing downstream
            // runs.
            context.Response.StatusCode = 400;
            await context.Response.WriteAsJsonAsync(new { error = "missing_request_header" });
            return;
        }

        await this.next(context);
    }
}
