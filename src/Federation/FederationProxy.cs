using System.Collections.Immutable;
using System.Net;
using System.Security.Claims;
using System.Text;
using System.Text.RegularExpressions;
using Marquee.Server.Data;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Primitives;

namespace Marquee.Server.Federation;

/// Every <c>/api/federation/{id}/api/…</c> call lands here. It is checked against an
/// allow-list and forwarded to the linked server with a profile header. Client-API URLs
/// in the response are rewritten under this server's own prefix.
public static partial class FederationProxy
{
    public const string Prefix = "/api/federation/";

    /// Which client-API calls may go through a link. Deliberately an allow-list, matched
    /// on the request path relative to the linked server's API root: anything else
    /// (sign-in, sessions, profile management, pairing) 404s.
    public static bool IsAllowed(string method, string path)
    {
        // Trimmed because the patterns below are anchored and slash-free, so "/home/" and "home"
        // are checked alike.
        path = path.Trim('/');
        // Browsing, details in any size, images, playback URLs, progress, search.
        if (HttpMethods.IsGet(method) || HttpMethods.IsHead(method))
            return ReadPaths().IsMatch(path);
        // The mutations a watcher needs: their own playback, progress and watched flags.
        if (HttpMethods.IsPost(method))
            return WritePaths().IsMatch(path);
        // Ending their own playback session.
        return HttpMethods.IsDelete(method) && DeletePaths().IsMatch(path);
    }

    /// <summary>
    /// A GUID segment of 32 to 36 hex digits or hyphens accepts both the hyphenated and bare forms.
    /// "(/.*)?" also admits the bare list path.
    /// </summary>
    [GeneratedRegex(@"^(libraries(/.*)?|home|items/[0-9a-fA-F-]{32,36}(/.*)?|search|images/.+|playback/.+|files/[0-9a-fA-F-]{32,36}/.+|progress|people(/.*)?|albums/.+|photos/.+|music/.+)$")]
    private static partial Regex ReadPaths();

    /// <summary>
    /// Exact paths only: no extra segment after any of these is accepted.
    /// </summary>
    [GeneratedRegex(@"^(playback/start|progress|items/[0-9a-fA-F-]{32,36}/(watched|hide-continue)|music/tracks/[0-9a-fA-F-]{32,36}/played)$")]
    private static partial Regex WritePaths();

    [GeneratedRegex(@"^playback/sessions/[0-9a-fA-F-]{32,36}$")]
    private static partial Regex DeletePaths();

    /// Every client-API URL in a response comes back under this server's own prefix.
    public static string Rewrite(string body, Guid linkId, bool playlist)
    {
        // ":N" gives 32 hex digits with no hyphens.
        var prefix = $"{Prefix}{linkId:N}/api/";
        // Only JSON strings that start with "/api/" are rewritten. For example, "/api/items/x"
        // becomes "/api/federation/{id}/api/items/x". Absolute URLs are left alone.
        var rewritten = body.Replace("\"/api/", "\"" + prefix, StringComparison.Ordinal);
        if (playlist)
        {
            // Playlists carry line-initial URLs, not JSON strings.
            var sb = new StringBuilder(rewritten.Length + 64);
            // Splitting on '\n' leaves any '\r' on the line, so CRLF playlists keep their line
            // endings.
            foreach (var line in rewritten.Split('\n'))
                sb.Append(line.StartsWith("/api/", StringComparison.Ordinal) ? prefix + line[5..] : line).Append('\n');
            // Drops the '\n' appended after the last piece, so an input with no final newline
            // gains none. An empty body stays empty.
            rewritten = sb.ToString(0, sb.Length - 1);
        }
        return rewritten;
    }

    // Forwarded verbatim, where the target set them. Framing headers are not: the body
    // written below is not the one the target framed.
    private static readonly string[] CopiedResponseHeaders =
        ["Content-Range", "Accept-Ranges", "Cache-Control", "ETag",
         "Last-Modified", "Content-Disposition", "Expires"];

