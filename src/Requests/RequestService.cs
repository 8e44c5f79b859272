using System.Text.Json;
using Marquee.Server.Data;
using Marquee.Server.Groups;
using Marquee.Server.Mail;
using Marquee.Server.Media;
using Marquee.Server.Notifications;
using Marquee.Server.Settings;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Requests;

/// <summary>
/// What one user wants from the TMDB catalogue.
///
/// Everyone who asked for a title gets the mail when it lands.
/// Once an admin has approved something, Radarr or Sonarr take it from there.
/// </summary>
public sealed class RequestService(
    MarqueeDb db,
    SettingsService settings,
    MetadataService metadata,
    IHttpClientFactory httpFactory,
    MailService mail,
    ILogger<RequestService> log)
{
    /// <summary>How much of the catalogue one page of discover shows.</summary>
    public const int DiscoverPageSize = 20;

    private const int MaxTmdbPagesPerCall = 5;

    // everything they can still act on
    public static readonly RequestStatus[] Open =
        [RequestStatus.Pending, RequestStatus.Approved, RequestStatus.Failed];

    /// <summary>
    /// One page of what a discover category shows, with the rules the chips and
    /// the hide setting promised. Quota and existing requests decide what reaches
    /// the page and what the buttons can do.
    /// </summary>
    /// <param name="shown">How many candidates were built for this category so far.</param>
    public async Task<DiscoverPage> DiscoverAsync(string categoryId, int page, int shown, Access access, CancellationToken ct)
    {
        var options = await settings.GetAsync<RequestSettings>(ct);
        // Without saved categories the defaults apply. A disabled category is treated like an
        // unknown id.
        var category = (options.Discover ?? DiscoverCategory.Defaults())
                           .FirstOrDefault(c => c.Id == categoryId && c.Enabled)
                       ?? throw new RequestError("not_found");
        // A category shows at most MaxItems titles over all its pages.
        var room = category.MaxItems - Math.Max(0, shown);
        // A null Next tells the caller this category has no more pages.
        if (room <= 0) return new DiscoverPage([], null);

        var tmdb = await metadata.CreateTmdbAsync(ct) ?? throw new RequestError("tmdb_required");
        var language = await LanguageAsync(ct);
        var today = DateOnly.FromDateTime(DateTime.UtcNow);

        var items = new List<Candidate>();
        // Keeps the page within 1 to 500; 0 or a negative page becomes 1.
        page = Math.Clamp(page, 1, 500);
        int? next = null;
        // The page TMDB hands back can come out empty after 'Originele taal' has
        // filtered every row. Follow up to a few pages until the filter has something to
        // show, so the screen never says a title is missing while there are pages left.
        var read = 0;
        // At most MaxTmdbPagesPerCall TMDB requests per call. If they are used up, the items
        // gathered so far go back with Next set, so paging can continue.
        while (read < MaxTmdbPagesPerCall)
        {
            var (path, parameters, filter) = category.TmdbQuery(page, today, language);
            var found = await tmdb.GetAsync<TmdbClient.ResultPage<TmdbClient.MultiResult>>(path, ct, [.. parameters]);

            // Every row gets the category's kind; the filter keeps the languages
            // chosen, taken from what TMDB stored as the original language.
            var results = (found?.Results ?? [])
                .Where(r => !filter || category.Languages.Contains(r.OriginalLanguage ?? "", StringComparer.OrdinalIgnoreCase))
                .Select(r => r with { MediaType = category.MediaType });
            // DescribeAsync also drops rows that are not a movie or series, or have no title, so a
            // page can shrink further here.
            var described = await DescribeAsync(results, access, ct);
            // OnServer is true even when this profile's age limit hides the item, so HideOnServer
            // also drops titles this profile cannot see.
            items.AddRange(options.HideOnServer ? described.Where(d => !d.OnServer) : described);
            // A missing response counts as 0 pages and ends paging. 500 is the same upper page
            // bound the clamp above uses.
            if (page >= Math.Min(found?.TotalPages ?? 0, 500)) next = null;
            else next = page + 1;
            page++;
            // A whole TMDB page is added before this check, so one call can return more than
            // DiscoverPageSize items. For example, 12 kept from one page plus 15 from the next
            // gives 27.
            if (next is null || items.Count >= DiscoverPageSize) break;
            read++;
        }
        // Example: MaxItems 60 and shown 50 give room 10. With 14 items, 10 are returned and Next
        // is null, which ends the category. Otherwise Next is the page after the last one read, so
        // pages the filter emptied are not fetched again.
        return items.Count >= room ? new DiscoverPage([.. items.Take(room)], null) : new DiscoverPage(items, next);
    }

    /// <summary>
    /// A page of what the categories show, with what this profile is allowed to
    /// see already marked on it.
    /// </summary>
    public sealed record DiscoverPage(List<Candidate> Items, int? Next);

    /// <summary>
    /// One thing TMDB carries: enough to show it, to tell a person which thing
    /// they clicked, and to say what already exists about it. ItemId is only
    /// set where this profile may see the title.
    /// </summary>
    public sealed record Candidate(
        int TmdbId,
        string MediaType,
        string Title,
        int? Year,
        string? Poster,
        string? Backdrop,
        string? Overview,
        Guid? ItemId,
        bool OnServer,
        Guid? RequestId,
        RequestStatus? Status);

    /// <summary>Who is asking: the account, the profile in use and whether they are an admin.</summary>
    public sealed record Who(Guid UserId, Guid ProfileId, bool IsAdmin, Access Access);

    /// <summary>Titles TMDB matches with these words, with what already exists attached.</summary>
    public async Task<List<Candidate>> SearchAsync(string query, Access access, CancellationToken ct)
    {
        var tmdb = await metadata.CreateTmdbAsync(ct) ?? throw new RequestError("tmdb_required");
        var language = await LanguageAsync(ct);
        var found = await tmdb.GetAsync<TmdbClient.SearchResults<TmdbClient.MultiResult>>(
            "search/multi", ct,
            ("query", query), ("language", language), ("include_adult", "false"));
        return await DescribeAsync(found?.Results ?? [], access, ct);
    }

    /// <summary>What TMDB has trending this week.</summary>
    public async Task<List<Candidate>> TrendingAsync(Access access, CancellationToken ct)
    {
        var tmdb = await metadata.CreateTmdbAsync(ct) ?? throw new RequestError("tmdb_required");
        var language = await LanguageAsync(ct);
        var found = await tmdb.GetAsync<TmdbClient.SearchResults<TmdbClient.MultiResult>>(
            "trending/all/week", ct, ("language", language));
        return await DescribeAsync(found?.Results ?? [], access, ct);
    }

    public async Task<List<Candidate>> DescribeAsync(IEnumerable<TmdbClient.MultiResult> results, Access access, CancellationToken ct)
    {
        // search/multi also returns other kinds, such as people; only movies and series with a
        // title or name are kept.
        var hits = results
            .Where(r => r.MediaType is "movie" or "tv" && !string.IsNullOrEmpty(r.Title ?? r.Name))
            .ToList();

        var movieIds = hits.Where(h => h.MediaType == "movie").Select(h => h.Id).ToList();
        var showIds = hits.Where(h => h.MediaType == "tv").Select(h => h.Id).ToList();
        // Matching goes by type as well as id, because the same TMDB number can be a movie and a
        // series.
        var onServer = await db.Items.AsNoTracking()
            .Where(i => i.TmdbId != null && ((i.Type == ItemType.Movie && movieIds.Contains(i.TmdbId!.Value)) || (i.Type == ItemType.Show && showIds.Contains(i.TmdbId!.Value))))
            .Select(i => new { i.Id, i.Type, Tmdb = i.TmdbId!.Value })
            .ToListAsync(ct);
        // On the server here means on the server as this profile sees it: a
        // title behind another profile's age limit does not exist for them.
        var allowed = (await AgeFilter.AllowedFor(db.Items.AsNoTracking(), db, access)
            .Where(i => onServer.Select(o => o.Id).Contains(i.Id))
            .Select(i => i.Id)
            .ToListAsync(ct)).ToHashSet();

        var ids = hits.Select(h => h.Id).ToList();
        // Requests are not filtered by profile, so a title asked for by anyone in the household
        // shows that request. Available ones are left out, because OnServer already covers them.
        var requests = await db.Requests.AsNoTracking()
            .Where(r => ids.Contains(r.TmdbId) && r.Status != RequestStatus.Available)
            .ToListAsync(ct);

        return [.. hits.Select(h =>
        {
            var type = h.MediaType == "movie" ? ItemType.Movie : ItemType.Show;
            var item = onServer.FirstOrDefault(o => o.Type == type && o.Tmdb == h.Id);
            // When a title was asked for more than once, for example declined and asked again, the
            // newest request decides the status shown.
            var request = requests.Where(r => r.MediaType == h.MediaType && r.TmdbId == h.Id)
                .OrderByDescending(r => r.CreatedAtUtc).FirstOrDefault();
            // ItemId stays null for items behind this profile's age limit, while OnServer still
            // says the title exists, so the request button is not offered for something already
            // there.
            return new Candidate(
                h.Id, h.MediaType, h.Title ?? h.Name ?? "",
                Year(h.ReleaseDate ?? h.FirstAirDate), h.PosterPath, h.BackdropPath, h.Overview,
                item is null || !allowed.Contains(item.Id) ? null : item.Id, item is not null, request?.Id, request?.Status);
        })];
    }

    /// <summary>
    /// Asks for a title. A title someone already asked for gets this profile added to its
    /// wanters; a title already on the server, or a full quota, is refused. A new request is
    /// filled from TMDB, then approved at once when the settings say so or an admin asks, and
    /// otherwise the admins are told.
    /// </summary>
    public async Task<MediaRequest> CreateAsync(Who who, string mediaType, int tmdbId, CancellationToken ct)
    {
        // Stored the way TMDB and DescribeAsync name it: "movie" or "tv".
        mediaType = mediaType switch { "movie" => "movie", "tv" or "series" => "tv", _ => throw new RequestError("bad_media_type") };
        var options = await settings.GetAsync<RequestSettings>(ct);

        // Joining a request that is still open costs no quota; asking twice changes nothing.
        var existing = await db.Requests
            .Where(r => r.MediaType == mediaType && r.TmdbId == tmdbId && Open.Contains(r.Status))
            .OrderByDescending(r => r.CreatedAtUtc).FirstOrDefaultAsync(ct);
        if (existing is not null)
        {
            if (existing.ProfileId != who.ProfileId && !existing.AlsoWantedBy.Contains(who.ProfileId))
            {
                existing.AlsoWantedBy = [.. existing.AlsoWantedBy, who.ProfileId];
                await db.SaveChangesAsync(ct);
            }
            return existing;
        }

        var type = mediaType == "movie" ? ItemType.Movie : ItemType.Show;
        if (await db.Items.AnyAsync(i => i.Type == type && i.TmdbId == tmdbId, ct))
            throw new RequestError("already_available");

        // A cap of 0 means no cap; admins are not held to it.
        if (!who.IsAdmin && options.MaxOpenPerUser > 0
            && await db.Requests.CountAsync(r => r.UserId == who.UserId && Open.Contains(r.Status), ct) >= options.MaxOpenPerUser)
            throw new RequestError("quota_reached");

        var tmdb = await metadata.CreateTmdbAsync(ct) ?? throw new RequestError("tmdb_required");
        var language = await LanguageAsync(ct);
        MediaRequest request;
        if (mediaType == "movie")
        {
            var m = await tmdb.GetAsync<TmdbClient.Movie>($"movie/{tmdbId}", ct, ("language", language))
                    ?? throw new RequestError("not_found");
            request = new MediaRequest
            {
                UserId = who.UserId, ProfileId = who.ProfileId, MediaType = mediaType, TmdbId = tmdbId,
                Title = Cut(m.Title ?? "", 300), Year = Year(m.ReleaseDate), Poster = m.PosterPath,
                Backdrop = m.BackdropPath, Overview = CutOrNull(m.Overview, 2000), OriginalLanguage = m.OriginalLanguage,
            };
        }
        else
        {
            var t = await tmdb.GetAsync<TmdbClient.ShowIds>($"tv/{tmdbId}", ct,
                        ("language", language), ("append_to_response", "external_ids"))
                    ?? throw new RequestError("not_found");
            request = new MediaRequest
            {
                UserId = who.UserId, ProfileId = who.ProfileId, MediaType = mediaType, TmdbId = tmdbId,
                TvdbId = t.ExternalIds?.TvdbId, Title = Cut(t.Name ?? "", 300), Year = Year(t.FirstAirDate),
                Poster = t.PosterPath, Backdrop = t.BackdropPath, Overview = CutOrNull(t.Overview, 2000),
                OriginalLanguage = t.OriginalLanguage,
            };
        }
        db.Requests.Add(request);
        await db.SaveChangesAsync(ct);

        if (options.AutoApprove || who.IsAdmin)
            return await ApproveAsync(request.Id, await UsernameAsync(who.UserId, ct), "", ct);
        await TellAdminsAsync(request, ct);
        return request;
    }

    /// <summary>
    /// Marks open requests whose title has arrived on the server as available, and tells
    /// everyone who asked. Runs after each library scan and when the admin list opens.
    /// </summary>
    public async Task CheckAvailableAsync(CancellationToken ct)
    {
        var open = await db.Requests.Where(r => Open.Contains(r.Status)).ToListAsync(ct);
        if (open.Count == 0) return;
        var ids = open.Select(r => r.TmdbId).Distinct().ToList();
        var found = await db.Items.AsNoTracking()
            .Where(i => i.TmdbId != null && ids.Contains(i.TmdbId!.Value) && (i.Type == ItemType.Movie || i.Type == ItemType.Show))
            .Select(i => new { i.Id, i.Type, Tmdb = i.TmdbId!.Value })
            .ToListAsync(ct);
        foreach (var r in open)
        {
            var type = r.MediaType == "movie" ? ItemType.Movie : ItemType.Show;
            if (found.FirstOrDefault(i => i.Type == type && i.Tmdb == r.TmdbId) is not { } item) continue;
            r.ItemId = item.Id;
            r.Status = RequestStatus.Available;
            r.AvailableAtUtc = DateTime.UtcNow;
            await db.SaveChangesAsync(ct);
            await NotifyRequestersAsync(r, "request_available", ct);
        }
    }

    public async Task<MediaRequest> ApproveAsync(Guid id, string by, string note, CancellationToken ct, bool notify = true)
    {
        var r = await db.Requests.FirstOrDefaultAsync(x => x.Id == id, ct) ?? throw new RequestError("not_found");
        // Available is final; approving it again returns the request unchanged. An Approved or
        // Failed request goes through the handover again.
        if (r.Status == RequestStatus.Available) return r;

        var before = r.Status;
        r.DecidedBy = Cut(by, 64);
        r.DecidedAtUtc = DateTime.UtcNow;
        // A blank note keeps the earlier note, while DeclineAsync clears it.
        r.AdminNote = string.IsNullOrWhiteSpace(note) ? r.AdminNote : Cut(note.Trim(), 500);
        // Clears the error from an earlier failed handover before retrying.
        r.Error = null;
        // Without a connection or key below, the request stays Approved, nothing is sent and
        // SentTo is left as it was.
        r.Status = RequestStatus.Approved;

        var settingsSnapshot = await settings.GetAsync<RequestSettings>(ct);
        var (connection, name) = r.MediaType == "movie"
            ? (settingsSnapshot.Radarr ?? new(), "radarr")
            : (settingsSnapshot.Sonarr ?? new(), "sonarr");
        var key = await settings.GetSecretAsync(r.MediaType == "movie" ? "requests.radarrKey" : "requests.sonarrKey", ct);
        if (connection.IsSet && !string.IsNullOrWhiteSpace(key))
        {
            try
            {
                var client = new ArrClient(httpFactory.CreateClient("arr"), connection.Url, key);
                // The language is looked up only when routes exist to choose from. It is stored on
                // the request, so a retry does not ask TMDB again.
                if (r.OriginalLanguage is null && connection.LanguageRoutes.Count > 0)
                    r.OriginalLanguage = await OriginalLanguageAsync(r.MediaType, r.TmdbId, ct);
                var target = connection.For(r.OriginalLanguage);
                if (r.MediaType == "movie")
                    r.ExternalId = await client.AddMovieAsync(r.TmdbId, target, ct);
                else
                {
                    // The TVDB id is kept on the request for the same reason.
                    r.TvdbId ??= await TvdbIdAsync(r.TmdbId, ct);
                    // Throwing here lands in the catch below, so a series without a TVDB id ends
                    // up Failed.
                    r.ExternalId = r.TvdbId is { } tvdb
                        ? await client.AddSeriesAsync(tvdb, target, ct)
                        : throw new ArrException("TMDB has no TVDB id for this series, which Sonarr needs.");
                }
                r.SentTo = name;
            }
            catch (ArrException e)
            {
                r.Status = RequestStatus.Failed;
                r.Error = Cut(e.Message, 500);
                log.LogWarning("Request {Title} could not be handed to {Service}: {Error}", r.Title, name, e.Message);
            }
        }
        await db.SaveChangesAsync(ct);
        // Notices go out only on a change into Approved. A repeat approval, or a handover that
        // failed, sends none.
        if (notify && before != RequestStatus.Approved && r.Status == RequestStatus.Approved)
            await NotifyRequestersAsync(r, "request_approved", ct);
        return r;
    }

    public async Task<MediaRequest> DeclineAsync(Guid id, string by, string note, CancellationToken ct)
    {
        var r = await db.Requests.FirstOrDefaultAsync(x => x.Id == id, ct) ?? throw new RequestError("not_found");
        // Deciding again on a Declined or Available request changes nothing and sends no notice.
        if (r.Status is RequestStatus.Declined or RequestStatus.Available) return r;

        r.Status = RequestStatus.Declined;
        r.DecidedBy = Cut(by, 64);
        r.DecidedAtUtc = DateTime.UtcNow;
        // Unlike approval, a blank note removes any earlier note.
        r.AdminNote = string.IsNullOrWhiteSpace(note) ? null : Cut(note.Trim(), 500);
        await db.SaveChangesAsync(ct);

        await NotifyRequestersAsync(r, "request_declined", ct);
        return r;
    }

    /// <summary>
    /// Tell everyone who asked what happened to their request; a mail only goes
    /// out once it is available, in their own language.
    /// </summary>
    private async Task NotifyRequestersAsync(MediaRequest r, string kind, CancellationToken ct)
    {
        var general = await settings.GetAsync<GeneralSettings>(ct);
        var mailOn = (await settings.GetAsync<MailSettings>(ct)).Enabled;

        // The original requester comes first. Distinct makes sure a profile listed twice gets one
        // notice.
        var profileIds = r.AlsoWantedBy.Prepend(r.ProfileId).Distinct().ToList();
        var profiles = await db.Profiles.AsNoTracking().Where(p => profileIds.Contains(p.Id)).ToListAsync(ct);

        foreach (var profile in profiles.Where(p => p.NotifyInApp))
            db.Notifications.Add(new Notification
            {
                ProfileId = profile.Id,
                Kind = kind,
                ItemId = r.ItemId,
                Title = r.Title,
                DataJson = JsonSerializer.Serialize(new { requestId = r.Id, poster = r.Poster, note = r.AdminNote, year = r.Year }, NotificationService.Json)
            });
        // In-app notices are saved before any mail is tried, so a slow or failing mail server
        // cannot lose them.
        await db.SaveChangesAsync(ct);

        // Only availability is mailed. Approvals and declines stay in-app.
        if (kind != "request_available" || !mailOn) return;
        foreach (var profile in profiles.Where(p => p.NotifyEmail))
        {
            // Disabled accounts and accounts without an address get no mail.
            var u = await db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == profile.UserId && !u.Disabled, ct);
            if (string.IsNullOrWhiteSpace(u?.Email)) continue;
            // Without a public URL or a linked item, the mail goes out without a button link.
            var link = !string.IsNullOrWhiteSpace(general.PublicUrl) && r.ItemId is not null
                ? $"{general.PublicUrl.TrimEnd('/')}/item/{r.ItemId}" : null;

            await SendAsync(AvailableMail(u.Email!, profile.UiLanguage, general.ServerName, profile.Name, r.Title,
                r.Year, link), ct);
        }
    }

    // Everyone with the admin role gets a message when someone asks, so nobody
    // has to remember to go and look. The in-app message goes to the first
    // profile of each admin.
    private async Task TellAdminsAsync(MediaRequest r, CancellationToken ct)
    {
        var admins = await db.Users.AsNoTracking()
            .Where(u => u.Role == UserRole.Admin && !u.Disabled).ToListAsync(ct);
        var adminIds = admins.Select(a => a.Id).ToList();
        var profiles = await db.Profiles.AsNoTracking()
            .Where(p => adminIds.Contains(p.UserId)).OrderBy(p => p.SortOrder).ThenBy(p => p.CreatedAtUtc).ToListAsync(ct);

        var requester = await db.Profiles.AsNoTracking()
            .Where(p => p.Id == r.ProfileId).Select(p => p.Name).FirstOrDefaultAsync(ct) ?? "?";
        // One in-app notice per admin account, on its first profile by SortOrder, then by creation
        // time.
        foreach (var profile in profiles.GroupBy(p => p.UserId).Select(g => g.First()))
            db.Notifications.Add(new Notification
            {
                ProfileId = profile.Id,
                Kind = "request_new",
                Title = r.Title,
                DataJson = JsonSerializer.Serialize(new
                {
                    requestId = r.Id, poster = r.Poster, requester, year = r.Year, mediaType = r.MediaType
                }, NotificationService.Json)
            });
        await db.SaveChangesAsync(ct);

        var requestSettings = await settings.GetAsync<RequestSettings>(ct);
        // Mail to admins needs both the request setting and mail in general switched on.
        if (!requestSettings.MailAdmins || !(await settings.GetAsync<MailSettings>(ct)).Enabled) return;

        var general = await settings.GetAsync<GeneralSettings>(ct);
        var link = string.IsNullOrWhiteSpace(general.PublicUrl) ? null : general.PublicUrl.TrimEnd('/') + "/admin/requests";
        // Every admin with an address is mailed in the language of their account, not of a
        // profile.
        foreach (var admin in admins.Where(a => !string.IsNullOrWhiteSpace(a.Email)))
          await SendAsync(NewRequestMail(
                admin.Email!, admin.UiLanguage, general.ServerName, requester, r.Title, r.Year, r.MediaType, link), ct);
    }

    private async Task SendAsync(OutgoingMail message, CancellationToken ct)
    {
        // A failed mail is logged and skipped, so one bad address does not stop the rest.
        // Cancellation still propagates.
        try { await mail.SendAsync(message, ct); }
        catch (Exception e) when (e is not OperationCanceledException)
        { log.LogWarning("Request mail to {To} failed: {Error}", message.To, e.Message); }
    }

    internal static OutgoingMail NewRequestMail(string to, string language, string serverName, string by,
        string title, int? year, string mediaType, string? link)
    {
        // Only "nl" gets Dutch; every other language gets English.
        var nl = language == "nl";
        var name = year is null ? title : $"{title} ({year})";
        var kind = mediaType == "movie" ? nl ? "de film" : "the movie" : nl ? "de serie" : "the series";
        var subject = nl ? "Nieuw verzoek: " + name : "New request: " + name;
        var body = nl
            ? $"{by} vraagt om {kind} {name}. Keur het goed of af onder Beheer → Verzoeken."
            : $"{by} asks for {kind} {name}. Approve or decline it under Admin → Requests.";
        var note = nl
            ? "Je krijgt deze mail omdat je beheerder bent. Uitzetten kan onder Beheer → Verzoeken."
            : "You get this mail because you are an admin. Turn it off under Admin → Requests.";

        return new OutgoingMail(to, subject,
            MailTemplates.Layout(serverName, nl ? "Nieuw verzoek" : "New request", body, nl ? "Verzoeken bekijken" : "View requests", link, note, ""),
            body + "\n\n" + link + "\n\n" + note);
    }

    internal static OutgoingMail AvailableMail(string to, string language, string serverName, string profileName,
        string title, int? year, string? link)
    {
        var nl = language == "nl";
        var name = year is null ? title : $"{title} ({year})";
        var subject = nl ? name + " staat klaar" : name + " is ready";
        var body = nl
            ? $"Hoi {profileName}, je vroeg om {name}. Het staat nu op {serverName}."
            : $"Hi {profileName}, you asked for {name}. It is on {serverName} now.";
        var note = nl
            ? "Je krijgt deze mail omdat je hierom vroeg. Mails uitzetten kan op je profielpagina."
            : "You get this mail because you asked for it. Turn mails off on your profile page.";

        return new OutgoingMail(to, subject,
            MailTemplates.Layout(serverName, nl ? "Staat klaar" : "Ready to watch", body, nl ? "Nu kijken" : "Watch now", link, note, ""),
            body + "\n\n" + link + "\n\n" + note);
    }

    // ----- plumbing

    public ArrClient? Client(ArrConnection connection, string? key) =>
        !connection.IsSet || string.IsNullOrWhiteSpace(key) ? null
            : new ArrClient(httpFactory.CreateClient("arr"), connection.Url, key);

    private async Task<int?> TvdbIdAsync(int tmdbId, CancellationToken ct)
    {
        // Without TMDB this gives null, and a series approval then fails for lack of a TVDB id.
        var tmdb = await metadata.CreateTmdbAsync(ct);
        var ids = tmdb is null ? null
            : await tmdb.GetAsync<TmdbClient.ExternalIds>($"tv/{tmdbId}/external_ids", ct);
        return ids?.TvdbId;
    }

    /// <summary>
    /// What TMDB says the title was originally made in. This decides which of
    /// the connection's language routes the request takes.
    /// </summary>
    private async Task<string?> OriginalLanguageAsync(string mediaType, int tmdbId, CancellationToken ct)
    {
        var tmdb = await metadata.CreateTmdbAsync(ct);
        // Without TMDB the language stays unknown and the connection picks its route for null.
        if (tmdb is null) return null;

        return mediaType == "movie"
            ? (await tmdb.GetAsync<TmdbClient.Movie>($"movie/{tmdbId}", ct))?.OriginalLanguage
            : (await tmdb.GetAsync<TmdbClient.ShowIds>($"tv/{tmdbId}", ct))?.OriginalLanguage;
    }

    private async Task<string> UsernameAsync(Guid userId, CancellationToken ct) =>
        await db.Users.AsNoTracking().Where(u => u.Id == userId).Select(u => u.Username).FirstOrDefaultAsync(ct) ?? "admin";

    internal async Task<string> LanguageAsync(CancellationToken ct)
    {
        // Uses the server's metadata language for every user, not a profile's UI language.
        var options = await settings.GetAsync<MetadataSettings>(ct);
        return MetadataService.TmdbLanguage(options.Language);
    }

    /// <summary>
    /// Takes the first four characters, so "2019-05-01" gives 2019. Null, a shorter string or a
    /// non-numeric start gives null.
    /// </summary>
    public static int? Year(string? date) =>
        date is { Length: >= 4 } && int.TryParse(date[..4], out var y) ? y : null;

    // Database columns are limited, so nobody can store a novel in them.
    private static string Cut(string s, int max) => s.Length <= max ? s : s[..max];
    private static string? CutOrNull(string? s, int max) => s is null ? null : Cut(s, max);

    /// <summary>Someone tried to do something the rules forbid; the code is what the apps show.</summary>
    public sealed class RequestError(string code) : Exception(code)
    {
        /// <summary>
        /// Code and Message hold the same string.
        /// </summary>
        public string Code { get; } = code;
    }
}
