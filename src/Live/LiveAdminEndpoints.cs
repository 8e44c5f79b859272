/*
 * Registers the admin HTTP endpoints for the module switches and for Live TV sources and channels,
 * and mounts the recording admin routes under the same /live group. Handlers read and write
 * through MarqueeDb, ask IptvService to fetch or refresh playlists, and ask LiveSessionManager to
 * stop running sessions when Live TV or a source is switched off or removed. Creating and updating
 * a source share Validate and Apply, which trim text and turn blank optional fields into null
 * through Blank. Channel listing is filtered and paged 200 at a time, while single and bulk enable
 * changes run as set-based updates without loading rows.
 */
using Marquee.Server.Data;
using Marquee.Server.Requests;
using Marquee.Server.Settings;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Live;

public static class LiveAdminEndpoints
{
    public static void MapModuleAdminEndpoints(this RouteGroupBuilder admin)
    {
        // Returns the saved module settings together with source and enabled-channel counts, the
        // request queue size and the public URL, so the admin page can be drawn from one call.
        admin.MapGet("/modules", async (SettingsService settings, MarqueeDb db, CancellationToken ct) =>
        {
            var module = await settings.GetAsync<ModuleSettings>(ct);
            var counts = new
            {
                LiveSources = await db.IptvSources.CountAsync(ct),
                LiveChannels = await db.Channels.CountAsync(c => c.Enabled, ct),
            };
            // Failed requests are counted together with pending ones, so the figure covers
            // everything still waiting on the admin.
            var pending = await db.Requests.CountAsync(r =>
                r.Status == RequestStatus.Pending || r.Status == RequestStatus.Failed, ct);
            var req = await settings.GetAsync<RequestSettings>(ct);
            // Requests count as available only when request settings exist and at least one of
            // Radarr or Sonarr is set.
            var requests = new { pending, available = req != null && (req.Radarr.IsSet || req.Sonarr.IsSet) };
            var general = await settings.GetAsync<GeneralSettings>(ct);
            return Results.Ok(new
            {
                module,
                counts,
                requests,
                general = new { general.PublicUrl },
            });
        });

        admin.MapPut("/modules", async (ModuleSettings req, SettingsService settings, IptvService iptv,
            LiveSessionManager live, CancellationToken ct) =>
        {
            // The settings are saved before the running services are touched, and turning Live TV
            // on wakes the IPTV service.
            await settings.SaveAsync(req, ct);
            // Switching Live TV off also ends every watch that's still running.
            if (req.LiveTv) iptv.Wake();
            else foreach (var s in live.Sessions) live.Stop(s.Id);
            return Results.NoContent();
        });
    }

