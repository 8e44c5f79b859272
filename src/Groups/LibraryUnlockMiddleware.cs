/*
 * Adds one unlock claim per library still open under the caller's unlock key, for authenticated
 * requests while any library is locked, then passes the request on.
 */
using System.Security.Claims;
using System.Globalization;

namespace Marquee.Server.Groups;

public sealed class LibraryUnlockMiddleware(RequestDelegate next)
{
    public Task InvokeAsync(HttpContext http)
    {
        // KeyFor is called without creating a cookie, so a browser with neither a device claim nor
        // an unlock cookie gets no claims.
        if (LibraryLocks.Locked.Count > 0 && http.User.Identity?.IsAuthenticated is true &&
            http.User.Identity is ClaimsIdentity identity &&
            LibraryLocks.KeyFor(http) is { } key)
            foreach (var library in LibraryLocks.UnlockedFor(key))
                identity.AddClaim(new Claim(LibraryLocks.UnlockedClaim, library.ToString("N", CultureInfo.InvariantCulture)));
        return next(http);
    }
}
