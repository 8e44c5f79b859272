namespace Marquee.Server.Infrastructure;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.StaticFiles;

/// <summary>Caching for the packaged web UI: hashed bundles are immutable for a year, the shell and service worker always revalidate.</summary>
public static class WebAssets
{
    public static StaticFileOptions Options() => new()
    {
        OnPrepareResponse = ctx => ctx.Context.Response.Headers.CacheControl = CacheControlFor(ctx.Context.Request.Path, ctx.File.Name),
    };

    internal static string CacheControlFor(Microsoft.AspNetCore.Http.PathString path, string fileName)
    {
        // Checked first, so anything under /assets, even .html, is cached for 365 days (31536000
        // s) without revalidation.
        if (path.StartsWithSegments("/assets"))
            return "public, max-age=31536000, immutable";
        // The shell, manifest and service worker revalidate on every use; other files are cached
        // for one day (86400 s).
        return fileName.EndsWith(".html", StringComparison.OrdinalIgnoreCase)
            || fileName.EndsWith(".webmanifest", StringComparison.OrdinalIgnoreCase)
            || fileName.Equals("sw.js", StringComparison.OrdinalIgnoreCase)
            ? "no-cache"
            : "public, max-age=86400";
    }
}