    public static void MapLiveAdminEndpoints(this RouteGroupBuilder admin)
    {
        var live = admin.MapGroup("/live");
        live.MapRecordingAdminEndpoints();

        live.MapGet("/sources", async (MarqueeDb db, LiveSessionManager live, CancellationToken ct) =>
        {
            var sources = await db.IptvSources.AsNoTracking()
                .OrderBy(s => s.SortOrder).ThenBy(s => s.CreatedAtUtc).ToListAsync(ct);
            // Enabled channels are counted per source in one grouped query; a source with no
            // enabled channels has no key, so GetValueOrDefault below gives it 0.
            var enabled = await db.Channels.AsNoTracking().Where(c => c.Enabled)
                .GroupBy(c => c.SourceId).Select(x => new { Id = x.Key, Count = x.Count() }).ToDictionaryAsync(x => x.Id, x => x.Count, ct);
            return Results.Ok(new
            {
                sources = sources.Select(s => new
                {
                    s.Id, s.Name, s.M3uUrl, s.XmltvUrl, s.Enabled, s.UserAgent, s.MaxStreams,
                    s.RefreshHours, s.LastRefreshAtUtc, s.LastError, s.ChannelCount, s.ProgrammeCount,
                    EnabledChannels = enabled.GetValueOrDefault(s.Id),
                    Streams = live.StreamsFor(s.Id),
                }),
                // What's playing to whom right now.
                sessions = live.Sessions.Select(s => new
                {
                    s.Id, s.ChannelName, s.SourceId, encoded = s.EncodeVideo,
                    viewers = s.Viewers.Values.Select(v => new { v.Name, v.Device }),
                    s.CreatedAtUtc, s.Error,
                }),
            });
        });

        live.MapPost("/sources", async (SourceRequest req, MarqueeDb db, IptvService iptv, CancellationToken ct) =>
        {
            var err = Validate(req);
            if (err != null) return Results.BadRequest(new { error = err });
            var s = new IptvSource { Name = req.Name.Trim(), M3uUrl = req.M3uUrl.Trim() };
            // Apply writes every editable field, including the name and playlist address already
            // set above.
            Apply(s, req);
            // A new source goes after the last one: with no sources the maximum is null, so -1
            // plus one gives 0; with a highest SortOrder of 4 it gets 5.
            s.SortOrder = await db.IptvSources.MaxAsync(x => (int?)x.SortOrder, ct) ?? -1;
            s.SortOrder += 1;
            db.IptvSources.Add(s);
            await db.SaveChangesAsync(ct);
            // Pull it immediately so the admin sees what came out (or why it didn't).
            var result = await iptv.RefreshAsync(s.Id, ct);
            return Results.Ok(new { s.Id, channels = result.Channels, programmes = result.Programmes, result.Error });
        });

        live.MapPut("/sources/{id:guid}", async (Guid id, SourceRequest req, MarqueeDb db, LiveSessionManager live,
            CancellationToken ct) =>
        {
            // The source is looked up before the body is validated, so an unknown id gives 404
            // even when the body is also invalid.
            var s = await db.IptvSources.FirstOrDefaultAsync(x => x.Id == id, ct);
            if (s == null) return Results.NotFound();
            var err = Validate(req);
            if (err != null) return Results.BadRequest(new { error = err });
            // This must be worked out before Apply overwrites the fields; the XMLTV address is
            // normalised with Blank first, so changing null to whitespace does not count as a
            // change.
            bool urlsChanged = s.M3uUrl != req.M3uUrl.Trim() || s.XmltvUrl != Blank(req.XmltvUrl);
            Apply(s, req);
            if (urlsChanged) s.LastRefreshAtUtc = null;
            await db.SaveChangesAsync(ct);
            // Sessions of the source are stopped only after the change is saved, and only when the
            // source ends up disabled.
            if (!s.Enabled) foreach (var session in live.Sessions.Where(x => x.SourceId == id)) live.Stop(session.Id);
            return Results.NoContent();
        });

        live.MapDelete("/sources/{id:guid}", async (Guid id, MarqueeDb db, LiveSessionManager live, CancellationToken ct) =>
        {
            // Running sessions are stopped first, then programmes, channels and the source are
            // deleted in that order so no deleted parent leaves rows pointing at it.
            foreach (var s in live.Sessions.Where(x => x.SourceId == id)) live.Stop(s.Id);
            // This stays an unexecuted query and is sent as a subquery inside the programme delete
            // below.
            var channelIds = db.Channels.Where(c => c.SourceId == id).Select(c => c.Id);
            await db.Programmes.Where(p => channelIds.Contains(p.ChannelId)).ExecuteDeleteAsync(ct);
            await db.Channels.Where(c => c.SourceId == id).ExecuteDeleteAsync(ct);
            await db.IptvSources.Where(s => s.Id == id).ExecuteDeleteAsync(ct);
            return Results.NoContent();
        });

        live.MapPost("/sources/{id:guid}/refresh", async (Guid id, IptvService iptv, CancellationToken ct) =>
        {
            var result = await iptv.RefreshAsync(id, ct);
            // Only the "not_found" error becomes a 404; other refresh errors still return 200 with
            // the error text beside the counts.
            return result.Error == "not_found" ? Results.NotFound() : Results.Ok(new
                {
                    channels = result.Channels,
                    programmes = result.Programmes,
                    error = result.Error
                });
        });

        // Pulls just this one playlist down and reports what's in it — nothing is saved.
        live.MapPost("/sources/test", async (TestRequest req, IptvService iptv, CancellationToken ct) =>
        {
            // An empty submit reads as an error; anything the download can't cope with comes back
            // as a reason the admin can act on.
            if (string.IsNullOrWhiteSpace(req.M3uUrl)) return Results.BadRequest(new { error = "invalid_url" });
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The playlist download is capped at 60 seconds, and it also ends early if the
                // client's request is cancelled.
                cts.CancelAfter(TimeSpan.FromSeconds(60));
                var entries = await iptv.LoadPlaylistAsync(req.M3uUrl.Trim(), Blank(req.UserAgent), cts.Token);
                return Results.Ok(new
                {
                    entries = entries.Count,
                    groups = entries.Where(e => e.Group != null).GroupBy(e => e.Group!)
                        .OrderByDescending(x => x.Count()).Take(12).Select(x => new { name = x.Key, count = x.Count() }),
                    sample = entries.Take(8).Select(e => e.Name),
                });
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // A cancellation that reaches here came from the 60-second limit, since the filter
                // above lets the request's own cancellation through, so it is reported as a
                // timeout.
                return Results.Ok(new { entries = 0, error = ex is OperationCanceledException ? "Timed out" : ex.Message });
            }
        });