    public static async Task<IResult> ForwardAsync(Guid linkId, string rest,
        HttpContext http, MarqueeDb db, FederationService federation)
    {
        // A linked session may not chain into a third server.
        if (http.User.LinkedServerId() is not null)
            return Results.Forbid();

        // Only Active links are used. A paused or pending id answers like an unknown one.
        var link = await db.LinkedServers.AsNoTracking().FirstOrDefaultAsync(
            l => l.Id == linkId && l.State == LinkState.Active, http.RequestAborted);
        // A hidden link gives a non-admin the same 404 as a missing link.
        if (link is null || (!link.ShowToEveryone && !http.User.IsInRole(nameof(UserRole.Admin))))
            return Results.NotFound();

        if (!IsAllowed(http.Request.Method, rest))
            return Results.NotFound();

        var method = new HttpMethod(http.Request.Method);
        HttpContent? content = null;
        // Only POST bodies are forwarded. GET, HEAD and DELETE go without content.
        if (HttpMethods.IsPost(http.Request.Method))
        {
            var body = new MemoryStream();
            await http.Request.Body.CopyToAsync(body, http.RequestAborted);
            // Rewound after the copy; otherwise the forwarded body would be empty.
            body.Position = 0;
            content = new StreamContent(body);
            if (http.Request.ContentType is { } ct)
                content.Headers.TryAddWithoutValidation("Content-Type", ct);
        }

        var remote = await RemoteProfile.FromPrincipalAsync(db, http.User, http.RequestAborted);

        HttpResponseMessage res;
        try
        {
            res = await federation.SendWithHeadersAsync(link, method,
                $"/api/{rest.TrimStart('/')}{http.Request.QueryString.Value}", content, remote,
                http.Request.Headers, http.RequestAborted);
        }
        catch (Exception ex) when (ex is HttpRequestException or FederationException
                                   || ex is TaskCanceledException && !http.RequestAborted.IsCancellationRequested)
        {
            return Results.Json(new { error = "linked_server_unreachable", name = link.Name }, statusCode: 502);
        }

        using (res)
        {
            if (res.StatusCode == HttpStatusCode.Unauthorized)
                // Our own 401 would read as "this profile's session ended", when in truth
                // the target is who refused us; 502 says what it is.
                return Results.Json(new { error = "linked_server_refused", name = link.Name },
                    statusCode: 502);

            // The target's status passes through as it was sent.
            var response = http.Response;
            response.StatusCode = Convert.ToInt32(res.StatusCode);
            foreach (var name in CopiedResponseHeaders)
            {
                // Both collections are checked because HttpClient keeps Content-Range, Expires,
                // Last-Modified and Content-Disposition with the content headers.
                if (res.Headers.TryGetValues(name, out var vs)
                    || res.Content.Headers.TryGetValues(name, out vs))
                    response.Headers[name] = vs.ToArray();
            }

            var type = res.Content.Headers.ContentType?.ToString();
            if (type is not null)
                response.ContentType = type;
            // Text bodies are rewritten, which changes their length, so no Content-Length is
            // copied for them.
            if (IsText(type))
            {
                var body = await res.Content.ReadAsStringAsync(http.RequestAborted);
                await response.WriteAsync(Rewrite(body, link.Id, type!.Contains("mpegurl", StringComparison.OrdinalIgnoreCase)), http.RequestAborted);
            }
            else
            {
                // Binary bodies pass unchanged, so the target's length still holds.
                if (res.Content.Headers.ContentLength is { } length)
                    response.ContentLength = length;
                try
                {
                    // A viewer disconnecting mid-stream ends the copy quietly. Headers are already
                    // sent, so no other status could follow.
                    await res.Content.CopyToAsync(response.Body, http.RequestAborted);
                }
                catch (Exception ex) when (ex is IOException or OperationCanceledException)
                {
                }
            }
            // The response is already written in full.
            return Results.Empty;
        }
    }

    /// <summary>
    /// Matching on substrings, case-insensitively, covers both application/json and the various
    /// mpegurl playlist types.
    /// </summary>
    private static bool IsText(string? contentType) =>
        contentType is not null &&
        (contentType.Contains("json", StringComparison.OrdinalIgnoreCase) ||
         contentType.Contains("mpegurl", StringComparison.OrdinalIgnoreCase));
}
