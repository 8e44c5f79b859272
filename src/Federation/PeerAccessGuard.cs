using Microsoft.AspNetCore.Http;

namespace Marquee.Server.Federation;

/// <summary>
/// A linked server gets the peer surface and whatever the federation proxy
/// allows; everything else, including the federation endpoints, is refused.
/// </summary>
public sealed class PeerAccessGuard(RequestDelegate next)
{
    public async Task InvokeAsync(HttpContext context)
    {
        // Only requests with a linked-server claim are checked; all others pass through untouched.
        if (LinkClaims.LinkedServerId(context.User) is not null && !IsAllowed(context.Request))
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            return;
        }
        await next(context);
    }

    public static bool IsAllowed(HttpRequest request)
    {
        var path = request.Path.Value ?? "";
        // The peer prefix is checked before the general API rules, so peer paths never reach them.
        if (path.StartsWith("/api/peer/", StringComparison.OrdinalIgnoreCase)) return true;
        if (!path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase)) return false;
        // A linked server administers nothing here, not even its own link.
        if (path.StartsWith("/api/federation/", StringComparison.OrdinalIgnoreCase)) return false;
        // "/api/" is 5 characters, so "/api/movies/3" is checked as "movies/3" together with the
        // method.
        return FederationProxy.IsAllowed(request.Method, path[5..]);
    }
}