        // The source, search and group filters are optional and combine, and each one narrows the
        // same query.
        live.MapGet("/channels", async (Guid? source, string? q, string? group, int? page, MarqueeDb db, CancellationToken ct) =>
        {
            var query = db.Channels.AsNoTracking().AsQueryable();
            if (source.HasValue) { var sid = source.Value; query = query.Where(c => c.SourceId == sid); }
            if (!string.IsNullOrWhiteSpace(q))
            {
                // Both the term and the name are lowered, so "bbc" matches "BBC One".
                var term = q.Trim().ToLower();
                query = query.Where(c => c.Name.ToLower().Contains(term));
            }
            if (!string.IsNullOrEmpty(group)) query = query.Where(c => c.Group == group);

            const int pageSize = 200;
            var total = await query.CountAsync(ct);
            // A missing or negative page becomes 0; page 2 skips the first 400 matching channels.
            var p = Math.Max(0, page ?? 0);
            var now = DateTime.UtcNow;
            // Ordering by source and then position keeps the pages stable between calls; guide is
            // true when the channel has any programme ending after now.
            var channels = await query.OrderBy(c => c.SourceId).ThenBy(c => c.Position)
                .Skip(p * pageSize).Take(pageSize)
                .Select(c => new
                {
                    c.Id, c.SourceId, c.Name, c.Number, c.Group, c.TvgId, c.Enabled,
                    hasLogo = c.LogoUrl != null,
                    guide = db.Programmes.Any(x => x.ChannelId == c.Id && x.EndUtc > now),
                }).ToListAsync(ct);
            // The group dropdown is per source — all of a source's groups, not just this page's.
            var groups = await db.Channels.AsNoTracking()
                .Where(c => c.Group != null && (!source.HasValue || c.SourceId == source.Value))
                .GroupBy(c => c.Group!)
                .Select(x => new { name = x.Key, count = x.Count(), enabled = x.Count(c => c.Enabled) })
                .OrderBy(x => x.name).ToListAsync(ct);
            return Results.Ok(new { total, page = p, pageSize, channels, groups });
        });

        live.MapPut("/channels/{id:guid}", async (Guid id, ChannelUpdate req, MarqueeDb db, CancellationToken ct) =>
        {
            // The update runs in the database without loading the row, and zero affected rows
            // means no channel has that id.
            int n = await db.Channels.Where(c => c.Id == id).ExecuteUpdateAsync(u => u.SetProperty(c => c.Enabled, req.Enabled), ct);
            return n == 0 ? Results.NotFound() : Results.NoContent();
        });

        live.MapPost("/channels/bulk", async (BulkRequest req, MarqueeDb db, CancellationToken ct) =>
        {
            var q = db.Channels.AsQueryable();
            // A non-empty id list picks those channels, and a given SourceId or Group narrows them
            // further; without ids, a source or group is required, so an empty body cannot switch
            // every channel.
            if (req.Ids is { Count: > 0 }) q = q.Where(c => req.Ids.Contains(c.Id));
            else if (req.SourceId == null && req.Group == null) return Results.BadRequest(new { error = "invalid_value" });
            if (req.SourceId is { } sid) q = q.Where(c => c.SourceId == sid);
            if (req.Group is { } g) q = q.Where(c => c.Group == g);
            // Returns how many rows changed, e.g. a SourceId and Group with no ids updates every
            // channel of that group in that source.
            int n = await q.ExecuteUpdateAsync(u => u.SetProperty(c => c.Enabled, req.Enabled), ct);
            return Results.Ok(new { updated = n });
        });
    }

    /// <summary>
    /// Turns null, empty or whitespace-only text into null, and otherwise returns it trimmed.
    /// </summary>
    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private static void Apply(IptvSource s, SourceRequest req)
    {
        s.Name = req.Name.Trim();
        s.M3uUrl = req.M3uUrl.Trim();
        s.XmltvUrl = Blank(req.XmltvUrl);
        s.Enabled = req.Enabled;
        s.UserAgent = Blank(req.UserAgent);
        s.MaxStreams = req.MaxStreams;
        s.RefreshHours = req.RefreshHours;
    }

    /// <summary>
    /// Returns the first error code found, or null when the request is acceptable: name 1–100
    /// characters after trimming, MaxStreams 0–100, RefreshHours 1–168.
    /// </summary>
    private static string? Validate(SourceRequest req)
    {
        if (string.IsNullOrWhiteSpace(req.Name) || req.Name.Trim().Length > 100) return "invalid_source_name";
        // A source can be a local or shared path rather than an address.
        if (!ValidLocation(req.M3uUrl) || (Blank(req.XmltvUrl) is {} x && !ValidLocation(x))) return "invalid_url";
        if (req.MaxStreams is < 0 or > 100 || req.RefreshHours is < 1 or > 168) return "invalid_value";
        // The user agent length is checked before trimming, and a null user agent passes.
        if (req.UserAgent?.Length > 300) return "invalid_value";
        return null;
    }

    /// An http(s) address or a fully qualified path.
    private static bool ValidLocation(string? value)
    {
        // The 2000-character limit is applied to the untrimmed value.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 2000) return false;
        var t = value.Trim();
        // Only absolute http or https addresses pass here; anything else must be a fully qualified
        // path, so a relative path such as "lists/a.m3u" is rejected.
        if (Uri.TryCreate(t, UriKind.Absolute, out var u) && u.Scheme is "http" or "https") return true;
        return Path.IsPathFullyQualified(t);
    }

    public sealed record SourceRequest(string Name, string M3uUrl, string? XmltvUrl, bool Enabled,
        string? UserAgent, int MaxStreams, int RefreshHours);

    public sealed record TestRequest(string M3uUrl, string? UserAgent);

    public sealed record ChannelUpdate(bool Enabled);

    /// <summary>
    /// Ids, SourceId and Group select the channels whose Enabled flag is set to the given value.
    /// </summary>
    public sealed record BulkRequest(List<Guid>? Ids, Guid? SourceId, string? Group, bool Enabled);
}
