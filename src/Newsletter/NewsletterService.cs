/*
 * Collects the movies and episodes added since the last newsletter run that reached anyone, and
 * mails them to users as an HTML part and a plain-text part with the posters inlined. SendAsync
 * drives the flow: it reads the settings, gets the window from NextPeriodAsync and the content
 * from BuildAsync, and fetches posters once through ImagesAsync. For each user it then filters the
 * content by group access, renders the subject, HTML and text, and hands the mail to the mail
 * service. A send to no single user stores a NewsletterRun row, and those rows decide where the
 * next period starts. Unsubscribe links carry a data-protected user id, which ReadUnsubscribeToken
 * turns back into a Guid.
 */
using System.Globalization;
using System.Net;
using System.Text;
using Marquee.Server.Data;
using Marquee.Server.Infrastructure;
using Marquee.Server.Mail;
using Marquee.Server.Media;
using Marquee.Server.Settings;
using Marquee.Server.Groups;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Marquee.Server.Newsletter;

/// <summary>Builds and sends the newsletter of newly added movies and episodes.</summary>
public sealed class NewsletterService(MarqueeDb db, SettingsService settings, MailService mail, AppPaths paths,
    IHttpClientFactory httpFactory, MetadataHealth health, IDataProtectionProvider protection, ILogger<NewsletterService> log)
{
    /// <summary>Caps the period a backlog turns into after a long gap.</summary>
    private const int MaxPeriodDays = 31;

    /// <summary>
    /// The purpose string scopes the protector: tokens made under any other purpose won't unprotect
    /// here, and changing it makes every link already mailed unreadable.
    /// </summary>
    private readonly IDataProtector _unsubscribe = protection.CreateProtector("Marquee.Newsletter.Unsubscribe.v1");

    /// <summary>
    /// The id is written as 32 hex digits without hyphens ("N") before protecting;
    /// ReadUnsubscribeToken parses with the same format.
    /// </summary>
    public string UnsubscribeToken(Guid userId) => _unsubscribe.Protect(userId.ToString("N"));

    public Guid? ReadUnsubscribeToken(string token)
    {
        // Gives null for a null token, for a tampered or foreign token (CryptographicException),
        // or for a payload that isn't an N-format Guid; any other exception still propagates.
        try { return token is null ? null : Guid.ParseExact(_unsubscribe.Unprotect(token), "N"); }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or FormatException)
        { return null; }
    }

    /// <summary>From where the last newsletter run got up to → until now; without
    /// an earlier run, one day or one week back depending on the frequency.</summary>
    public async Task<(DateTime From, DateTime To)> NextPeriodAsync(NewsletterSettings o, CancellationToken ct)
    {
        var to = DateTime.UtcNow;
        // Only runs that actually reached someone count. Skipped runs, runs with a stored error
        // and runs with zero recipients don't move the start forward, so their items are offered
        // again next time.
        var last = await db.NewsletterRuns.AsNoTracking()
            .Where(r => !r.Skipped && r.Error == null && r.Recipients > 0)
            .OrderByDescending(r => r.PeriodToUtc).Select(r => (DateTime?)r.PeriodToUtc)
            .FirstOrDefaultAsync(ct);
        // Without such a run, the period is one day back for Daily and seven days for any other
        // frequency.
        var from = last ?? to.AddDays(o.Frequency == NewsletterFrequency.Daily ? -1 : -7);
        // Clamps the start: if the last good run ended 50 days ago, the start becomes now minus 31
        // days and older additions are never mailed.
        return (from < to.AddDays(-MaxPeriodDays) ? to.AddDays(-MaxPeriodDays) : from, to);
    }

    public async Task<NewsletterContent> BuildAsync(NewsletterSettings o, DateTime from, DateTime to,
        CancellationToken ct)
    {
        // MaxItems 0 becomes 1 and 100 becomes 60; the same value later limits the number of
        // shows.
        var take = Math.Clamp(o.MaxItems, 1, 60);
        var movies = new List<NewsletterEntry>();
        if (o.IncludeMovies)
        {
            // Only movies that have a file to play.
            var added = await db.Items.AsNoTracking()
                .Where(i => i.Type == ItemType.Movie && i.AddedAtUtc >= from && i.AddedAtUtc < to
                    && db.Files.Any(f => f.ItemId == i.Id))
                .OrderByDescending(i => i.AddedAtUtc).Take(take)
                .ToListAsync(ct);
            // Rating prefers IMDb and falls back to TMDb; at most three genres are kept, and
            // Detail stays null for movies.
            movies = [.. added.Select(i => new NewsletterEntry(i.Id, i.Title, i.Year, i.Poster,
                i.ImdbRating ?? i.TmdbRating, [.. i.Genres.Take(3)], null, i.AddedAtUtc)
            { LibraryId = i.LibraryId, MinAge = i.MinAge })];
        }

        var shows = new List<NewsletterEntry>();
        var episodeCount = 0;
        if (o.IncludeShows)
        {
            // Episodes only; each show is listed once with the episodes that
            // arrived in the period.
            var episodes = await db.Items.AsNoTracking()
                .Where(i => i.Type == ItemType.Episode && i.ShowId != null
                    && i.AddedAtUtc >= from && i.AddedAtUtc < to)
                .Select(i => new { ShowId = i.ShowId!.Value, i.SeasonNumber, i.EpisodeNumber, i.AddedAtUtc })
                .ToListAsync(ct);
            // Counts every episode in the period, including those of shows dropped later by the
            // cap or by missing show rows.
            episodeCount = episodes.Count;
            // Shows with the newest episodes first; grouping stays in Linq-to-Objects.
            var groups = episodes.GroupBy(e => e.ShowId)
                .OrderByDescending(g => g.Max(e => e.AddedAtUtc))
                .Take(Math.Max(1, take - movies.Count / 2)).ToList();
            // The cap is max(1, take − movies/2): take 12 with 8 movies keeps the 8 shows with the
            // newest episodes. The ids are the shows' own item ids.
            var ids = groups.Select(g => g.Key).ToList();
            // Loads the show rows in one query, keyed by Id, for title, poster, rating and access
            // fields.
            var meta = await db.Items.AsNoTracking()
                .Where(i => ids.Contains(i.Id))
                .ToDictionaryAsync(i => i.Id, ct);
            foreach (var g in groups)
            {
                // A show whose row isn't found is left out, although its episodes stay in
                // episodeCount.
                if (!meta.TryGetValue(g.Key, out var s)) continue;
                // A missing season number counts as season 0.
                var seasons = g.Select(e => e.SeasonNumber ?? 0).Distinct().OrderBy(n => n).ToList();
                var eps = g.Where(e => e.EpisodeNumber != null).Select(e => e.EpisodeNumber!.Value).OrderBy(n => n).ToList();
                var count = g.Count();
                // One season with episodes 3, 4 and 7 gives "S02 · E03–E07": the range spans
                // lowest to highest, with gaps hidden. Seasons 1 and 2 give "S01, S02". Episodes
                // without a number count in count but not in the range.
                string line = seasons.Count == 1
                    ? eps.Count == 0 ? $"S{seasons[0]:00}"
                      : eps.Count == 1 ? $"S{seasons[0]:00} · E{eps[0]:00}"
                      : $"S{seasons[0]:00} · E{eps[0]:00}–E{eps[^1]:00}"
                    : string.Join(", ", seasons.Select(n => $"S{n:00}"));
                // Detail packs "count|line", e.g. "3|S02 · E03–E07"; Render and RenderText split
                // it on '|', so neither part may contain that character. The added time is the
                // newest episode's.
                shows.Add(new NewsletterEntry(s.Id, s.Title, s.Year, s.Poster, s.ImdbRating ?? s.TmdbRating,
                    [.. s.Genres.Take(3)], $"{count}|{line}", g.Max(e => e.AddedAtUtc)) { LibraryId = s.LibraryId, MinAge = s.MinAge });
            }
        }

        return new NewsletterContent(from, to, movies, shows, episodeCount);
    }

    public sealed record SendResult(int Recipients, int Failed, bool Skipped, string? Error);

    /// <summary>Sends the newsletter for the next period to every subscribed user,
    /// or only to <paramref name="onlyTo"/>. Each user gets the part of the content
    /// their groups may see; a scheduled run is recorded.</summary>
    public async Task<SendResult> SendAsync(bool scheduled, User? onlyTo, CancellationToken ct)
    {
        // Settings are read fresh on every send, so changes apply from the next run.
        var o = await settings.GetAsync<NewsletterSettings>(ct);
        var general = await settings.GetAsync<GeneralSettings>(ct);
        var (from, to) = await NextPeriodAsync(o, ct);
        var content = await BuildAsync(o, from, to, ct);
        var run = new NewsletterRun
        {
            PeriodFromUtc = from,
            PeriodToUtc = to,
            Scheduled = scheduled,
            Movies = content.Movies.Count,
            Episodes = content.EpisodeCount,
        };
        // With nothing new and no single target, the run is stored as skipped so NextPeriodAsync
        // ignores it. A send to one user goes ahead even when empty.
        if (content.IsEmpty && onlyTo is null)
        {
            run.Skipped = true;
            db.NewsletterRuns.Add(run);
            await db.SaveChangesAsync(ct);
            return new SendResult(0, 0, true, null);
        }

        // The query leaves out disabled users, opted-out users and null or empty addresses; onlyTo
        // is used as given.
        List<User> users = onlyTo is not null ? [onlyTo]
            : await db.Users.AsNoTracking()
                .Where(u => !u.Disabled && !u.NewsletterOptOut && u.Email != null && u.Email != "")
                .ToListAsync(ct);
        // Posters are fetched once and shared by every user's mail.
        var images = await ImagesAsync(content, ct);
        // Maps a poster path to "cid:" plus its content id, or to null when the fetch failed, so
        // Render draws a placeholder.
        Func<string, string?> image = poster => images.TryGetValue(poster, out var img) ? "cid:" + img.ContentId : null;
        var failed = 0;
        var empty = 0;
        string? lastError = null;
        foreach (var user in users)
        {
            // Catches an onlyTo user without an address and whitespace-only addresses that pass
            // the query.
            if (string.IsNullOrWhiteSpace(user.Email))
            {
                failed++;
                lastError = "no_email";
                continue;
            }
            var access = await GroupAccess.ForUserAsync(db, user, ct);
            // Each user gets only the entries their groups may see.
            var mine = content.For(access);
            // Users with nothing visible are counted as empty, not failed, and get no mail.
            if (mine.IsEmpty && onlyTo is null)
            {
                empty++;
                continue;
            }
            try
            {
                // Null when PublicUrl isn't set; then the mail has neither an unsubscribe link nor
                // unsubscribe headers.
                var unsubscribe = PublicLink(general,
                    "/newsletter/unsubscribe?token=" + Uri.EscapeDataString(UnsubscribeToken(user.Id)));
                var html = Render(mine, o, general, user.UiLanguage, image, unsubscribe);
                // Only images for posters in this user's part are attached.
                var posters = mine.Movies.Concat(mine.Shows).Select(e => e.Poster).OfType<string>().ToHashSet();
                var message = new OutgoingMail(user.Email, Subject(mine, general, user.UiLanguage), html,
                    RenderText(mine, general, user.UiLanguage, unsubscribe))
                {
                    Images = images.Where(kv => posters.Contains(kv.Key)).Select(kv => kv.Value).ToList(),
                    Headers = unsubscribe is not null
                        ? new Dictionary<string, string>
                        {
                            ["List-Unsubscribe"] = "<" + unsubscribe + ">",
                            ["List-Unsubscribe-Post"] = "List-Unsubscribe=One-Click",
                        }
                        : new Dictionary<string, string>(),
                };
                await mail.SendAsync(message, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation propagates; any other failure is counted against this user and the
                // loop goes on.
                failed++;
                lastError = ex.Message;
                log.LogWarning("Newsletter to {User} failed: {Error}", user.Username, ex.Message);
                if (ex is MailNotConfiguredException)
                {
                    // Without mail configured, every remaining user fails too, so they are counted
                    // at once. With 10 users and a failure at index 3: 1 plus 6 makes 7 failed.
                    failed += users.Count - users.IndexOf(user) - 1;
                    break;
                }
            }
        }

        // Only a send to no single user is recorded, so test sends never move the period.
        if (onlyTo is null)
        {
            // 10 users with 2 failed and 3 empty gives 5 recipients.
            run.Recipients = users.Count - failed - empty;
            run.Failed = failed;
            // The error is stored only when every user failed, so a partly failed run still
            // advances the next period.
            run.Error = failed > 0 && failed == users.Count ? Truncate(lastError) : null;
            db.NewsletterRuns.Add(run);
            await db.SaveChangesAsync(ct);
            log.LogInformation("Newsletter sent to {Count} people ({Movies} movies, {Episodes} episodes)",
                run.Recipients, run.Movies, run.Episodes);
        }
        // Unlike run.Recipients, this count includes users skipped as empty.
        return new SendResult(users.Count - failed, failed, false, failed > 0 ? lastError : null);
    }

    /// <summary>
    /// Caps the stored error at 1000 characters.
    /// </summary>
    private static string? Truncate(string? s) => s is not null && s.Length > 1000 ? s[..1000] : s;

    /// <summary>
    /// Each distinct poster is fetched once at w342, with content ids poster1@marquee,
    /// poster2@marquee and so on. A .png file gets image/png and any other file image/jpeg. A null
    /// result or an HttpRequestException leaves the poster out; other exceptions propagate.
    /// </summary>
    private async Task<Dictionary<string, InlineImage>> ImagesAsync(NewsletterContent content, CancellationToken ct)
    {
        var result = new Dictionary<string, InlineImage>();
        var n = 0;
        foreach (var e in content.Movies.Concat(content.Shows))
        {
            if (e.Poster is null || result.ContainsKey(e.Poster)) continue;
            // A poster that can't be fetched is left out of the mail.
            try
            {
                if (await BrowseEndpoints.CachedImageAsync(paths, httpFactory, health,
                        "w342", e.Poster.TrimStart('/'), ct) is { } file)
                    result[e.Poster] = new InlineImage($"poster{++n}@marquee", file,
                        file.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg");
            }
            catch (HttpRequestException) { }
        }
        return result;
    }

    /// <summary>An absolute link for the mail; null if PublicUrl isn't set.</summary>
    public static string? PublicLink(GeneralSettings general, string path)
        => string.IsNullOrWhiteSpace(general.PublicUrl) ? null : general.PublicUrl.TrimEnd('/') + path;

    /// <summary>
    /// "nl" picks nl-NL; any other language gets en-GB.
    /// </summary>
    private static CultureInfo Culture(string lang) => new(lang == "nl" ? "nl-NL" : "en-GB");

    /// <summary>
    /// One movie and four episodes in English give "New on &lt;server&gt;: 1 movie and 4 episodes";
    /// with neither, the subject says "nothing new".
    /// </summary>
    public static string Subject(NewsletterContent c, GeneralSettings g, string lang)
    {
        var nl = lang == "nl";
        var parts = new List<string>();
        if (c.Movies.Count > 0)
            parts.Add(nl ? $"{c.Movies.Count} {(c.Movies.Count == 1 ? "film" : "films")}"
                : $"{c.Movies.Count} {(c.Movies.Count == 1 ? "movie" : "movies")}");
        if (c.EpisodeCount > 0)
            parts.Add(nl ? $"{c.EpisodeCount} {(c.EpisodeCount == 1 ? "aflevering" : "afleveringen")}"
                : $"{c.EpisodeCount} {(c.EpisodeCount == 1 ? "episode" : "episodes")}");
        var whatsNew = parts.Count == 0 ? (nl ? "niets nieuws" : "nothing new")
            : string.Join(nl ? " en " : " and ", parts);
        return nl ? $"Nieuw op {g.ServerName}: {whatsNew}" : $"New on {g.ServerName}: {whatsNew}";
    }

    /// <summary>
    /// Encodes null as an empty string.
    /// </summary>
    internal static string Html(string? s) => WebUtility.HtmlEncode(s ?? "");

    /// <param name="image">Poster path → the src of its inline picture (cid:), or
    /// null if we don't have one.</param>
    public static string Render(NewsletterContent c, NewsletterSettings o, GeneralSettings g, string lang,
        Func<string, string?> image, string? unsubscribe)
    {
        var nl = lang == "nl";
        var culture = Culture(lang);
        // Both ends are shown in the server's local time zone, with the year only on the end date.
        var period = $"{c.FromUtc.ToLocalTime().ToString("d MMM", culture)} – {c.ToUtc.ToLocalTime().ToString("d MMM yyyy", culture)}";
        string? home = PublicLink(g, "/");
        var sb = new StringBuilder();
        var dots = string.Concat(Enumerable.Repeat(
            "<span style=\"display:inline-block;width:7px;height:7px;border-radius:50%;background:#FFB23F;margin-right:6px\"></span>", 9));
        // The layout is nested tables with inline styles and no stylesheet; Section writes rows
        // into the inner table, so it must run between the header rows and the footer.
        sb.Append("<!doctype html>\r\n<html><head><meta name=\"color-scheme\" content=\"dark\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"></head>\r\n");
        sb.Append("<body style=\"margin:0;background:#06070B;font-family:'Inter Tight',Segoe UI,Arial,sans-serif;color:#EDEFF5\">\r\n");
        sb.Append("<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" style=\"background:#06070B;padding:32px 12px\">\r\n<tr><td align=\"center\">\r\n");
        sb.Append("<table role=\"presentation\" width=\"600\" cellpadding=\"0\" cellspacing=\"0\" style=\"max-width:600px;width:100%;background:#0F1118;border:1px solid #1D212E;border-radius:24px;padding:32px 28px\">\r\n");
        sb.Append($"<tr><td style=\"padding-bottom:6px\">{dots}</td></tr>\r\n");
        sb.Append($"<tr><td style=\"font-family:'Big Shoulders Display',Impact,sans-serif;font-weight:900;font-size:24px;letter-spacing:6px;padding-bottom:24px\">{Html(g.ServerName.ToUpperInvariant())}</td></tr>\r\n");
        sb.Append($"<tr><td style=\"font-family:'JetBrains Mono',Consolas,monospace;font-size:11px;letter-spacing:2px;color:#FFB23F;text-transform:uppercase;padding-bottom:8px\">{Html(period)}</td></tr>\r\n");
        sb.Append($"<tr><td style=\"font-family:'Big Shoulders Display',Impact,sans-serif;font-weight:900;font-size:40px;line-height:1;text-transform:uppercase;padding-bottom:14px\">{Html(nl ? "Nieuw binnen" : "Just added")}</td></tr>");
        // The text is encoded before newlines become <br>, so the breaks survive while the message
        // itself can't add markup.
        if (!string.IsNullOrWhiteSpace(o.Message))
            sb.Append($"<tr><td style=\"font-size:16px;line-height:1.6;color:#B9BFD0;padding-bottom:20px\">{Html(o.Message).Replace("\n", "<br>")}</td></tr>");
        Section(nl ? "Films" : "Movies", c.Movies, false);
        Section(nl ? "Series" : "Series", c.Shows, true);
        // The button appears only when PublicUrl is set.
        if (home is not null)
            sb.Append($"<tr><td style=\"padding:8px 0 28px\"><a href=\"{Html(home)}\" style=\"display:inline-block;background:#FFB23F;color:#06070B;font-weight:700;font-size:16px;text-decoration:none;padding:16px 28px;border-radius:999px\">{Html(nl ? "Kijk op " + g.ServerName : "Watch on " + g.ServerName)}</a></td></tr>");
        var footer = nl ? "Je krijgt deze mail omdat je een account hebt op " + g.ServerName + "."
            : "You get this mail because you have an account on " + g.ServerName + ".";
        var unsubscribeLink = unsubscribe is null ? ""
            : $" <a href=\"{Html(unsubscribe)}\" style=\"color:#B9BFD0\">{Html(nl ? "Afmelden" : "Unsubscribe")}</a>";
        sb.Append($"<tr><td style=\"font-size:12px;color:#9AA1B5;border-top:1px solid #1D212E;padding-top:18px\">{Html(footer)}{unsubscribeLink}</td></tr>\r\n</table></td></tr></table></body></html>");
        return sb.ToString();

        // Skips an empty list and writes entries in rows of three cells. Seven entries give three
        // rows, the last padded with two empty cells.
        void Section(string name, List<NewsletterEntry> entries, bool isShow)
        {
            if (entries.Count == 0) return;
            sb.Append($"<tr><td style=\"font-family:'Big Shoulders Display',Impact,sans-serif;font-weight:800;font-size:22px;text-transform:uppercase;letter-spacing:1px;padding:18px 0 12px;border-top:1px solid #1D212E\">{Html(name)}</td></tr><tr><td><table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\">");
            foreach (var chunk in entries.Chunk(3))
            {
                sb.Append("<tr>");
                foreach (var e in chunk)
                {
                    var u = e.Poster is null ? null : image(e.Poster);
                    var href = PublicLink(g, $"/item/{e.Id}");
                    // Without an image, a box with 150% top padding keeps the 2:3 poster shape.
                    var pic = u is null
                        ? "<div style=\"width:100%;padding-top:150%;background:#141722;border-radius:12px\"></div>"
                        : $"<img src=\"{Html(u)}\" alt=\"\" width=\"172\" style=\"display:block;width:100%;max-width:172px;height:auto;border-radius:12px;border:1px solid #1D212E\">";
                    if (href is not null) pic = $"<a href=\"{Html(href)}\" style=\"text-decoration:none\">{pic}</a>";
                    var line = new List<string>();
                    if (e.Year is not null) line.Add(e.Year.Value.ToString(CultureInfo.InvariantCulture));
                    // The rating uses the mail's culture, so 7.5 reads "7,5" in Dutch.
                    if (e.Rating is not null) line.Add("★ " + e.Rating.Value.ToString("0.0", culture));
                    var second = "";
                    // Shows read the count and episode line from Detail as BuildAsync packs it;
                    // movies and shows without Detail show their genres instead.
                    if (isShow && e.Detail is { } det)
                    {
                        var parts = det.Split('|');
                        int n = int.Parse(parts[0], CultureInfo.InvariantCulture);
                        var head = nl ? (n == 1 ? "nieuwe aflevering" : "nieuwe afleveringen") : (n == 1 ? "new episode" : "new episodes");
                        second = $"<div style=\"font-size:12px;color:#FFB23F;padding-top:4px;font-weight:600\">{n} {head}</div><div style=\"font-family:'JetBrains Mono',Consolas,monospace;font-size:11px;color:#9AA1B5\">{Html(parts[1])}</div>";
                    }
                    else if (e.Genres.Count > 0)
                        second = "<div style=\"font-size:12px;color:#9AA1B5;padding-top:4px\">" + Html(string.Join(" · ", e.Genres)) + "</div>";
                    sb.Append($"<td width=\"33%\" valign=\"top\" style=\"padding:0 6px 22px\">\r\n{pic}\r\n");
                    sb.Append($"<div style=\"font-size:14px;font-weight:700;color:#EDEFF5;padding-top:10px;line-height:1.3\">{Html(e.Title)}</div>\r\n");
                    sb.Append($"<div style=\"font-size:12px;color:#9AA1B5;padding-top:2px\">{Html(string.Join(" · ", line))}</div>\r\n{second}\r\n</td>");
                }
                for (int i = chunk.Length; i < 3; i++) sb.Append("<td width=\"33%\"></td>");
                sb.Append("</tr>");
            }
            sb.Append("</table></td></tr>");
        }
    }

    /// <summary>The same mail without HTML — a part of its own rather than a
    /// stripped copy of the rendering.</summary>
    public static string RenderText(NewsletterContent c, GeneralSettings g, string lang, string? unsubscribe)
    {
        // Lists titles only: movies with the year in parentheses, shows with the episode line from
        // Detail.
        var nl = lang == "nl";
        var sb = new StringBuilder();
        sb.AppendLine(nl ? $"Nieuw op {g.ServerName}" : $"New on {g.ServerName}").AppendLine();
        if (c.Movies.Count > 0)
        {
            sb.AppendLine(nl ? "FILMS" : "MOVIES");
            foreach (var e in c.Movies) sb.AppendLine($"- {e.Title}{(e.Year is null ? "" : $" ({e.Year})")}");
            sb.AppendLine();
        }
        if (c.Shows.Count > 0)
        {
            sb.AppendLine("SERIES");
            foreach (var e in c.Shows)
            {
                // A show without Detail gets an empty episode line.
                var detail = e.Detail?.Split('|') ?? ["0", ""];
                sb.AppendLine($"- {e.Title}: {detail[1]}");
            }
            sb.AppendLine();
        }
        var home = PublicLink(g, "/");
        if (home is not null) sb.AppendLine(home);
        if (unsubscribe is not null)
            sb.AppendLine().AppendLine((nl ? "Afmelden: " : "Unsubscribe: ") + unsubscribe);
        return sb.ToString();
    }
}
